using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.ServiceModel;
using System.Collections;
using System.Management;
using System.Linq;

namespace Core
{
    /// <summary>
    /// The numbers are set by hand and are not in step with AnyConnectDnsProtectionState, where
    /// Encrypted is 1 and Protected is 2. Converting between the two therefore needs an explicit
    /// mapping; casting one enum to the other gives the wrong state.
    /// </summary>
    public enum DnsRunState
    {
        // 0 is reserved for an unreported state
        Reserved = 0,
        // 1 is the fail open state
        FailOpen = 1,
        // 2 is the state where we successfully tested
        // connection to our DNS severs and found them to be reachable (protected)
        Protected = 2,
        // 3 is the state where we successfully tested
        // login to our DNS servers and found them to be reachable (encrypted)
        Encrypted = 3,
        // 4 is for devices behind a virtual appliance
        BehindVA = 4,
        /// <summary>
        /// The numbering skips 6 and 7, so the position of a member does not give its value.
        /// Casting an arbitrary int to this enum can produce a value that matches no member.
        /// </summary>
        BehindNetwork = 5,
        // 8 is for network states where the customer owns the network
        TrustedCustomerNetwork = 8,
        // 9 is for network states where the network that calranex owns
        CalranexTrustedNetwork = 9,
        // 10 is for states where the service is disabled due to AnyConnect
        DisabledDueToACVpn = 10,
    }

    /// <summary>
    /// Every protection callback carries an AddressFamily because IPv4 and IPv6 are tracked and
    /// reported separately, each with its own state.
    /// </summary>
    public delegate void DnsProtectionStateChanged(AddressFamily af, DnsRunState state);

    /// <summary>
    /// This callback receives both the current and the desired choice, along with the saved NIC
    /// defaults, before the change is made. That lets a handler see what would be restored later.
    /// </summary>
    public delegate void BeforeRedirectionChangeCallback(AddressFamily af, DnsRedirectionChoice current, DnsRedirectionChoice desired, NicDetails[] nicDefaults);

    public delegate void DnsProtectedUserChanged(AddressFamily af, string userSamName);

    public delegate void DnsProtectionStatsChanged(AddressFamily af, DnsProtectionStats stats);

    public delegate void DnsProtectionResultsCallback(AddressFamily af, DnsProtectionStateMachine.NetworkDiscoveryResults results);

    public delegate bool AbandonWait();

    public delegate void AdapterChangeEventCallback();

    public enum DnsBackoffReason
    {
        /// <summary>
        /// None is 0, so an unset DnsBackoffReason reads as "no backoff" rather than as any real
        /// reason.
        /// </summary>
        None = 0,
        ProtectionNotRequired = 1,
        NoNetwork = 2,
        UmbrellaUnreachable = 3,
        VirtualAppliance = 4,
        ProtectedNetwork = 5,
        CustomerTrustedNetwork = 6,
        AnyConnectTrustedNetwork = 7,
        AnyConnectFullTunnel = 8,
        NotDualStack = 9,
    }

    public enum DnsRedirectionChoice
    {
        /// <summary>
        /// Unknown is 0, so an unassigned DnsRedirectionChoice is Unknown rather than UseDefault.
        /// Callers must not treat the default value as a decision.
        /// </summary>
        Unknown = 0,
        UseDefault = 1,
        UseLocalhost = 2
    }

    /// <summary>
    /// Enumeration of IP protection states as identified in AnyConnect Libraries.ngc.DnsProtection.Domain.Enums.IPProtectionState
    /// </summary>
    public enum AnyConnectIpProtectionState
    {
        /// <summary>
        /// These values are documented as mirroring an outside enum. Keep each number as it is,
        /// because the meaning travels by number rather than by name.
        /// </summary>
        NotProtected = 0,
        InProgress = 1,
        PartialProtection = 2,
        Protected = 3
    };

    /// <summary>
    /// Enumeration of DNS protection states as identified in AnyConnect Libraries.ngc.DnsProtection.Domain.Enums.DNSProtectionProvider.RBTResultCode Enum
    /// </summary>
    public enum AnyConnectDnsProtectionState
    {
        /// <summary>
        /// This enum starts at -1, so default(AnyConnectDnsProtectionState) is Reserved (0), not
        /// Disabled. A field that was never assigned therefore reads as Reserved.
        /// </summary>
        Disabled = -1,
        Reserved = 0,
        Encrypted = 1,
        Protected = 2,
        BehindVA = 3,
        OnTrustedNetwork = 4,
        Open = 5,
        TrustedCustomerNetwork = 6,
        CalranexTrustedNetwork = 7,
        DisabledDueToVPN = 8,
        OpenAInterferenceDetected = 9,
        OpenAAAAInterferenceDetected = 10,
        OpenAandAAAAInterferenceDetected = 11,
        EncryptedLimitedDns64 = 12,
        ProtectedLimitedDns64 = 13,
        NotAvailable = 14,
        NotRequired = 15,
        NoNetwork = 16
    };

    public static class AnyConnectVpnJson
    {
        /// <summary>
        /// These strings are exact tokens to compare against VPN state text. Changing their case or
        /// spelling changes what counts as a match.
        /// </summary>
        public const string JSON_VPN_TND_TRUSTED = "trusted";
        public const string JSON_VPN_STATE_CONNECTED = "connected";
        public const string JSON_VPN_TYPE_TUNNEL_ALL = "tunnel_all";
        public const string JSON_VPN_TYPE_SPLIT_INCLUDE = "split_include";
        public const string JSON_VPN_TYPE_SPLIT_EXCLUDE = "split_exclude";
        public const string JSON_VPN_TYPE_BYPASS_ALL = "bypass_all";
        public const string JSON_VPN_TYPE_BLOCK_ALL = "block_all";
        public const string JSON_VPN_TYPE_UNDEFINED = "undefined";
    }

    /// <summary>
    /// The Logging* checks let a caller skip building format arguments when a level is turned off.
    /// Each check should be paired with the matching Log* call.
    /// </summary>
    public interface ILogging
    {
        // there are a limited number of logging levels and there is a function and a bool return function for each
        // we expect their use like this:
        // if(logger.LoggingTrace()) logger.LogTrace("blah {0} {1} {2}", o1, o2, o3);
        // Note: The bool return is thread-safe, provided the underlying implementation checks are.

        void LogFatal(string formatString, params object[] data);
        void LogError(string formatString, params object[] data);
        void LogWarn(string formatString, params object[] data);
        void LogNotice(string formatString, params object[] data);
        void LogInfo(string formatString, params object[] data);
        void LogDebug(string formatString, params object[] data);
        void LogTrace(string formatString, params object[] data);
        void LogVerbose(string formatString, params object[] data);

        bool LoggingFatal();
        bool LoggingError();
        bool LoggingWarn();
        bool LoggingNotice();
        bool LoggingInfo();
        bool LoggingDebug();
        bool LoggingTrace();
        bool LoggingVerbose();

        // cheesy work around the fact that WCF/Copying behaviors seems to mess up the way enable/disable
        // is propagated to the NicWatcher workers - Used only for NicWatcher testing.
        ILogging BaseLogger();
    }

    public interface INetworkAbstraction
    {
        event NetworkAddressChangedEventHandler NetworkAddressChanged;

        INetworkInterface[] GetAllNetworkInterfaces();

        // nicId is the transient identifier we use to refer to the NIC.
        // nicName is for readability.
        // dnsAddresses is an array of the dns resolvers that we want to set.
        // separator is a character to concat the IP addresses together; we should always sanity check that this doesn't appear in the ipaddress we pass in
        // "force" will blow away whatever the current settings are and substitute our values.
        bool SetDns4(ILogging logger, string nicId, string nicName, string nicDesc, string[] dnsAddresses, char separator, bool force, out bool changed, List<string> gatewayList);
        /// <summary>
        /// This is the IPv6 counterpart of SetDns4, with the same arguments. The separator rule
        /// from the comment above applies here too.
        /// </summary>
        bool SetDns6(ILogging logger, string nicId, string nicName, string nicDesc, string[] dnsAddresses, char separator, bool force, out bool changed, List<string> gatewayList);

        // Sets a delimited list of DNS server IPs in the registry.
        // AF is needed to determine if we should process IPv6 addresses or IPv4 addresses.
        bool SetNameServersInRegistry(ILogging logger, string nicId, string[] nameservers, char separator, AddressFamily af);

        /// <summary>
        /// This keeps its own backup list next to the one written by SetNameServersInRegistry.
        /// AddressFamily decides which family's list is touched.
        /// </summary>
        bool SetPulseNameServersBackupInRegistry(ILogging logger, string nicId, string[] nameservers, char separator, AddressFamily af);

        /// <summary>
        /// This returns the separator as well as the list, so a caller can join the entries again
        /// with the same character.
        /// </summary>
        void GetPulseNameServerBackupFromRegistry(ILogging logger, string nicId, AddressFamily af, out string[] nameservers, out char separator);

        void GetNameServersFromRegistry(ILogging logger, string nicId, AddressFamily af, out string[] nameservers, out char separator);

        bool ExistsInRegistry(ILogging logger, string nicId, AddressFamily af);

        List<string> GetUnifiedDnsSuffixList(ILogging log, IEnumerable<INetworkInterface> nics);

        // Attempts to normalize disparate DNS gateway implementations
        List<string> GetGatewayAddresses(ILogging logger, string nicId, AddressFamily addressFamily, out string nicDescription, out string nicName);

        void InvalidatedDNSSuffixListCache();
    }

    // NetworkChecker examines the resolvers of the active nics and checks
    // whether they are responding.
    public interface INetworkChecker
    {
        // There may exist neither, either, or both kinds of resolver addresses.
        // In addition to the resolvers, this method reports whether the system
        // has any IPv4 and any IPv6 address.
        HashSet<IPAddress> GetResolversForActiveNics(out bool o_systemHasIPv4Address, out bool o_systemHasIPv6Address);


        // Using bools to identify the IP stack types (v4 only, v6 only, dual stacked)
        // and reachability by IPv4 and/or IPv6.
        bool SystemResolversAreResponding(SystemResolverProbeQType preferredProbeQType, out bool networkStackExists, out bool dualStackExists, out bool dualStackIsRequired, out IPAddress lanAddress);

        /// <summary>
        /// The port is a ushort, which limits it to 0 to 65535. The two out-parameters report the A
        /// and AAAA checks separately, so one family can fail while the other succeeds.
        /// </summary>
        bool VerifyResolver(string resolverAddress, ushort port, out ResolverVerificationResult aResult, out ResolverVerificationResult aaaaResult);

        bool NetworkHasDns64();
        
        void InvalidateCache();
    }

    public interface INetworkProbe
    {
        void Reset();

        HashSet<IPAddress> GetAllSystemResolvers(out bool o_hasIPv4Address, out bool o_hasIPv6Address);

        /// <summary>
        /// The IPv4 and IPv6 stack and resolver results come back as separate flags, so any
        /// combination, such as IPv6 only, can be expressed.
        /// </summary>
        void CheckSystemResolvers(SystemResolverProbeQType preferredProbeType,
                                  out bool o_hasIPv4Stack,
                                  out bool o_hasIPv6Stack,
                                  out bool o_hasWorkingIPv4Resolvers,
                                  out bool o_hasWorkingIPv6Resolvers,
                                  out IPAddress o_lan4,
                                  out IPAddress o_lan6);

        bool VerifyResolver(string resolverAddress, ushort port, out ResolverVerificationResult o_aResult, out ResolverVerificationResult o_aaaaResult);

        void CheckForDns64(out bool foundDns64);

        void InvalidateCache();
    }

    public interface INetworkInterface
    {
        NetworkInterfaceType NetworkInterfaceType { get; }


        // returns true if the nwak interface supports the desired network components.
        // function is borrowed from the .Net NetworkingInterface type.
        bool Supports(NetworkInterfaceComponent networkInterfaceComponent);

        // from .Net
        string Description { get; }

        bool IsReceiveOnly { get; }

        OperationalStatus OperationalStatus { get; }

        IIPInterfaceProperties GetIPProperties();

        // identifier that uniquely identifies a device
        string Id { get; }

        // name to describe the interface in a humanized format, e.g.: Wired Net 2
        string Name { get; }
    }

    public interface IIPInterfaceProperties
    {
        ICollection<UnicastIPAddressInformation> UnicastAddresses { get; }
        ICollection<IPAddress> DnsAddresses { get; }
        ICollection<IGatewayIPAddressInformation> GatewayAddresses { get; }
        IIPv4InterfaceProperties GetIPv4Properties();
        IIPv6InterfaceProperties GetIPv6Properties();
    }

    public interface IGatewayIPAddressInformation
    {
        IPAddress Address { get; }
    }

    public interface IIPv4InterfaceProperties
    {
        int Index { get; }
    }

    public interface IIPv6InterfaceProperties
    {
        int Index { get; }
    }

    public interface INicWatcher
    {
        event AdapterChangeEventCallback AdapterChangeEvent;

        /// <summary>
        /// Nics that were filtered out are returned through ignoredNics rather than dropped
        /// silently. The longer overload also reports the Pulse state from the same call.
        /// </summary>
        INetworkInterface[] GetNics(out INetworkInterface[] ignoredNics);
        INetworkInterface[] GetNics(out INetworkInterface[] ignoredNics,
                                    out bool pulseIsActive,
                                    out bool pulseInTransition);

        void SetIgnoreList(IEnumerable<string> nicsToIgnore);
        List<string> GetIgnoreList();

        void InvalidateCache();

        bool PulseIsInstalled();
        bool PulseIsActive();

        // We initailize pulseInTransition to true
        // so that any client asking us too early doesn't get a misleadng false
        bool PulseInTransition();
    }

    public interface INicManager
    {
        /// <summary>
        /// This overload returns a bool and covers a whole address family. The overload taking a
        /// nicId restores a single adapter and reports nothing back.
        /// </summary>
        bool RestoreNicDefaults(AddressFamily af);

        /// <summary>
        /// force is passed per call here, so restoring one adapter can overwrite its current
        /// settings without touching the others.
        /// </summary>
        void RestoreNicDefaults(string nicId, bool force, AddressFamily af);
        NicDetails GetNicDefaults(AddressFamily af, string id);

        INetworkInterface[] GetAllNics(out INetworkInterface[] ignoredNis);

        /// <summary>
        /// foundWeirdNics is reported separately from the return value, so a call can succeed and
        /// still flag adapters that look odd.
        /// </summary>
        bool EnsureNicState(AddressFamily af, DnsRedirectionChoice choice, out bool foundWeirdNics);

        List<string> GetUnifiedDnsSuffixList(IEnumerable<INetworkInterface> nics);
        List<string> GetActiveNicIds(AddressFamily af, out List<string> activeIgnoredNics);
        List<NicInfo> BuildNicInfos(INetworkInterface[] nics, AddressFamily af);
        List<NicInfo> BuildActiveNicInfos(AddressFamily af, out bool someNicsWereIgnored);

        DnsRedirectionChoice GetCurrentRedirectionChoice(AddressFamily af);

        event BeforeRedirectionChangeCallback BeforeRedirectionChangeEvent;
        event RedirectionChangeAppliedCallback RedirectionChangeAppliedEvent;
        event RedirectionChangeFailedCallback RedirectionChangeFailedEvent;

        /// <summary>
        /// The proxy process id is recorded per address family. SetDnsCryptProxyStopped is the call
        /// that clears it for that family.
        /// </summary>
        bool SetDnsCryptProxyDetails(AddressFamily af, uint pID, DnsCryptProxy.ExecutionParameters executionParams);
        bool SetDnsCryptProxyStopped(AddressFamily af);

        NicDefaultsStore GetNicDefaultsStore();

        bool UpdateNicCache();

        bool PulseIsActive();
        bool PulseInTransition();

        // Restore DNS settings of all nics whose defaults we saved
        // and clear the saved defaults.  For use on application termination.
        void FinalRestoreNicDefaults();

        void InvalidatedDNSSuffixListCache();
    }

    public interface INetshHelper
    {
        /// <summary>
        /// Each netsh call returns both the exit code and the output lines, so a caller can tell a
        /// failed command from output it did not expect.
        /// </summary>
        bool showIPv6Dns(string networkName, out int exitCode, out string[] outputLines);
        bool setDhcpDns6(string networkName, out int exitCode, out string[] outputLines);
        bool setStaticDns6(string networkName, string dnsAddress, out int exitCode, out string[] outputLines);
        bool addStaticDns6(string networkName, string dnsAddress, out int exitCode, out string[] outputLines);
    }

    public interface ITransport
    {
        // SendWebPOST attempts to send a POST to the target URL, with a supplied
        // keep alive and payload string. If it succeeds, it returns true, and
        // any text the server responds with in serverResponseMessage.
        bool SendWebPOST(string sServer, bool allowKeepAlive, string sPostData, out string serverResponseMessage);

        // SendWebPOSTHandleRedirect send a POST to a server and ensures that any captive
        // portal / HTTP 302 Redirect is correctly followed
        bool SendWebPOSTHandleRedirect(string sServer, bool allowKeepAlive, string sPostData, out string serverResponseMessage);

        // SendWebPOST with explicit redirect handling and user agent
        bool SendWebPOST(string sServer,
                         bool allowKeepAlive,
                         bool handleRedirect,
                         string sPostData,
                         string userAgentString,
                         out string serverResponseMessage);

        // SendWebGET attempts to make any request and returns the response body
        bool SendWebGET(string sServer,
                        bool allowKeepAlive,
                        out string serverResponseMessage);

        bool SendWebGET(string sServer, bool allowKeepAlive, string userAgentString, out string serverResponseMessage);

        // SendWebGET which also returns the headers of the response
        bool SendWebGET(string sServer,
                        bool allowKeepalive,
                        out Dictionary<string, string> headers,
                        out string serverResponseMessage);

        /// <summary>
        /// This overload combines the user-agent string with header capture. The plain overloads
        /// supply neither.
        /// </summary>
        bool SendWebGET(string sServer,
                        bool allowKeepalive,
                        string userAgentString,
                        out Dictionary<string, string> headers,
                        out string serverResponseMessage);

        // SendWebHEAD attempts to make a request that returns only the headers
        // and none of the body.
        bool SendWebHEAD(string server, bool allowKeepAlive,
                        out Dictionary<string, string> headers);

        // SendWebHEAD which allows a user-specified user agent
        bool SendWebHEAD(string server, bool allowKeepAlive, string userAgentString,
                        out Dictionary<string, string> headers);

        // SendWebConditionalGET attempts to make a request to the server which
        // updates the body of the reply if the server version is newer than
        // the given etag / last modified values.
        bool SendWebConditionalGET(string sServer,
                                  bool allowKeepalive,
                                  string userAgent,
                                  string etag,
                                  string lastModified,
                                  out Dictionary<string, string> headers,
                                  out string serverResponseMessage,
                                  out HttpStatusCode httpStatus);

        /// <summary>
        /// This returns only a bool, so a failed check does not say why it failed.
        /// </summary>
        bool IsReachable(string sServer);
    }

    // Interface for querying current DNS protection state
    public interface IDnsProtectionStatsProvider
    {   
        // Retrieve the current stats object for IPv4
        DnsProtectionStats GetStats4();

        // Retrieve the current stats object for IPv6
        DnsProtectionStats GetStats6();

        // Retrieve the current SWG status and metrics into the given out params
        // Return true if success, false if any error
        bool GetSwgStatusAndMetrics(out string statusJson, out string metricsJson);

        // Retrieve the .Net Framework version
        string GetDotNetFrameworkVersion();

    }

    public interface IServiceRecoveryModifier
    {
        void ApplyPolicy(ILogging logger, SyncResponseData policy);
    }

    /// <summary>
    /// This is a WCF service contract. Renaming or changing the signature of an operation changes
    /// the wire contract that clients are bound to.
    /// </summary>
    [ServiceContract]
    public interface IErcStatusDataMonitor
    {
        /// <summary>
        /// A WCF client can call GetStatus only because it is marked OperationContract; dropping
        /// the attribute hides it from the service.
        /// </summary>
        [OperationContract]
        ErcStatusData GetStatus();
    }

    public interface IDnsProtection
    {
        void ForcePolicySync();

        /// <summary>
        /// Results are reported per address family, matching DnsProtectionResultsCallback.
        /// </summary>
        void notifyNetworkDiscoveryResults(AddressFamily af, DnsProtectionStateMachine.NetworkDiscoveryResults results);
    }

    public interface IDnsProtectionResultsProvider
    {
        // the event raises at the completion of a protection scan
        event DnsProtectionResultsCallback DnsProtectionResultsEvent;
    }

    public interface IServiceRestarter
    {
        void TriggerRestart();
    }


    /// <summary>
    /// A proxy owns resources that are released through Dispose. Whoever builds one, including
    /// through BuildGen1 or BuildGen2, is responsible for disposing it.
    /// </summary>
    public interface IDnsCryptProxy : IDisposable
    {

        ProxyState State { get; }
        string Localhost { get; }

        // describes whether the proxy should be restarted, and why
        bool ShouldRestart(DnsCryptProxy.ExecutionParameters p, out string reason);

        bool Start(DnsCryptProxy.ExecutionParameters p);

        bool IsRunning { get; }

        void Stop();
        int PID { get; }
        string ProcName { get; }

        /// <summary>
        /// The version is an int, so callers compare proxy generations numerically rather than by
        /// text.
        /// </summary>
        int DCPVersion { get; }

        string[] OdnsResolverPrimaryCandidates {get;}
        string[] OdnsResolverSecondaryCandidates { get; }

        void ClearLaunchBlocker();

        int CertificateRetrievalErrorCount { get; }

        string OdnsResolver { get; }

        // Builds a Gen 1 equivalent of this proxy.
        IDnsCryptProxy BuildGen1();

        // Builds a Gen 2 equivalent of this proxy.
        IDnsCryptProxy BuildGen2();
    }


    public interface IUpgradeStatsProvider
    {
        bool IsUpgradeReady();
    }

    public interface ITelemetryLogging
    {
        void Log(string probeLine);
    }

    public interface IDnsProbe
    {
        DnsProbeResult ProbeWithEDNS(ILogging logger, string dnsIpAddress, string domain);
        /// <summary>
        /// ProbeWithEDNS and Probe take the same arguments; the difference between them is whether
        /// EDNS is used in the probe.
        /// </summary>
        DnsProbeResult Probe(ILogging logger, string dnsIpAddress, string domain);

        // AF defines which address family the probe is performed on.
        bool ProbeForCustomerNetwork(ILogging logger, AddressFamily af, string probeName, string dnsAddress, bool recursiveDnsQuery);

        // Returns true if the address (possibly v4 or v6) is an PririRen resolver
        bool IsPririRenResolver(ILogging logger, string dnsIpAddress, ushort destPort);
    }

    public interface IDnsTimeoutManager
    {
        void Start();
        void Stop();


        /// <summary>
        /// The timeout is an int and is also settable directly. SetGlobalDnsTimeout is a separate
        /// setter for the global value.
        /// </summary>
        int SpecifiedDnsTimeout { get; set; }

        void SetGlobalDnsTimeout(int timeout);

        // Calculates the per-resolver delay and global timeout for the given number of resolvers.
        void CalculateDnsTimeouts(int resolverCount, out double perResolverDelay, out int globalTimeout);
    }

    public interface IDeviceKeyProvider
    {
        /// <summary>
        /// String and string are the same type; the mixed spelling has no effect.
        /// </summary>
        String GetDeviceKey();
        String GetDisplayName();
        String GetPlatform();
        string GetOriginTypeName();
    }
}
