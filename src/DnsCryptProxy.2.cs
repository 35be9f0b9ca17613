using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.IO;
using System.Net.Sockets;

namespace Core
{
    /// <summary>
    ///   Implementation of DnsCryptProxy for dnscrypt-proxy version 1.
    /// </summary>
    public abstract class DnsCryptProxyGen1 : DnsCryptProxy
    {
        /// <summary>
        ///   Constructor.
        /// </summary>
        /// <param name="exeDir">Directory to which the dnscrypt-proxy files should be deployed.</param>
        /// <param name="workingDirectory">Directory where the dnscrypt-proxy may write files.</param>
        /// <param name="logger">Logger to be used for logging.</param>
        /// <param name="af">
        ///   AdressFamily to use. This needs to be the same family that we use
        ///   for the localIP, so that the base class takes care to update the
        ///   network state accordingly.
        /// </param>
        /// <param name="localhostIP">
        ///   IP address to use for localhost.
        ///   Since this is passed to the base constructor, which calls
        ///   virtual functions, it cannot be the result of calling one.
        /// </param>
        /// <param name="openDNSResolverAddress">
        ///   IP address to be used as a resolver.
        /// </param>
        public DnsCryptProxyGen1(string exeDir, string workingDirectory, ILogging logger, AddressFamily af, string localhostIP, string openDNSResolverAddress) :
            base(1, DnscryptProcNameGen1, exeDir, workingDirectory, logger, af, localhostIP, openDNSResolverAddress)
        {
        }

        /// <summary>Constructs the command-line arguments to be passed to dnscrypt-proxy.</summary>
        /// <param name="p">Execution parameters</param>
        /// <param name="workingDirectory">Paths to the working directory.</param>
        /// <param name="dcpPluginFilePath">Paths to the DNS crypt plugin file.</param>
        /// <param name="allowListFilePath">Paths to the allow list file.</param>
        /// <param name="resolvConfFiles">Paths to the resolv.conf type files.</param>
        /// <returns></returns>
        protected override string BuildCommandLineArguments(ExecutionParameters p, string workingDirectory, string dcpPluginFilePath, string allowListFilePath, List<string> resolvConfFiles)
        {
            // Builds a single argument string for the version 1 proxy. Everything from --plugin
            // onward is one quoted value whose parts are separated by commas, so no part may
            // contain a comma or a double quote.
            StringBuilder args = new StringBuilder();

            // listen on IPv4 or IPv6 loopback
            args.Append("--local-address=").Append(_localhostIP);

            // Encryption to use or none
            args.Append(" --resolver-address=").Append(MakeEncryptedAddress(p.resolverAddress));

            // Only the Transparent state adds a flag. Every other state relies on
            // MakeEncryptedAddress to shape the resolver address.
            if (ProxyState.Transparent == p.state)
            {
                args.Append(" --transparent");
            }

            // A timeout of zero means "leave the proxy default". Version 1 takes the value as it
            // is, while version 2 multiplies it by 1000 into milliseconds.
            if (0 != p.perResolverDnsTimeout)
            {
                args.Append(" --retry-delay=");
                // The invariant culture keeps the decimal separator a '.' whatever the machine
                // locale is, so a German locale cannot turn 1.5 into "1,5" and split the plugin
                // argument.
                args.Append(p.perResolverDnsTimeout.ToString(CultureInfo.InvariantCulture));
            }

            // The opening quote here is closed by the single '"' appended at the end of the
            // method, so every plugin option in between sits inside the same quoted argument.
            args.Append(" --plugin=\"").Append(dcpPluginFilePath);
            args.Append(",-d,").Append(p.deviceId);
            // Identity options are sent only when an org id is present. Without an org id, the
            // user and IP identifiers are dropped entirely.
            if (false == string.IsNullOrEmpty(p.orgId))
            {
                bool hasIdentity = false;
                // A user GUID takes priority over a UPN. At most one of -u and -v is ever emitted.
                if (false == string.IsNullOrEmpty(p.userGuid))
                {
                    // Only the hashed form goes on the command line, and the raw GUID appears only
                    // in the log line below.
                    string obfuscatedGuid = Identity.ObfuscateGuid(p.userGuid);
                    args.Append(",-u,").Append(obfuscatedGuid);
                    hasIdentity = true;

                    _logger.LogInfo("Passing AD User Guid to DnsCryptProxy. Guid: {0}, Guid Hash: {1}", p.userGuid, obfuscatedGuid);
                }
                else if (false == string.IsNullOrEmpty(p.userUPN))
                {
                    // The UPN is normalised before hashing, so differently cased or formatted
                    // forms of the same UPN produce the same hash.
                    string obfuscatedUpn = Identity.ObfuscateUPN(Identity.NormalizeUPN(p.userUPN));
                    args.Append(",-v,").Append(obfuscatedUpn);
                    hasIdentity = true;

                    _logger.LogInfo("Passing AD User UPN to DnsCryptProxy. UPN: {0}, UPN Hash: {1}", p.userUPN, obfuscatedUpn);
                }

                // The internal IP counts as an identity even when there is no user, so an org id
                // with only an internal IP still emits -o.
                if (false == string.IsNullOrEmpty(p.internalIP))
                {
                    args.Append(",-i,").Append(p.internalIP);
                    hasIdentity = true;
                }

                // -o comes last among the identity options, and only when at least one identity
                // option was added before it.
                if (hasIdentity)
                {
                    args.Append(",-o,").Append(p.orgId);
                }
            }

            // NXDOMAIN, allow-list and resolv.conf options are meaningful only when there are
            // resolv.conf files. With an empty list, none of these options is added.
            if (0 < resolvConfFiles.Count)
            {
                // Version 1 uses -n to turn NXDOMAIN redirection on, so the flag is added when
                // noNXDOMAIN is false. This is the reverse of version 2's --noNXDomain.
                if (false == p.noNXDOMAIN)
                {
                    args.Append(",-n");
                    _logger.LogDebug("Performing NXDOMAIN redirection per configuration");
                }

                // This only logs. No argument is produced for noAutoSuffix.
                if (p.noAutoSuffix)
                {
                    _logger.LogDebug("Not adding DNS suffixes to whitelist per configuration");
                }

                if (false == string.IsNullOrEmpty(allowListFilePath))
                {
                    args.Append(",-w,").Append(allowListFilePath);
                }

                // The resolv.conf paths are the final comma-separated parts. For example, with
                // files a and b the tail reads ",a,b" before the closing quote.
                args.Append(",").Append(string.Join(",", resolvConfFiles.ToArray()));
            }

            // This closes the quote opened with --plugin. It must stay the last append.
            args.Append('"');

            return args.ToString();
        }
    }

    /// <summary>
    ///   Implementation of DnsCryptProxy for dnscrypt-proxy version 2.
    /// </summary>
    public abstract class DnsCryptProxyGen2 : DnsCryptProxy
    {
        /// <summary>
        ///   Constructor.
        /// </summary>
        /// <param name="exeDir">Directory to which the dnscrypt-proxy files should be deployed.</param>
        /// <param name="workingDirectory">Directory where the dnscrypt-proxy may write files.</param>
        /// <param name="logger">Logger to be used for logging.</param>
        /// <param name="af">
        ///   AdressFamily to use. This needs to be the same family that we use
        ///   for the localIP, so that the base class takes care to update the
        ///   network state accordingly.
        /// </param>
        /// <param name="localhostIP">
        ///   IP address to use for localhost.
        ///   Since this is passed to the base constructor, which calls
        ///   virtual functions, it cannot be the result of calling one.
        /// </param>
        /// <param name="openDNSResolverAddress">
        ///   IP address to be used as a resolver.
        /// </param>
        public DnsCryptProxyGen2(string exeDir, string workingDirectory, ILogging logger, AddressFamily af, string localhostIP, string openDNSResolverAddress) :
            base(2, DnscryptProcNameGen2, exeDir, workingDirectory, logger, af, localhostIP, openDNSResolverAddress)
        {
        }

        /// <summary>Constructs the command-line arguments to be passed to dnscrypt-proxy.</summary>
        /// <param name="p">Execution parameters</param>
        /// <param name="workingDirectory">Paths to the working directory.</param>
        /// <param name="dcpPluginFilePath">Paths to the DNS crypt plugin file.</param>
        /// <param name="allowListFilePath">Paths to the allow list file.</param>
        /// <param name="resolvConfFiles">Paths to the resolv.conf type files.</param>
        /// <returns></returns>
        protected override string BuildCommandLineArguments(ExecutionParameters p, string workingDirectory, string dcpPluginFilePath, string allowListFilePath, List<string> resolvConfFiles)
        {
            // Version 2 takes named flags, each separated by a space. Quoted values are closed
            // individually, unlike the single quoted plugin argument in version 1.
            StringBuilder args = new StringBuilder();

            args.Append("--noConsole");

            // Overrides from Flags come first, before the network options. The log level is
            // lower-cased from the enum name.
            if (Flags.GetFlags(_logger).DCP_LogLevelIsOverridden)
            {
                args.Append(" --loglevel=").Append(Flags.GetFlags(_logger).DCP_LogLevelOverride.ToString().ToLower());
            }
            if (Flags.GetFlags(_logger).DCP_DeepLoggingOverride)
            {
                args.Append(" --logdepth=2");
            }
            if (false == string.IsNullOrEmpty(Flags.GetFlags(_logger).DCP_LogFile))
            {
                // Only the file name from the override is kept. The log file is always placed
                // inside workingDirectory, whatever directory the flag names.
                string logfilePath = Path.Combine(workingDirectory, Path.GetFileName(Flags.GetFlags(_logger).DCP_LogFile));
                args.Append(" --logfile=\"").Append(logfilePath).Append("\"");
            }

            // listen on IPv4 or IPv6 loopback
            args.Append(" --listenAddress=").Append(_localhostIP);

            // The resolver address is passed through unchanged. Encryption is selected by the
            // separate --encryption flag below instead of being encoded in the address.
            args.Append(" --resolverAddress=").Append(p.resolverAddress);

            // Only the Encrypted state encrypts. Transparent and any other state run with
            // --encryption=none.
            if (ProxyState.Encrypted == p.state)
            {
                args.Append(" --encryption=standard");
            }
            else
            {
                args.Append(" --encryption=none");
            }
            if (0 != p.perResolverDnsTimeout)
            {
                args.Append(" --retryMillis=");
                // The value is converted from seconds to milliseconds and truncated toward zero,
                // so 1.5 becomes 1500 and 0.0004 becomes 0.
                args.Append(((int)(p.perResolverDnsTimeout * 1000)).ToString(CultureInfo.InvariantCulture));
            }

            args.Append(" --deviceId=").Append(p.deviceId);
            // The identity rules match version 1: an org id is required, a GUID takes priority
            // over a UPN, and --orgId is added only when some identity was added.
            if (false == string.IsNullOrEmpty(p.orgId))
            {
                bool hasIdentity = false;

                if (false == string.IsNullOrEmpty(p.userGuid))
                {
                    hasIdentity = true;

                    string obfuscatedUserGuid = Identity.ObfuscateGuid(p.userGuid);
                    args.Append(" --adUserGuidHash=").Append(obfuscatedUserGuid);

                    _logger.LogInfo("Passing AD User Guid to DnsCryptProxy. Guid: {0}, Guid Hash: {1}", p.userGuid, obfuscatedUserGuid);
                }
                else if (false == string.IsNullOrEmpty(p.userUPN))
                {
                    hasIdentity = true;

                    string obfuscatedUserUPN = Identity.ObfuscateUPN(Identity.NormalizeUPN(p.userUPN));
                    args.Append(" --adUpnHash=").Append(obfuscatedUserUPN);

                    _logger.LogInfo("Passing AD User UPN to DnsCryptProxy. UPN: {0}, UPN Hash: {1}", p.userUPN, obfuscatedUserUPN);
                }

                if (false == string.IsNullOrEmpty(p.internalIP))
                {
                    hasIdentity = true;

                    args.Append(" --privateLanIP=").Append(p.internalIP);
                }

                if (hasIdentity)
                {
                    args.Append(" --orgId=").Append(p.orgId);
                }
            }

            // With no resolv.conf files, no NXDOMAIN, allow-list or resolvConf option is sent.
            if (0 < resolvConfFiles.Count)
            {
                // Version 2 uses a disabling flag, so --noNXDomain is present only when
                // redirection is turned off.
                if (p.noNXDOMAIN)
                {
                    _logger.LogDebug("Not performing NXDOMAIN redirection per configuration");
                    args.Append(" --noNXDomain");
                }
                else
                {
                    _logger.LogDebug("Performing NXDOMAIN redirection per configuration");
                }

                if (p.noAutoSuffix)
                {
                    _logger.LogDebug("Not adding DNS suffixes to whitelist per configuration");
                }

                if (false == string.IsNullOrEmpty(allowListFilePath))
                {
                    args.Append(" --allowlist=\"").Append(allowListFilePath).Append('"');
                }

                // All the paths share one quoted, comma-joined value. For example, files a and b
                // give --resolvConf="a,b".
                args.Append(" --resolvConf=\"").Append(string.Join(",", resolvConfFiles.ToArray())).Append('"');
            }

            return args.ToString();
        }
    }

    /// <summary>Version 1, IPv4</summary>
    public class DnsCryptProxyGen1V4 : DnsCryptProxyGen1
    {
        private string[] _primaryResolverCandidates;
        private string[] _secondaryResolverCandidates;

        /// <summary>Constructor.</summary>
        /// <param name="exeDir">Directory to which the executables will be deployed such that the process can be launched from there.</param>
        /// <param name="workingDirectory">Directory that the process can use for temporary files.</param>
        /// <param name="logger">Logger to be used for logging.</param>
        /// <param name="primaryResolvers">
        ///   List of IP addresses of resolvers to be used, in order, if automatic detection fails. The first element
        ///   in the list will also be passed as resolver to dnscrypt-proxy. The remaining items will only be
        ///   used to perform network detection.
        /// </param>
        /// <param name="secondaryResolvers">
        ///   List of IP addresses of resolvers to be used, in order, if primary resolvers fail.
        ///   These resolvers will only to perform network detection.
        /// </param>
        public DnsCryptProxyGen1V4(string exeDir, string workingDirectory, ILogging logger, string[] primaryResolvers, string[] secondaryResolvers)
            : base(
                exeDir, workingDirectory, logger,
                System.Net.Sockets.AddressFamily.InterNetwork,
                "127.0.0.1", // Loopback IPv4
                PririRenResolverAddressV4)
        {
            // When no primary resolvers are supplied, the service's own IPv4 address is used, so
            // the list always has at least one entry. Its first entry is the resolver handed to
            // the proxy.
            if (primaryResolvers == null || primaryResolvers.Length == 0)
            {
                primaryResolvers = new string[] { PririRenResolverAddressV4 };
            }
            // Null is turned into an empty array, so callers can iterate the secondary list
            // without a null check.
            if (secondaryResolvers == null)
            {
                secondaryResolvers = new string[] {};
            }

            // The arrays are stored by reference. Later changes to the caller's arrays show up
            // through the properties.
            _primaryResolverCandidates = primaryResolvers;
            _secondaryResolverCandidates = secondaryResolvers;
        }

        /// <summary>
        ///   List of IP addresses of resolvers to be used, in order, if automatic detection fails. The first element
        ///   in the list will also be passed as resolver to dnscrypt-proxy. The remaining items will only be
        ///   used to perform network detection.
        /// </summary>
        public override string[] OdnsResolverPrimaryCandidates
        {
            get { return _primaryResolverCandidates; }
        }

        /// <summary>
        ///   List of IP addresses of resolvers to be used, in order, if primary resolvers fail
        ///   to respond to probe packets. These resolvers will only be used to perform network detection,
        ///   and will not be passed as resolver to dnscrypt-proxy.
        /// </summary>
        public override string[] OdnsResolverSecondaryCandidates
        {
            get { return _secondaryResolverCandidates; }
        }
    }

    /// <summary>Version 1, IPv6</summary>
    public class DnsCryptProxyGen1V6 : DnsCryptProxyGen1
    {
        private string[] _primaryResolverCandidates;
        private string[] _secondaryResolverCandidates;

        /// <summary>Constructor.</summary>
        /// <param name="exeDir">Directory to which the executables will be deployed such that the process can be launched from there.</param>
        /// <param name="workingDirectory">Directory that the process can use for temporary files.</param>
        /// <param name="logger">Logger to be used for logging.</param>
        /// <param name="primaryResolvers">
        ///   List of IP addresses of resolvers to be used, in order, if automatic detection fails. The first element
        ///   in the list will also be passed as resolver to dnscrypt-proxy. The remaining items will only be
        ///   used to perform network detection.
        /// </param>
        /// <param name="secondaryResolvers">NOT USED</param>
        public DnsCryptProxyGen1V6(string exeDir, string workingDirectory, ILogging logger, string[] primaryResolvers, string[] secondaryResolvers) :
            base(
                exeDir, workingDirectory, logger,
                System.Net.Sockets.AddressFamily.InterNetworkV6,
                "::1", // Loopback IPv6
                PririRenResolverAddressV6)
        {
            // The IPv6 default mirrors the IPv4 class, using the IPv6 service address.
            if (primaryResolvers == null || primaryResolvers.Length == 0)
            {
                primaryResolvers = new string[] { PririRenResolverAddressV6 };
            }

            // Null is turned into an empty array so that iteration is safe.
            if (secondaryResolvers == null)
            {
                secondaryResolvers = new string[] {};
            }

            _primaryResolverCandidates = primaryResolvers;
            _secondaryResolverCandidates = secondaryResolvers; // Not used.
        }

        /// <summary>
        ///   List of IP addresses of resolvers to be used, in order, if automatic detection fails. The first element
        ///   in the list will also be passed as resolver to dnscrypt-proxy. The remaining items will only be
        ///   used to perform network detection.
        /// </summary>
        public override string[] OdnsResolverPrimaryCandidates
        {
            get { return _primaryResolverCandidates; }
        }

        /// <summary>NOT USED</summary>
        public override string[] OdnsResolverSecondaryCandidates
        {
            get { return _secondaryResolverCandidates; }
        }
    }

    /// <summary>Version 2, IPv4</summary>
    public class DnsCryptProxyGen2V4 : DnsCryptProxyGen2
    {
        private string[] _primaryResolverCandidates;
        private string[] _secondaryResolverCandidates;

        /// <summary>Constructor.</summary>
        /// <param name="exeDir">Directory to which the executables will be deployed such that the process can be launched from there.</param>
        /// <param name="workingDirectory">Directory that the process can use for temporary files.</param>
        /// <param name="logger">Logger to be used for logging.</param>
        /// <param name="primaryResolvers">
        ///   List of IP addresses of resolvers to be used, in order, if automatic detection fails. The first element
        ///   in the list will also be passed as resolver to dnscrypt-proxy. The remaining items will only be
        ///   used to perform network detection.
        /// </param>
        /// <param name="secondaryResolvers">
        ///   List of IP addresses of resolvers to be used, in order, if primary resolvers fail.
        ///   These resolvers will only to perform network detection.
        /// </param>
        public DnsCryptProxyGen2V4(string exeDir, string workingDirectory, ILogging logger, string[] primaryResolvers, string[] secondaryResolvers) :
            base(
                exeDir, workingDirectory, logger,
                System.Net.Sockets.AddressFamily.InterNetwork,
                "127.0.0.1", // Loopback IPv4
                PririRenResolverAddressV4)
        {
            // When no primary resolvers are supplied, the service's own IPv4 address is used, so
            // the first entry always exists.
            if (primaryResolvers == null || primaryResolvers.Length == 0)
            {
                primaryResolvers = new string[] { PririRenResolverAddressV4 };
            }
            // Null is turned into an empty array so that iteration is safe.
            if (secondaryResolvers == null)
            {
                secondaryResolvers = new string[] {};
            }

            _primaryResolverCandidates = primaryResolvers;
            _secondaryResolverCandidates = secondaryResolvers;
        }

        /// <summary>
        ///   List of IP addresses of resolvers to be used, in order, if automatic detection fails. The first element
        ///   in the list will also be passed as resolver to dnscrypt-proxy. The remaining items will only be
        ///   used to perform network detection.
        /// </summary>
        public override string[] OdnsResolverPrimaryCandidates
        {
            get { return _primaryResolverCandidates; }
        }

        /// <summary>
        ///   List of IP addresses of resolvers to be used, in order, if primary resolvers fail
        ///   to respond to probe packets. These resolvers will only be used to perform network detection,
        ///   and will not be passed as resolver to dnscrypt-proxy.
        /// </summary>
        public override string[] OdnsResolverSecondaryCandidates
        {
            get { return _secondaryResolverCandidates; }
        }
    }

    /// <summary>Version 2, IPv6</summary>
    public class DnsCryptProxyGen2V6 : DnsCryptProxyGen2
    {
        private string[] _primaryResolverCandidates;
        private string[] _secondaryResolverCandidates;

        /// <summary>Constructor.</summary>
        /// <param name="exeDir">Directory to which the executables will be deployed such that the process can be launched from there.</param>
        /// <param name="workingDirectory">Directory that the process can use for temporary files.</param>
        /// <param name="logger">Logger to be used for logging.</param>
        /// <param name="primaryResolvers">
        ///   List of IP addresses of resolvers to be used, in order, if automatic detection fails. The first element
        ///   in the list will also be passed as resolver to dnscrypt-proxy. The remaining items will only be
        ///   used to perform network detection.
        /// </param>
        /// <param name="secondaryResolvers">NOT USED</param>
        public DnsCryptProxyGen2V6(string exeDir, string workingDirectory, ILogging logger, string[] primaryResolvers, string[] secondaryResolvers) :
            base(
                exeDir, workingDirectory, logger,
                System.Net.Sockets.AddressFamily.InterNetworkV6,
                "::1", // Loopback IPv6
                PririRenResolverAddressV6)
        {
            // The IPv6 default mirrors the IPv4 class, using the IPv6 service address.
            if (primaryResolvers == null || primaryResolvers.Length == 0)
            {
                primaryResolvers = new string[] { PririRenResolverAddressV6 };
            }

            // Null is turned into an empty array so that iteration is safe.
            if (secondaryResolvers == null)
            {
                secondaryResolvers = new string[] {};
            }

            _primaryResolverCandidates = primaryResolvers;
            _secondaryResolverCandidates = secondaryResolvers; // Not used.
        }

        /// <summary>
        ///   List of IP addresses of resolvers to be used, in order, if automatic detection fails. The first element
        ///   in the list will also be passed as resolver to dnscrypt-proxy. The remaining items will only be
        ///   used to perform network detection.
        /// </summary>
        public override string[] OdnsResolverPrimaryCandidates
        {
            get { return _primaryResolverCandidates; }
        }

        /// <summary>NOT USED</summary>
        public override string[] OdnsResolverSecondaryCandidates
        {
            get { return _secondaryResolverCandidates; }
        }
    }

  }
