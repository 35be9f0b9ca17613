/*
 * Adapts the System.Net.NetworkInformation adapter types to the Core interfaces, and reads or
 * changes DNS settings through them. The thin My* wrappers each hold one framework object and
 * forward reads to it, and MyNetworkInterface hands out MyIPInterfaceProperties, which in turn
 * hands out the per-family and gateway wrappers. DefaultNetworkAbstraction is the entry point: it
 * enumerates adapters, passes DNS and registry work to NicUtils, and collects DNS suffixes from
 * the registry or from WMI. It subscribes to the static NetworkChange.NetworkAddressChanged event
 * when constructed and re-raises it as its own event until it is disposed.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Management;
using System.Linq;
using System.ServiceProcess;
using Microsoft.Win32;
using System.Text;
using System.ComponentModel;
using System.Net;
using System.Security.Principal;

namespace Core
{
    /// <summary>
    /// Exposes only the interface Index of the wrapped IPv6 properties.
    /// </summary>
    public class MyIPv6InterfaceProperties : IIPv6InterfaceProperties
    {
        private readonly IPv6InterfaceProperties _props;

        public MyIPv6InterfaceProperties(IPv6InterfaceProperties props)
        {
            _props = props;
        }

        public int Index { get { return _props.Index; } }
    }

    /// <summary>
    /// Exposes only the interface Index of the wrapped IPv4 properties.
    /// </summary>
    public class MyIPv4InterfaceProperties : IIPv4InterfaceProperties
    {
        private readonly IPv4InterfaceProperties _props;

        public MyIPv4InterfaceProperties(IPv4InterfaceProperties props)
        {
            _props = props;
        }

        public int Index { get { return _props.Index; } }
    }

    /// <summary>
    /// Wraps one gateway entry so callers of IIPInterfaceProperties see the interface type rather
    /// than the framework class.
    /// </summary>
    public class MyGatewayIPAddressInformation : IGatewayIPAddressInformation
    {
        private  readonly GatewayIPAddressInformation _info;

        public MyGatewayIPAddressInformation(GatewayIPAddressInformation info)
        {
            _info = info;
        }

        public IPAddress Address
        {
            get
            {
                return _info.Address;
            }
        }
    }

    /// <summary>
    /// Wraps one adapter's IP properties, and logs failures with the logger it receives from
    /// MyNetworkInterface.
    /// </summary>
    public class MyIPInterfaceProperties : IIPInterfaceProperties
    {
        private readonly IPInterfaceProperties _iip;
        private ILogging _log;

        public MyIPInterfaceProperties(IPInterfaceProperties iip, ILogging logger)
        {
            _iip = iip;
            _log = logger;
        }

        /// <summary>
        /// Each get builds a new list from the live framework collection, so changes to the
        /// returned list never reach the adapter, and each read is a fresh snapshot.
        /// </summary>
        public System.Collections.Generic.ICollection<UnicastIPAddressInformation> UnicastAddresses
        {
            get
            {
                return new System.Collections.Generic.List<UnicastIPAddressInformation>(_iip.UnicastAddresses);
            }
        }

        public System.Collections.Generic.ICollection<IPAddress> DnsAddresses
        {
            get
            {
                return new System.Collections.Generic.List<IPAddress>(_iip.DnsAddresses);
            }
        }

        public System.Collections.Generic.ICollection<GatewayIPAddressInformation> GatewayAddresses
        {
            get
            {
                return new System.Collections.Generic.List<GatewayIPAddressInformation>(_iip.GatewayAddresses);
            }
        }

        /// <summary>
        /// A null result from the framework gives null, and anything else is wrapped. Failures are
        /// logged and then rethrown, so callers must still catch NetworkInformationException, which
        /// is logged only at verbose level.
        /// </summary>
        public IIPv4InterfaceProperties GetIPv4Properties()
        {
            try
            {
                var props = _iip.GetIPv4Properties();
                if (props == null)
                {
                    return null;
                }
                return new MyIPv4InterfaceProperties(props);
            }
            catch (NetworkInformationException)
            {
                _log.LogVerbose("No IPv4 properties are avilable for this nic");
                // A bare throw rethrows the same exception with its original stack trace, so
                // logging here does not hide the failure from the caller.
                throw;
            }
            catch (Exception ex)
            {
                _log.LogError("Unexpected error attempting to get IPv4 properties: {0}", ex);
                throw;
            }
        }

        public IIPv6InterfaceProperties GetIPv6Properties()
        {
            try
            {
                var props = _iip.GetIPv6Properties();
                if (props == null)
                {
                    return null;
                }
                return new MyIPv6InterfaceProperties(props);
            }
            catch (NetworkInformationException)
            {
                _log.LogVerbose("No IPv6 properties are avilable for this nic");
                throw;
            }
            catch (Exception ex)
            {
                _log.LogError("Unexpected error attempting to get IPv6 properties: {0}", ex);
                throw;
            }
        }

        /// <summary>
        /// Used when the object is reached through IIPInterfaceProperties. It wraps each gateway in
        /// MyGatewayIPAddressInformation, while the public GatewayAddresses property above returns
        /// the framework objects unchanged.
        /// </summary>
        System.Collections.Generic.ICollection<IGatewayIPAddressInformation> IIPInterfaceProperties.GatewayAddresses
        {
            get
            {
                var l = new List<IGatewayIPAddressInformation>();
                var q = _iip.GatewayAddresses;
                foreach (var v in q)
                {
                    l.Add(new MyGatewayIPAddressInformation(v));
                }
                return l;
            }
        }
    }

    /// <summary>
    /// Forwards every adapter property to the wrapped NetworkInterface and passes its logger on to
    /// the property wrappers it creates.
    /// </summary>
    public class MyNetworkInterface : INetworkInterface
    {
        private readonly NetworkInterface _ni;
        private ILogging _log;

        public MyNetworkInterface(NetworkInterface ni, ILogging logger)
        {
            _ni = ni;
            _log = logger;
        }


        public NetworkInterfaceType NetworkInterfaceType
        {
            get { return _ni.NetworkInterfaceType; }
        }

        public string Description
        {
            get { return _ni.Description; }
        }

        public bool IsReceiveOnly
        {
            get { return _ni.IsReceiveOnly; }
        }

        public OperationalStatus OperationalStatus
        {
            get { return _ni.OperationalStatus; }
        }

        public string Id
        {
            get { return _ni.Id; }
        }

        public string Name
        {
            get { return _ni.Name; }
        }

        /// <summary>
        /// Each call asks the adapter again and returns a new wrapper, so no IP properties are
        /// cached here.
        /// </summary>
        public IIPInterfaceProperties GetIPProperties()
        {
            var iip = _ni.GetIPProperties();
            if (iip == null)
            {
                return null;
            }
            return new MyIPInterfaceProperties(iip, _log);
        }

        public bool Supports(NetworkInterfaceComponent networkInterfaceComponent)
        {
            return _ni.Supports(networkInterfaceComponent);
        }
    }

    /// <summary>
    /// Must be disposed to detach from the static NetworkChange event, because that static
    /// subscription keeps this instance reachable and its handler running.
    /// </summary>
    public class DefaultNetworkAbstraction : INetworkAbstraction, IDisposable
    {
        private bool _disposed;
        private ILogging _logger;

        public DefaultNetworkAbstraction(ILogging logger)
        {
            _disposed = false;
            // From here on every system address change reaches NetworkAddressChangedEventHandler,
            // which forwards it to this object's subscribers.
            NetworkChange.NetworkAddressChanged += NetworkAddressChangedEventHandler;
            _logger = logger;
        }

        public void Dispose()
        {
            _logger.LogTrace("Dispose called on DefaultnetworkAbstraction");

            // The flag makes repeated Dispose calls harmless: the handler is removed once,
            // although the trace line is written on every call.
            if (!_disposed)
            {
                NetworkChange.NetworkAddressChanged -= NetworkAddressChangedEventHandler;
                _disposed = true;
            }
        }

        /// <summary>
        /// Enumerates the adapters anew on each call and wraps them through NicUtils.Convert.
        /// </summary>
        public INetworkInterface[] GetAllNetworkInterfaces()
        {
            return NicUtils.Convert(NetworkInterface.GetAllNetworkInterfaces(), _logger);
        }

        /// <summary>
        /// Passes straight through to NicUtils.SetDns4, and NicUtils sets both the result and
        /// changed.
        /// </summary>
        public bool SetDns4(ILogging logger,
            string nicId,
            string nicName,
            string nicDesc,
            string[] dnsAddresses,
            char separator,
            bool force,
            out bool changed,
            List<string> gatwayList)
        {
            return NicUtils.SetDns4(logger,
                nicId,
                nicName,
                nicDesc,
                dnsAddresses,
                separator,
                force,
                out changed,
                gatwayList);
        }

        public bool SetDns6(ILogging logger,
            string nicId,
            string nicName,
            string nicDesc,
            string[] dnsAddresses,
            char separator,
            bool force,
            out bool changed,
            List<string> gatwayList)
        {
            return NicUtils.SetDns6(logger,
                nicId,
                nicName,
                nicDesc,
                dnsAddresses,
                separator,
                force,
                out changed,
                gatwayList);
        }

        public bool SetNameServersInRegistry(ILogging logger, string nicId, string[] nameservers, char separator, AddressFamily af)
        {
            return NicUtils.SetNameServersInRegistry(logger, nicId, nameservers, separator, af);
        }

        /// <summary>
        /// Raised with the original sender and arguments of NetworkChange.NetworkAddressChanged.
        /// </summary>
        public event NetworkAddressChangedEventHandler NetworkAddressChanged;

        /// <summary>
        /// Reads the machine-wide DhcpDomain and SearchList values under the Tcpip Parameters key
        /// and returns their comma-separated entries, DhcpDomain entries first. Entries are not
        /// deduplicated, a missing key or value adds nothing, and any exception is logged at debug
        /// level and returns whatever had been collected.
        /// </summary>
        public List<string> GetUnifiedDnsSuffixList_new(ILogging log, IEnumerable<INetworkInterface> nics)
        {
            var dnsSuffixList = new List<string>();

            try
            {
                var tcpParamsKey =
                    Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters");
                if (tcpParamsKey != null)
                {
                    using (tcpParamsKey)
                    {
                        var dhcpSuffix = tcpParamsKey.GetValue("DhcpDomain") as string;
                        if (dhcpSuffix != null)
                        {
                            // For example, a value of "a,b" adds "a" and "b". Split keeps empty
                            // pieces, so "a,,b" adds an empty string as well.
                            var al = dhcpSuffix.Split(',');
                            dnsSuffixList.AddRange(al);
                        }
                        dhcpSuffix = tcpParamsKey.GetValue("SearchList") as string;
                        if (dhcpSuffix != null)
                        {
                            var al = dhcpSuffix.Split(',');
                            dnsSuffixList.AddRange(al);
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                log.LogDebug("Exception while getting dns suffix list from registry: {0}", ex);
            }

            return dnsSuffixList;
        }

        /// <summary>
        /// Queries WMI for every adapter configuration, keeps only those whose SettingID is one of
        /// the given adapter Ids, and merges their DNSDomainSuffixSearchOrder arrays into one list
        /// without duplicates, in first-seen order.
        /// </summary>
        public List<string> GetUnifiedDnsSuffixList(ILogging log, IEnumerable<INetworkInterface> nics)
        {
            var idHash = new HashSet<string>();

            foreach (var nic in nics)
            {
                idHash.Add(nic.Id);
            }

            // With no adapters there is nothing to match, so the WMI query is skipped entirely.
            if (idHash.Count == 0)
            {
                return new List<string>();
            }

            var dnsSuffixHash = new HashSet<string>();
            var list = new List<string>();

            try
            {
                using (var mo = new ManagementObjectSearcher("SELECT SettingID,ServiceName,DNSDomainSuffixSearchOrder FROM Win32_NetworkAdapterConfiguration"))
                using (var rc = mo.Get())
                {
                    foreach (var ma in rc)
                    {
                        var c = ma as ManagementObject;
                        if (c != null)
                        {
                            try
                            {
                                var settingId = (string)c["SettingID"];
                                // Configurations for adapters that were not passed in are skipped,
                                // and so are configurations with no suffix array.
                                if (!idHash.Contains(settingId))
                                {
                                    continue;
                                }
                                var suffixes = c.Properties["DNSDomainSuffixSearchOrder"].Value as string[];
                                if (suffixes == null)
                                {
                                    continue;
                                }
                                // Adapter A with ["x","y"] and adapter B with ["y","z"] give
                                // ["x","y","z"]. The hash set is only for lookup, and the list
                                // keeps the order.
                                foreach (var suf in suffixes)
                                {
                                    if (!dnsSuffixHash.Contains(suf))
                                    {
                                        dnsSuffixHash.Add(suf);
                                        list.Add(suf);
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                // A failure reading one configuration is logged on the instance
                                // logger and skips only that entry.
                                _logger.LogVerbose(ex.Message);
                            }
                        }
                    }
                }
            }
            catch (Exception ex) when (ex is ManagementException || ex is NotImplementedException)
            {
                // Only these two exception types are absorbed, and the suffixes gathered so far
                // are still returned. Any other exception propagates to the caller.
                log.LogTrace("GetUnifiedDnsSuffixList exception: {0}", ex);
            }

            log.LogTrace("GetUnifiedDnsSuffixList: Retrived DNS suffix list directly from WMI suffixes='{0}'",
                string.Join(", ", list.ToArray()));

            return list;
        }

        public void GetNameServersFromRegistry(ILogging logger, string nicId, AddressFamily af, out string[] nameservers, out char separator)
        {
            NicUtils.GetNameServersFromRegistry(nicId, af, out nameservers, out separator);
        }

        public bool ExistsInRegistry(
            ILogging logger,
            string nicId,
            AddressFamily af
            )
        {
            return NicUtils.ExistsInRegistry(nicId, af);
        }

        /// <summary>
        /// Re-raises the system event. When no one has subscribed, the event is null and nothing is
        /// called.
        /// </summary>
        private void NetworkAddressChangedEventHandler(object sender, EventArgs e)
        {
            if (NetworkAddressChanged != null)
            {
                NetworkAddressChanged(sender, e);
            }
        }

        public void InvalidatedDNSSuffixListCache()
        {
        }

        public bool SetPulseNameServersBackupInRegistry(ILogging logger, string nicId, string[] nameservers, char separator, AddressFamily af)
        {
            return NicUtils.SetPulseNameServersBackupInRegistry(logger, nicId, nameservers, separator, af);
        }

        public void GetPulseNameServerBackupFromRegistry(ILogging logger, string nicId, AddressFamily af, out string[] nameservers, out char separator)
        {
            NicUtils.GetPulseNameServerBackupFromRegistry(logger, nicId, af, out nameservers, out separator);
        }

        /// <summary>
        /// Enumerates the adapters fresh so NicUtils can look up the one with nicId and report its
        /// description and name through the out parameters.
        /// </summary>
        public List<string> GetGatewayAddresses(ILogging logger, string nicId, AddressFamily addressFamily, out string nicDescription, out string nicName)
        {
            var nics = GetAllNetworkInterfaces();
            return NicUtils.GetGatewayAddresses(logger, nicId, nics, addressFamily, out nicDescription, out nicName);
        }
    }
}
