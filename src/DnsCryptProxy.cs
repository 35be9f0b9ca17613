#define ALLOW_EXIT

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Text.RegularExpressions;



namespace Core
{
    public abstract class DnsCryptProxy : IDnsCryptProxy, IDisposable
    {
        public static string DnscryptProcNameGen1 = "dnscrypt-proxy.exe";
        public static string DnscryptProcNameGen2 = "dnscryptproxy.exe";
        public struct ResolvConfBits
        {
            public string nicId;
            public string nicName;
            public string content;
            public string[] resolvers;

            public ResolvConfBits(ResolvConfBits other)
            {
                this.nicId = other.nicId;
                this.nicName = other.nicName;
                this.content = other.content;
                this.resolvers = other.resolvers;
            }
        }


        public class ExecutionParameters
        {
            public string userGuid = string.Empty;
            public string userUPN = string.Empty;
            public string userSAM = string.Empty;
            public string orgId = string.Empty;

            public string deviceId = string.Empty;
            public readonly List<string> dnsSuffixes = new List<string>();
            public bool noAutoSuffix = false;
            public bool noNXDOMAIN = false;
            public List<ResolvConfBits> resolvConfContent = new List<ResolvConfBits>();
            public ProxyState state;
            public readonly List<string> whitelist = new List<string>();
            public string resolverAddress = string.Empty;
            public readonly List<string> extraWhitelistEntries = new List<string>();
            public string internalIP;
            public double perResolverDnsTimeout;

            public ExecutionParameters() { }

            public ExecutionParameters(ExecutionParameters other)
            {
                deviceId = other.deviceId;
                dnsSuffixes.AddRange(other.dnsSuffixes);
                noAutoSuffix = other.noAutoSuffix;
                noNXDOMAIN = other.noNXDOMAIN;
                foreach (var res in other.resolvConfContent)
                {
                    resolvConfContent.Add(new ResolvConfBits(res));
                }

                state = other.state;
                whitelist.AddRange(other.whitelist);
                userGuid = other.userGuid;
                userUPN = other.userUPN;
                userSAM = other.userSAM;
                extraWhitelistEntries.AddRange(other.extraWhitelistEntries);
                orgId = other.orgId;
                internalIP = other.internalIP;
                resolverAddress = other.resolverAddress;
                perResolverDnsTimeout = other.perResolverDnsTimeout;
            }

            /// <summary>
            /// converts the whitelist and dnsSuffixes to a list sutable for writing to
            /// the proxy whitelist file.
            /// </summary>
            public List<string> BuildProxyWhitelist(ILogging logger)
            {
                var rslt = new List<string>();
                if (resolvConfContent.Count == 0)
                {
                    // no configured resolvers means we're also not doing nxdomain,
                    // so all whitelisting is irrelevant.
                    return rslt;
                }

                // use a hashset to ensure that duplicate entries are excluded.
                HashSet<string> additionHashSet = new HashSet<string>();
                foreach (var host in whitelist)
                {
                    try
                    {
                        if (string.IsNullOrEmpty(host))
                        {
                            continue;
                        }

                        var hostascii = s_idn.GetAscii(host);
                        var up = hostascii.ToUpperInvariant();

                        if ("PRIRIREN.COM" == up || "*.PRIRIREN.COM" == up)
                        {
                            // we selectively whitelist subdomains of PririRen instead, so don't do this.
                            continue;
                        }

                        if (!additionHashSet.Contains(hostascii))
                        {
                            rslt.Add(hostascii);
                            additionHashSet.Add(hostascii);
                        }
                    }
                    catch (Exception e)
                    {
                        logger.LogTrace("Exception occurred while adding {0} to whitelist: {1}", host, e);
                    }
                }

                if (!noAutoSuffix)
                {
                    foreach (var suffix in dnsSuffixes)
                    {
                        try
                        {
                            if (string.IsNullOrEmpty(suffix))
                            {
                                continue;
                            }

                            var sufascii = s_idn.GetAscii(suffix);
                            string up = sufascii.ToUpperInvariant();
                            if ("PRIRIREN.COM" == up || "*.PRIRIREN.COM" == up)
                            {
                                // we selectively whitelist subdomains of PririRen instead, so don't do this.
                                continue;
                            }

                            if (!additionHashSet.Contains(sufascii))
                            {
                                rslt.Add(sufascii);
                                additionHashSet.Add(sufascii);
                            }
                            if (!suffix.StartsWith("*."))
                            {
                                var sufplus = "*." + suffix;
                                sufascii = s_idn.GetAscii(sufplus);
                                if (!additionHashSet.Contains(sufascii))
                                {
                                    rslt.Add(sufascii);
                                    additionHashSet.Add(sufascii);
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            logger.LogTrace("Exception occurred while adding {0} to whitelist: {1}", suffix, e);
                        }
                    }
                }


                foreach (var host in extraWhitelistEntries)
                {
                    try
                    {
                        if (string.IsNullOrEmpty(host))
                        {
                            continue;
                        }

                        var hostascii = s_idn.GetAscii(host);
                        string up = hostascii.ToUpperInvariant();
                        if ("PRIRIREN.COM" == up || "*.PRIRIREN.COM" == up)
                        {
                            // we selectively whitelist subdomains of PririRen instead, so don't do this.
                            continue;
                        }

                        if (!additionHashSet.Contains(hostascii))
                        {
                            rslt.Add(hostascii);
                            additionHashSet.Add(hostascii);
                        }
                    }
                    catch (Exception e)
                    {
                        logger.LogTrace("Excption occurred while adding {0} to whitelist: {1}", host, e);
                    }
                }

                return rslt;
            }
            static readonly System.Globalization.IdnMapping s_idn = new System.Globalization.IdnMapping();
        }

        protected DnsCryptProxy(int dcpgeneration, string executableName, string exeDir, string workingDirectory, ILogging logger, AddressFamily af, string localhostIP, string pririRenResolverAddress)
        {
            CertificateRetrievalErrorCount = 0;
            _workingDirectory = workingDirectory;
            _logger = logger;

            switch( af )
            {
                case AddressFamily.InterNetwork:
                case AddressFamily.InterNetworkV6:
                    break;
                default:
                    throw new ArgumentException( String.Format( "af must be either AddressFamily.InterNetwork or AddressFamily.InterNetworkV6; {0} is not supported", af ) );
            }

            _dcpversion = dcpgeneration;
            _procName = executableName;
            _addressFamily = af;
            _localhostIP = localhostIP;
            _pririRenResolverAddress = pririRenResolverAddress;
            _exeDir = exeDir;

            _pluginPath = Path.Combine( exeDir, ERCPluginName );
            _proxyPath = Path.Combine( exeDir, _procName );

            if( !File.Exists( _proxyPath ) )
            {
                throw new FileNotFoundException( _procName + " not found", _proxyPath );
            }

            // just in case this file gets leaked on an upgrade to a new implementation
            // that doesn't user this file name, delete it so we don't pass a stale filename
            // to dnscrypt's command line.
            var filepath = Path.Combine( workingDirectory, AllowListFileName );
            if( File.Exists( filepath ) )
            {
                try
                {
                    File.Delete( filepath );
                }
                catch( Exception )
                {
                    // oh well.
                }
            }

            var filename = AllowListFileName;
            if( AddressFamily.InterNetwork == _addressFamily )
            {
                filename = AllowList4FileName;
            }
            else if( AddressFamily.InterNetworkV6 == _addressFamily )
            {
                filename = AllowList6FileName;
            }

            _proxyWhitelistFilePath = Path.Combine( workingDirectory, filename );

            lastResolvConfContent = new Dictionary<AddressFamily, List<string>>();
        }

        private static Dictionary<AddressFamily, List<string>> lastResolvConfContent;
        private const string PririRenPublicResolverAddressV4 = "208.67.222.222";
        private const string PririRenPublicResolverAddressV6 = "2620:119:53::53";
        public const string LocalHostV4 = "127.0.0.1";
        public const string LocalHostV6 = "::1";
        private const string ResolverFilePrefix = "Resolver";
        private const string ResolverFileSuffix = "-resolv.conf";
        private const string ERCPluginName = "libdcplugin_erc.dll";
        private const string AllowListFileName = "proxy_allowlist.txt";
        private const string AllowList4FileName = "proxy_allowlist4.txt";
        private const string AllowList6FileName = "proxy_allowlist6.txt";

        protected readonly ILogging _logger;
        public readonly int _dcpversion;
        private readonly string _procName;
        private readonly string _proxyPath;
        private readonly string _pluginPath;
        private readonly string _workingDirectory;
        private readonly string _proxyWhitelistFilePath;
        protected readonly string _localhostIP;
        private readonly AddressFamily _addressFamily;
        private readonly string _pririRenResolverAddress;
        private readonly List<String> _resolvConfFiles = new List<string>();
        private ExecutionParameters _current;
        private double _currentDnsTimeoutInUse;
        private Process _dnscryptProcess;
        private volatile bool _stop = false;
        private DateTime _launchTime = DateTime.Now;
        private DateTime _launchGateTime = DateTime.MinValue;
        private int _ungracefulExitCount = 0;
        private readonly object _lock = new object();

        private readonly string _exeDir;
        private volatile int _pid;

        private readonly HashSet<int> _prevPids = new HashSet<int>();

        public int CertificateRetrievalErrorCount { get; private set; }

        // <summary>Gets the pririren public resolver (not the forwarder).</summary>
        // <value>The legacy pririren resolver address.</value>
        public static string PririRenResolverAddressV4
        {
            get
            {
                string rslt = null;
                if (string.IsNullOrEmpty(rslt))
                {
                    rslt = PririRenPublicResolverAddressV4;
                }
                return rslt;
            }
        }
        public static string PririRenResolverAddressV6
        {
            get
            {
                return PririRenPublicResolverAddressV6;
            }
        }

        public string OdnsResolver
        {
            get
            {
                if (_current == null)
                {
                    return this.OdnsResolverPrimaryCandidates[0];
                }
                return _current.resolverAddress;
            }
        }

        public ExecutionParameters ExecutionParams
        {
            get { return new ExecutionParameters(_current); }
        }

        public ProxyState State
        {
            get
            {
                if (_current == null)
                {
                    return ProxyState.Encrypted;
                }
                return _current.state;
            }
        }

        public string ProcName
        {
            get { return _procName; }
        }
        public int DCPVersion
        {
            get { return _dcpversion; }
        }

        public IDnsCryptProxy BuildGen1()
        {
            if (_addressFamily == AddressFamily.InterNetwork)
            {
                return new Core.DnsCryptProxyGen1V4(_exeDir, _workingDirectory, new LogWrapper(_logger.BaseLogger(), "DnsCryptProxy-gen1 IPv4: "), this.OdnsResolverPrimaryCandidates, this.OdnsResolverSecondaryCandidates);
            }
            return new Core.DnsCryptProxyGen1V6(_exeDir, _workingDirectory, new LogWrapper(_logger.BaseLogger(), "DnsCryptProxy-gen1 IPv6: "), this.OdnsResolverPrimaryCandidates, this.OdnsResolverSecondaryCandidates);
        }

        public IDnsCryptProxy BuildGen2()
        {
            if (_addressFamily == AddressFamily.InterNetwork)
            {
                return new Core.DnsCryptProxyGen2V4(_exeDir, _workingDirectory, new LogWrapper(_logger.BaseLogger(), "DnsCryptProxy IPv4: "), this.OdnsResolverPrimaryCandidates, this.OdnsResolverSecondaryCandidates);
            }
            return new Core.DnsCryptProxyGen2V6(_exeDir, _workingDirectory, new LogWrapper(_logger.BaseLogger(), "DnsCryptProxy IPv6: "), this.OdnsResolverPrimaryCandidates, this.OdnsResolverSecondaryCandidates);
        }

        public abstract string[] OdnsResolverPrimaryCandidates { get; }
        public abstract string[] OdnsResolverSecondaryCandidates { get; }

        #region IDisposable's Members

        public void Dispose()
        {
            lock (_lock)
            {
                if (_dnscryptProcess != null)
                {
                    try
                    {
                        _dnscryptProcess.Exited -= CurProcess_Exited;
                        _dnscryptProcess.Kill();
                        _dnscryptProcess = null;
                    }
                    catch (Exception)
                    {
                        // don't bubble this up to prevent killing the agent service.
                    }
                }
                KillPrevKnownInstances();
            }
        }

        #endregion IDisposable's Members

        #region operations

        /// <summary>generate an IP:PORT address string for use with the proxy.</summary>
        /// <param name="ipaddr">the ip address (v4 or v6)</param>
        /// <returns>IP:PORT string, or null if the supplied address string is invalid</returns>
        public static string MakeEncryptedAddress( string ipaddr )
        {
            IPAddress ip;
            if( !IPAddress.TryParse( ipaddr, out ip ) ) return null;

            if( AddressFamily.InterNetworkV6 == ip.AddressFamily )
            {
                ipaddr = '[' + ipaddr + ']';
            }

            return ipaddr + ":443";
        }

        public static string MakeTransparentAddress( string ipaddr )
        {
            IPAddress ip;
            if( !IPAddress.TryParse( ipaddr, out ip ) ) return null;

            if( AddressFamily.InterNetworkV6 == ip.AddressFamily )
            {
                ipaddr = '[' + ipaddr + ']';
            }

            return ipaddr + ":53";
        }

        public string Localhost
        {
            get { return _localhostIP; }
        }

        /// <returns>a list ResolvConfBits, one for each adapter with backup resolver addresses.</returns>
        public static List<ResolvConfBits> GenerateResolvConfContent( ILogging logger, INicManager nicManager, AddressFamily af, IEnumerable<string> requiredResolvers, IEnumerable<string> excludedResolvers, out HashSet<string> passedUniqueResolverSet, out List<INetworkInterface> interestingNics )
        {
            if( lastResolvConfContent == null )
            {
                lastResolvConfContent = new Dictionary<AddressFamily, List<string>>();
            }

            interestingNics = new List<INetworkInterface>();
            var rslt = new List<ResolvConfBits>();
            // we need this wacky contortion to get the extra resolvers into the first proxy config string
            var excludedSet = new HashSet<string>( excludedResolvers );
            var uniqueResolversPassed = new HashSet<string>();
            var requiredResolvers2 = new List<string>( requiredResolvers );

            var localHostBind = NicUtils.LocalHostForFamily( af );

            // walk NIC list; collect routing info if we have default for the AF in question.
            foreach( var nic in NicUtils.FilterForActiveNics( nicManager.GetAllNics( out _ ), af ) )
            {
                var d = nicManager.GetNicDefaults( af, nic.Id );
                if( null != d )
                {
                    // only proceed if we have backup dns configured
                    var allBackupDnsServers = d.GetBackupResolverDnsList();
                    // filter these for site local and otherwise unsuitable candidates
                    if( allBackupDnsServers.Count > 0 )
                    {
                        interestingNics.Add( nic );

                        var nicIPAddress = new List<string>();

                        foreach( var ua in nic.GetIPProperties().UnicastAddresses )
                        {
                            if( ua.Address.AddressFamily == af )
                            {
                                nicIPAddress.Add( ua.Address.ToString() );
                            }
                        }

                        var isDualBindInterface = false;
                        var backupDnsServers = new List<string>();
                        foreach( var backupResolver in allBackupDnsServers )
                        {
                            // if the local dns config contains a dns server that is on this nic,
                            // forwarding to it would cause a redirect loop; skip the nic.
                            if( nicIPAddress.Contains( backupResolver ) )
                            {
                                isDualBindInterface = true;
                                break;
                            }

                            if( !excludedSet.Contains( backupResolver ) )
                            {
                                if( NicUtils.IsSiteLocalAnyCast( backupResolver ) )
                                {
                                    var isAnyCastSiteLocalFlagSet = (int)Core.Flags.GetFlags( logger ).IncludeAnyCastSiteLocalResolvers != 0;
                                    if( !isAnyCastSiteLocalFlagSet )
                                    {
                                        logger.LogTrace( "{0} is a site-local dns address; it will be ignored", backupResolver );
                                        continue;
                                    }
                                }

                                if( localHostBind == backupResolver )
                                {
                                    logger.LogWarn( "somehow the localhost address got into the nic details' dns address list for adapter '{0}', id '{1}'; ignoring localhost for resolv.conf file generation", d.name, d.id );
                                    continue;
                                }

                                backupDnsServers.Add( backupResolver );
                                requiredResolvers2.Remove( backupResolver );
                                uniqueResolversPassed.Add( backupResolver );
                            }
                        }

                        if( isDualBindInterface )
                        {
                            logger.LogTrace( "interface '{0}', id '{1}', has a dns address that matches a unicast address; no resolv.conf file will be generated for this nic", d.name, d.id );
                            continue;
                        }

                        if( 0 == backupDnsServers.Count )
                        {
                            logger.LogTrace( "no useful resolvers found for adapter '{0}', id '{1}'; no resolv.conf file will be generated for it.", d.name, d.id );
                            continue;
                        }

                        var resolvConfContent = NicDetails.ToResolveConf( backupDnsServers, nic.Name );
                        if( !string.IsNullOrEmpty( resolvConfContent ) )
                        {
                            var p = new ResolvConfBits() { nicId = nic.Id, nicName = nic.Name, content = resolvConfContent, resolvers = backupDnsServers.ToArray() };
                            rslt.Add( p );
                        }
                    }
                }
            }

            // only reach this if there's stuff in this list.
            if( requiredResolvers2.Count > 0 )
            {
                var bp = new List<string>();

                // we just want to add these the the "supplemental" proxy config
                // so that "any connect" vpn users can use their vpn resolver + routes
                foreach( var r in requiredResolvers2 )
                {
                    bp.Add( r );
                    uniqueResolversPassed.Add( r );
                }

                var resolvConfContent = NicDetails.ToResolveConf( bp.ToArray(), "AnyConnectVpnResolvers" );
                if( !string.IsNullOrEmpty( resolvConfContent ) )
                {
                    var p = new ResolvConfBits() { nicId = "AnyConnectVpnResolvers", nicName = "AnyConnectVpnResolvers", content = resolvConfContent, resolvers = requiredResolvers2.ToArray() };
                    rslt.Insert( 0, p );
                }
            }

            passedUniqueResolverSet = uniqueResolversPassed;

            return rslt;
        }

        /// <summary>build the parameters needed to invoke the proxy binary.</summary>
        public static ExecutionParameters BuildExecutionParameters(ILogging logger, INicManager nicManager, IDnsTimeoutManager dnsTimeoutManager, AddressFamily af, string pririRenResolverAddress, string deviceId, string orgId, string userGuid, string userUPN, string userSAMName, string lanIPAddress, ProxyState targetState, IEnumerable<string> whitelist, bool noAutoSuffix, bool noNXDOMAIN, bool useLegacyNicBindingOrder, IEnumerable<string> requiredResolvers, IEnumerable<string> excludedResolvers, IEnumerable<string> supplementalWhitelistEntries, IEnumerable<string> customerTrustedNetworkDomains, IDnsCryptProxy _proxy)
        {
            INetworkInterface[] interfaces;
            var nics = nicManager.GetAllNics( out interfaces );

            // filter, prioritize
            nics = NicUtils.FilterForActiveNics( nics, af );
            nics = NicUtils.ApplyNetworkBindingOrder( af, nics, useLegacyNicBindingOrder );

            var nicList = new List<INetworkInterface>();

            HashSet<string> allResolvers;
            var rslt = GenerateResolvConfContent( logger, nicManager, af, requiredResolvers, excludedResolvers, out allResolvers, out nicList );
            List<string> suffixes = nicManager.GetUnifiedDnsSuffixList( nicList );

            // ipv6 bind adapters get a scope id (%here) appended to the address; remove it
            // for additional parameter to the proxy to bind the localhost connections to.
            if( AddressFamily.InterNetworkV6 == af && null != lanIPAddress )
            {
                var trim = lanIPAddress.IndexOf( "%", System.StringComparison.InvariantCulture );
                if( -1 != trim )
                {
                    lanIPAddress = lanIPAddress.Substring( 0, trim );
                }
            }

            double perDnsTimeout;
            int totalDnsTimeout;
            dnsTimeoutManager.CalculateDnsTimeouts( allResolvers.Count + 1, out perDnsTimeout, out totalDnsTimeout );

            dnsTimeoutManager.SetGlobalDnsTimeout( totalDnsTimeout );

            var p = new ExecutionParameters()
            {
                deviceId = deviceId,
                perResolverDnsTimeout = perDnsTimeout,
                state = targetState,
                noAutoSuffix = noAutoSuffix,
                noNXDOMAIN = noNXDOMAIN,
                userGuid = userGuid,
                userUPN = userUPN,
                userSAM = userSAMName,
                orgId = orgId,
                internalIP = lanIPAddress,
                resolverAddress = pririRenResolverAddress
            };

            p.dnsSuffixes.AddRange( suffixes );

            p.whitelist.AddRange( whitelist );
            p.extraWhitelistEntries.AddRange( supplementalWhitelistEntries );
            if( customerTrustedNetworkDomains != null )
            {
                p.extraWhitelistEntries.AddRange( customerTrustedNetworkDomains );
            }

            p.resolvConfContent = rslt;

            return p;
        }

        protected abstract string BuildCommandLineArguments( ExecutionParameters p, string workingDirectory, string dcpPluginFilePath, string allowListFilePath, List<string> resolvConfFiles );

        public bool ShouldRestart( ExecutionParameters p, out string reason )
        {
            reason = String.Empty;

            if( null == _current || _dnscryptProcess == null || _dnscryptProcess.HasExited )
            {
                reason = ProcName + " is not running";
                return true;
            }

            if( _current.resolverAddress != p.resolverAddress )
            {
                reason = String.Format( "PririRen reachable resolver address changed from {0} to {1}", _current.resolverAddress, p.resolverAddress );
                return true;
            }

            if( _current.resolvConfContent.Count != p.resolvConfContent.Count )
            {
                reason = "number of adapters with backup resolvers has changed from " + _current.resolvConfContent.Count + " to " + p.resolvConfContent.Count;
                return true;
            }
            for( int i = 0; i < _current.resolvConfContent.Count; ++i )
            {
                if( _current.resolvConfContent[i].content != p.resolvConfContent[i].content )
                {
                    reason = "backup resolvers changed for " + p.resolvConfContent[i].nicName;
                    return true;
                }
            }
            if( p.resolvConfContent.Count > 0 && !_current.whitelist.SequenceEqual( p.whitelist ) )
            {
                reason = "whitelist changed";
                return true;
            }

            if( !p.noAutoSuffix &&
                !_current.dnsSuffixes.SequenceEqual( p.dnsSuffixes ) )
            {
                reason = "dns search suffixes changed";
                return true;
            }

            if( p.noNXDOMAIN != _current.noNXDOMAIN )
            {
                reason = "NoNXDOMAIN option changed";
                return true;
            }

            if( p.noAutoSuffix != _current.noAutoSuffix )
            {
                reason = "NoAutoSuffix option changed";
                return true;
            }

            if( !_current.extraWhitelistEntries.SequenceEqual( p.extraWhitelistEntries ) )
            {
                reason = "extra whitelist entries changed";
                return true;
            }

            if( p.state != _current.state )
            {
                reason = String.Format( "desired {0} run state changed ({1} => {2})", ProcName, _current.state.ToString().ToLowerInvariant(), p.state.ToString().ToLowerInvariant() );
                return true;
            }

            if( p.userGuid != _current.userGuid ||
                p.userUPN != _current.userUPN )
            {
                reason = "effective user changed";
                return true;
            }

            if( p.perResolverDnsTimeout != _currentDnsTimeoutInUse )
            {
                reason = "New DNS Timeout from Sync";
                return true;
            }

            if( p.internalIP != _current.internalIP && !string.IsNullOrEmpty( p.internalIP ) )
            {
                reason = "LAN address changed: [" + _current.internalIP + "] => [" + p.internalIP + "]";
                return true;
            }

            return false;
        }

        public static String addressFamilyString( AddressFamily addr )
        {
            if( AddressFamily.InterNetworkV6 == addr )
            {
                return "V6";
            }
            else if( AddressFamily.InterNetwork == addr )
            {
                return "V4";
            }

            return String.Empty;
        }

        public bool Start( ExecutionParameters p )
        {
            lock( _lock )
            {
                return StartHelper( p );
            }
        }

        private bool StartHelper( ExecutionParameters p )
        {
            if( _dnscryptProcess != null && !_dnscryptProcess.HasExited )
            {
                return false; // already running
            }

            s_killall = false;
            _stop = false;

            if( _dnscryptProcess != null && !_dnscryptProcess.HasExited )
            {
                return false;
            }

            var now = DateTime.Now;

            var diff = now.Subtract( _launchGateTime );
            if( diff.TotalSeconds < 0 )
            {
                return false;
            }

            bool resolvConfContentChanged = true;
            if( null != _current )
            {
                bool eq = ( _current.resolvConfContent.Count == p.resolvConfContent.Count );
                if( eq )
                {
                    for( int i = 0; i < _current.resolvConfContent.Count; ++i )
                    {
                        if( _current.resolvConfContent[i].content != p.resolvConfContent[i].content )
                        {
                            eq = false;
                            break;
                        }
                    }
                }
                resolvConfContentChanged = !eq;
            }

            if( resolvConfContentChanged )
            {
                DeleteAllResolvConfFiles();
                _resolvConfFiles.Clear();

                int resolvConfCount = 1;
                foreach( var res in p.resolvConfContent )
                {
                    if( !string.IsNullOrEmpty( res.content ) )
                    {
                        var sanitized = Regex.Replace( res.nicId, @"[/?:*""><| \-{}]+", "" );
                        var fn = Path.Combine( _workingDirectory, ResolverFilePrefix + addressFamilyString( _addressFamily ) + "-" + resolvConfCount + "-" + sanitized + ResolverFileSuffix );
                        try
                        {
                            File.WriteAllText( fn, res.content );
                            _resolvConfFiles.Add( fn );

                            _logger.LogDebug( "Using backup resolvers from {0}: {1}", fn, res.content.Trim().Replace( System.Environment.NewLine, ", " ) );
                        }
                        catch(Exception e)
                        {
                            _logger.LogError("Exception writing to {0}: {1}", fn, e);
                        }
                        ++resolvConfCount;
                    }
                }
            }

            // see if we need to write out a new whitelist
            var oldWhitelist = new List<string>();
            if( null != _current )
            {
                oldWhitelist = _current.BuildProxyWhitelist( _logger );
            }

            var newWhitelist = p.BuildProxyWhitelist( _logger );
            if( !oldWhitelist.SequenceEqual( newWhitelist ) )
            {
                if( 0 == newWhitelist.Count )
                {
                    if( File.Exists( _proxyWhitelistFilePath ) )
                    {
                        _logger.LogInfo("Empty whitelist or no resolvers; deleting {0}", _proxyWhitelistFilePath);
                        File.Delete( _proxyWhitelistFilePath );
                    }
                }
                else
                {
                    var whitelistText = string.Join( Environment.NewLine, newWhitelist.ToArray() );
                    File.WriteAllText( _proxyWhitelistFilePath, whitelistText );
                } 
            }

            var whitelistFilePath = newWhitelist.Count > 0 ? _proxyWhitelistFilePath : null;
            var args = BuildCommandLineArguments( p, _workingDirectory, _pluginPath, whitelistFilePath, _resolvConfFiles );
            if( null == args )
            {
                _logger.LogError( "failed to construct command line arguments for {0}; aborting process launch", ProcName );
                return false;
            }

            _currentDnsTimeoutInUse = p.perResolverDnsTimeout;
            CertificateRetrievalErrorCount = 0;

            _logger.LogInfo( "Launching {0} {1}", _proxyPath, args );
            _launchTime = DateTime.Now;

            var _dnscryptOutput = args.ToString();
            var launched = LaunchProxyProcess( _proxyPath, _dnscryptOutput );
            if( !launched )
            {
                _logger.LogError( "failed to launch {0} with {1}", _proxyPath, _dnscryptOutput );
                _stop = true;
            }

            _current = p;

            return true;
        }

        private bool LaunchProxyProcess( string exe, string args )
        {
            // init the encrypted upstream process
            var proc = new Process()
            {
                StartInfo = {
                    UseShellExecute = false,
                    RedirectStandardOutput = false,
                    CreateNoWindow = true,
                    FileName = exe,
                    Arguments = args
                },
                EnableRaisingEvents = true
            };

            proc.Exited += CurProcess_Exited;

            if( null != _logger )
            {
                proc.OutputDataReceived += CurProcess_OutputDataReceived;
                proc.StartInfo.RedirectStandardOutput = true;
            }

            // ensure dnscrypt is not running prior to launch
            KillPrevKnownInstances();

            // Start the process
            var rslt = proc.Start();
            DnsCryptProxyStarted = DateTime.Now;

            if( proc.StartInfo.RedirectStandardOutput )
            {
                proc.BeginOutputReadLine();
            }

            _dnscryptProcess = proc;
            _pid = _dnscryptProcess.Id;

            lock( _lock )
            {
                _prevPids.Add( _pid );
            }

            return rslt;
        }

        public DateTime DnsCryptProxyStarted = DateTime.MinValue;

        private void CurProcess_OutputDataReceived( object sender, DataReceivedEventArgs e )
        {
            try
            {
                if( null == e.Data )
                {
                    return;
                }

                var p = sender as Process;
                if( null == p )
                {
                    return;
                }

                if( p != _dnscryptProcess )
                {
                    return; // old process
                }

                string name = "unknown";
                int pid = 0;
                try
                {
                    if( !p.HasExited )
                    {
                        name = p.ProcessName;
                        pid = p.Id;
                    }
                }
                catch
                {
                }

                if( e.Data == "[ERROR] Unable to retrieve server certificates" )
                {
                    CertificateRetrievalErrorCount++;
                }
                else if( e.Data == "[INFO] This certificate looks valid" )
                {
                    CertificateRetrievalErrorCount = 0;
                }
                _logger.LogDebug( "{0} [{1}]: {2}", name, pid, e.Data );
            }
            catch( Exception ex )
            {
                _logger.LogError( "Exception logging output of process: {0}", ex.Message );
            }
        }

        public void ClearLaunchBlocker()
        {
            lock( _lock )
            {
                _launchGateTime = DateTime.MinValue;
                _ungracefulExitCount = 0;
            }
        }

        private void CurProcess_Exited( object sender, EventArgs e )
        {
            lock( _lock )
            {
                // the process is gone; its pid may be reused, so it is no longer ours to kill
                _prevPids.Remove( ( (Process)sender ).Id );
                if( false == _stop && false == s_killall )
                {
                    var now = DateTime.Now;
                    // dnscrypt exited for unexplained reason - restart it
                    var runtimeDuration = now.Subtract( _launchTime );
                    if( runtimeDuration.TotalSeconds < 5 )
                    {
                        ++_ungracefulExitCount;
                    }
                    else
                    {
                        _ungracefulExitCount = 0;
                    }

                    _logger.LogInfo( "{0} with (pid {1}) did not exit gracefully (fail count {2}); restarting...", ProcName, _pid, _ungracefulExitCount );

                    if( _ungracefulExitCount > 3 )
                    {
                        // 3 tries to start nicely; block start for 5 mins now
                        _launchGateTime = now.AddMinutes( 5 );
                        _logger.LogInfo("{0} will be prevented from launching for 5 minutes", ProcName);
                    }
                    StartHelper( _current );
                }
                else
                {
                    _logger.LogDebug( "{0} (pid {1}) exited gracefully", ProcName, _pid );
                    _launchGateTime = DateTime.MinValue;
                    _ungracefulExitCount = 0;
                    _pid = 0;
                }
            }
        }

        // brute force approach to ensuring dnscrypt-proxy is dead
        static private volatile bool s_killall = false;

        public static int KillAll()
        {
            s_killall = true;
            return KillAllHelper( DnscryptProcNameGen2 ) + KillAllHelper( DnscryptProcNameGen1 );
        }

        private static int KillAllHelper( string procname )
        {
            var failCount = 0;

#if (ALLOW_EXIT)
            foreach( var proc in Process.GetProcessesByName( Path.GetFileNameWithoutExtension( procname ) ) )
            {
                try
                {
                    proc.Kill();
                    proc.WaitForExit( 1000 );
                }
                catch( Exception )
                {
                    Console.WriteLine( "Failed to kill: " + proc.ProcessName );
                    ++failCount;
                }
            }
            if( failCount > 0 )
            {
                Console.WriteLine( "Failed to kill: {0} processes", failCount );
            }
#endif
            return failCount;
        }

        public bool IsRunning
        {
            get
            {
                return _dnscryptProcess != null && !_dnscryptProcess.HasExited;
            }
        }

        public int PID
        {
            get
            {
                return (_dnscryptProcess == null || _dnscryptProcess.HasExited) ? 0 : _dnscryptProcess.Id;
            }
        }

        private bool KillPrevKnownInstances()
        {
            if( 0 == _prevPids.Count )
            {
                return true;
            }

            var pruneList = new HashSet<int>();
            List<Process> prevProcs = new List<Process>();
            for( int tryNum = 0; tryNum < 10; ++tryNum )
            {
                pruneList.Clear();
                prevProcs.Clear();
                foreach( var prevPid in _prevPids )
                {
                    try
                    {
                        var prev = Process.GetProcessById( prevPid );
                        prevProcs.Add( prev );
                        prev.Kill();
                    }
                    catch( ArgumentException )
                    {
                        pruneList.Add( prevPid );
                    }
                    catch( Exception e )
                    {
                        _logger.LogWarn( "Unexpected exception while trying to kill {0} process {1}: {2}", ProcName, prevPid, e );
                    }
                }

                foreach( var prev in prevProcs )
                {
                    int prevpid = 0;
                    try
                    {
                        prevpid = prev.Id;
                        if( prev.WaitForExit( 250 ) )
                        {
                            _logger.LogDebug( "successfully killed {0} process id {1}", ProcName, prevpid );
                            pruneList.Add( prevpid );
                        }
                    }
                    catch( Exception e )
                    {
                        _logger.LogWarn("Unexpected exception while waiting for {0} process {1} to die: {2}", ProcName, prev.Id, e);
                    }
                    prev.Dispose();
                }

                foreach( var r in pruneList )
                {
                    _prevPids.Remove( r );
                }
            }

            foreach( var take in _prevPids )
            {
                _logger.LogWarn( "Failed to kill {0} process {1}", ProcName, take );
            }

            return _prevPids.Count == 0;
        }

        public void Stop()
        {
            lock( _lock )
            {
                // set _stop to true so that Cur_Process_Exited won't restart it.
                _stop = true;

                if( _dnscryptProcess != null )
                {
                    _dnscryptProcess.Exited -= CurProcess_Exited;
                    int pid = 0;
                    bool exited = false;

                    // it's possible that multiple threads get past the outer null ref check, so
                    // we need a try / catch and status check, but this inner nullref check should
                    // handle the sequential transitions where killing one instance nulls the member
                    // while another thread is waiting on the lock
                    try
                    {
                        if( !_dnscryptProcess.HasExited )
                        {
                            for( int attempt = 0; attempt < 10; ++attempt )
                            {
                                _logger.LogTrace( "killing {0} (pid {1}); attempt {2}", ProcName, _dnscryptProcess.Id, attempt );
                                // fun fact: if you don't kill processes started by dnscrypt-proxy that bind
                                // the client local ports (1253 + X), you'll get an exception when trying 
                                // to launch it again indicating that the ports are already bound. good times.
                                pid = _dnscryptProcess.Id;
                                _dnscryptProcess.Kill();
                                exited = _dnscryptProcess.WaitForExit( 1000 );
                                if( exited )
                                {
                                    _logger.LogTrace( "{0} was killed successfully", ProcName );
                                    break;
                                }
                            }
                        }
                    }
                    catch( Exception )
                    {
                    }

                    if( !exited )
                    {
                        _logger.LogWarn( "Failed to kill {0} process {1}", ProcName, pid );
                    }

                    if( _dnscryptProcess.HasExited )
                    {
                        _prevPids.Remove( _dnscryptProcess.Id );
                    }
                    _dnscryptProcess.Dispose();
                    _dnscryptProcess = null;
                }
            }
        }

        public void DeleteAllResolvConfFiles()
        {
            DeleteAllResolvConfFiles( _workingDirectory, _addressFamily, _logger );
        }

        public static void DeleteAllResolvConfFiles( string path, AddressFamily af, ILogging logger )
        {
            if( string.IsNullOrEmpty( path ) )
            {
                path = ".";
            }
            // delete multi resolv.conf files
            var filter = ResolverFilePrefix + addressFamilyString( af ) + "*" + ResolverFileSuffix;
            if( af == AddressFamily.Unspecified )
            {
                filter = ResolverFilePrefix + "*" + ResolverFileSuffix;
            }

            var resolverfiles = Directory.GetFiles( path, filter );
            foreach( var rf in resolverfiles )
            {
                try
                {
                    File.Delete( rf );
                }
                catch( Exception ex )
                {
                    logger.LogError( "failed to delete file {0}: {1}", rf, ex );
                }
            }

            var generalResolvConf = Path.Combine( path, "resolv.conf" );
            if( File.Exists( generalResolvConf ) )
            {
                try
                {
                    File.Delete( generalResolvConf );
                }
                catch( Exception ex )
                {
                    logger.LogError( "failed to delete file {0}: {1}", generalResolvConf, ex );
                }
            }
        }

        #endregion operations
    }
}
