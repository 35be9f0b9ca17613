using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Collections.Generic;

namespace Core
{
    /// <summary>
    /// Manages detection of active network stacks and network resolver characteristics, caches results to a configurable duration
    /// </summary>
    /// <remarks>All methods are thread-safe.</remarks>
    public class NetworkProbe : INetworkProbe
    {
        #region Private Members

        /// <summary>
        /// object used with lock() to implement thread safety
        /// </summary>
        private readonly Object _lock = new Object();

        /// <summary>
        /// instance of logging utility
        /// </summary>
        private readonly ILogging _logger;

        /// <summary>
        /// the name of the domain to be queried for A records used to determine if IPv4 resolvers are active
        /// </summary>
        public const string ApiHostnameV4 = "api-ipv4.pririren.com";
        /// <summary>
        /// the name of the domain to be queried for AAAA records used to determine if IPv6 resolvers are active
        /// </summary>
        public const string ApiHostnameV6 = "api-ipv6.pririren.com";
        
        /// <summary>
        /// the URL of the web page used to determine if IPv4 networking is active
        /// </summary>
        public const string ApiStatusUrlV4 = "https://api-ipv4.pririren.com/v3/status";
        /// <summary>
        /// the URL of the web page used to determine if IPv6 networking is active
        /// </summary>
        public const string ApiStatusUrlV6 = "https://api-ipv6.pririren.com/v3/status";

        /// <summary>
        /// instance of an <see cref="INicManager"/> object used to retrieve active NIC details
        /// </summary>
        private readonly INicManager _nicManager;
        
        /// <summary>
        /// the current known expiry time for the network probe cache
        /// </summary>
        private DateTime _isKnownExpiry;
        
        /// <summary>
        /// count of consecutive failed probes
        /// </summary>
        private int _failureCount;
        
        /// <summary>
        /// indicator as to whether <see cref="_hasIPv4"/> and <see cref="_hasIPv6"/> indicate positively if network stacks are active
        /// </summary>
        private bool _checkedSystemResolvers;
        /// <summary>
        /// cached value containing the discovered local LAN address for the IPv4 network stack, if any
        /// </summary>
        private IPAddress _lan4;
        /// <summary>
        /// cached value containing the discovered local LAN address for the IPv6 network stack, if any
        /// </summary>
        private IPAddress _lan6;
        /// <summary>
        /// cached value inidcating if an IPv6 network stack is active
        /// </summary>
        private bool _hasIPv6;
        /// <summary>
        /// cached value inidcating if an IPv4 network stack is active
        /// </summary>
        private bool _hasIPv4;
        /// <summary>
        /// cached value indicating of the IPv4 network stack is returning responses to DNS queries
        /// </summary>
        private bool _hasIPv4Resolvers;
        /// <summary>
        /// cached value indicating of the IPv6 network stack is returning responses to DNS queries
        /// </summary>
        private bool _hasIPv6Resolvers;

        /// <summary>
        /// flag indicates if using cached system resolver data has already been logged (reduces log spam)
        /// </summary>
        private bool _loggedFirstResolverCacheMessage;
        /// <summary>
        /// flag indicates if using cached DNS64 detection data has already been logged (reduces log spam)
        /// </summary>
        private bool _loggedFirstDns64CacheMessage;

        /// <summary>
        /// flag indicating is DNS64 support has been checked
        /// </summary>
        private bool _checkedDns64;
        /// <summary>
        /// cached value containing the result of if DNS64 was detected
        /// </summary>
        private bool _dns64Detected;

        /// <summary>
        /// constant containing the floor value for cache time (used during a failure backoff, then set to the current value when network probing resumse)
        /// </summary>
        private const uint MinCacheInterval = 10000;
        /// <summary>
        /// indicates how long the network prober will cache discovered network state on success
        /// </summary>
        private readonly uint _probeSuccessCacheIntervalMillis;
        /// <summary>
        /// indicates how long the network prober will cache discovered network state on failure
        /// </summary>
        private readonly uint _probeFailureCacheIntervalMillis;
        /// <summary>
        /// current cache interval, increased on successful bindings, set back to a small value when a discovered network state has changed
        /// </summary>
        private uint _currentCacheIntervalMillis;

        /// <summary>
        /// A record verification result returned by <see cref="VerifyResolver"/> when <see cref="forceResult"/> is set
        /// </summary>
        private ResolverVerificationResult aResult;
        /// <summary>
        /// AAAA record verification result returned by <see cref="VerifyResolver"/> when <see cref="forceResult"/> is set
        /// </summary>
        private ResolverVerificationResult aaaaResult;
        /// <summary>
        /// indicates if <see cref="VerifyResolver"/> returns the forced results instead of the probed ones
        /// </summary>
        private bool forceResult;

        #endregion

        #region Constructor

        /// <summary>
        /// Initialize the NetworkProbe instance
        /// </summary>
        /// <param name="logger">instance of <see cref="ILogging"/> to enable output of log messages</param>
        /// <param name="nicManager">instance of <see cref="INicManager"/> to enable discovery of NIC and gateway information</param>
        /// <param name="supportDns64">is DNS64 support to be probed</param>
        /// <param name="probeSucceededMaxCacheTimeMillis">the maximum amount of time to cache a successful probe</param>
        /// <param name="probeFailedMaxCacheTimeMillis">the maximum amount of time to cache an unsuccessful probe</param>
        public NetworkProbe(ILogging logger, INicManager nicManager, bool supportDns64, uint probeSucceededMaxCacheTimeMillis, uint probeFailedMaxCacheTimeMillis)
        {
            _logger = new LogWrapper(logger, "NetworkProbe: ");
            _nicManager = nicManager;

            _probeSuccessCacheIntervalMillis = probeSucceededMaxCacheTimeMillis;
            _probeFailureCacheIntervalMillis = probeFailedMaxCacheTimeMillis;

            // initialize empty cache state
            _isKnownExpiry = DateTime.Now;
            _lan4 = null;
            _lan6 = null;
            _hasIPv4 = false;
            _hasIPv6 = false;
            _dns64Detected = false;
            _hasIPv4Resolvers = false;
            _hasIPv6Resolvers = false;
            _checkedSystemResolvers = false;
            _checkedDns64 = false;

            // reset this flag to avoid log spam
            _loggedFirstResolverCacheMessage = false;
            _loggedFirstDns64CacheMessage = false;

            // reset the polling interval back to the minimum
            _currentCacheIntervalMillis = MinCacheInterval;
        }

        #endregion

        #region Help Functions

        /// <summary>
        /// convert an <c>AddressFamily</c> value to a descriptive string value
        /// </summary>
        /// <param name="af">the AddressFamily to be converted</param>
        /// <returns>a string naming either the IPv4 or IPv6 network protocol, or an empty string</returns>
        private static string AddressFamilyToIpString(AddressFamily af)
        {
            // Families other than IPv4 and IPv6 map to an empty string, which is used only in log
            // text.
            if(AddressFamily.InterNetwork == af)
            {
                return "IPv4";
            }
            else if(AddressFamily.InterNetworkV6 == af)
            {
                return "IPv6";
            }

            return string.Empty;
        }

        /// <summary>
        /// retrieve the gateway address for the network interface that routes to the supplied destination address
        /// </summary>
        /// <param name="destinationAddress">the address for which a route is to be found</param>
        /// <returns>the IP address of the gateway, or null if no gateway was found</returns>
        private IPAddress GetGatewayAddress(IPAddress destinationAddress)
        {
            uint index;

            // look up the network interface number that will route/has routed to the destination IP
            if(!NicUtils.GetBestInterface(destinationAddress, out index))
            {
                return null;
            }

            AddressFamily family = destinationAddress.AddressFamily;

            // walk the available nics, looking for one that has an interface number matching the one we got from GetBestInterface.
            INetworkInterface[] nicList;
            foreach(INetworkInterface nic in _nicManager.GetAllNics(out nicList))
            {
                IIPInterfaceProperties props = nic.GetIPProperties();
                if(null == props)
                {
                    continue;
                }

                // loop through configured gateways and find one matching the outgoing network stack
                IGatewayIPAddressInformation gatewayInfo = null;
                ICollection<IGatewayIPAddressInformation> gateways = props.GatewayAddresses;
                if(null == gateways)
                {
                    continue;
                }
                foreach(IGatewayIPAddressInformation info in gateways)
                {
                    // Only the first gateway of the destination's address family on each NIC is
                    // considered.
                    if(family == info.Address.AddressFamily)
                    {
                        gatewayInfo = info;
                        break;
                    }
                }

                // NICs without a gateway in this family are skipped, so an interface that is
                // on-link only never matches.
                if(null == gatewayInfo)
                {
                    continue;
                }

                if((AddressFamily.InterNetwork == family)
                    && nic.Supports(NetworkInterfaceComponent.IPv4))
                {
                    IIPv4InterfaceProperties ipProp = null;
                    if(nic.Supports(NetworkInterfaceComponent.IPv4))
                    {
                        ipProp = props.GetIPv4Properties();
                    }
                    if(null == ipProp)
                    {
                        continue;
                    }

                    // The NIC is matched by its per-family interface index, not by its list
                    // position.
                    if(ipProp.Index == index)
                    {
                        return gatewayInfo.Address;
                    }
                }
                else if((AddressFamily.InterNetworkV6 == family) && nic.Supports(NetworkInterfaceComponent.IPv6))
                {
                    IIPv6InterfaceProperties ipProp6 = null;
                    if(nic.Supports(NetworkInterfaceComponent.IPv6))
                    {
                        ipProp6 = props.GetIPv6Properties();
                    }
                    if((null != ipProp6) && (ipProp6.Index == index))
                    {
                        return gatewayInfo.Address;
                    }
                }
            } // foreach(INetworkInterface nic in _nicManager.GetAllNics(out nicList))

            return null; // could not find outgoing interface for route destination
        }

        /// <summary>
        /// Used to retrieve the local IP address of the network adapter with the best route to the destination IP
        /// </summary>
        /// <param name="dest">The destination this code wants to route to</param>
        /// <returns>The source IP address routing would use for the destination (that is, the local IP address of the LAN)</returns>
        private IPAddress GetLanAddressForDestination(IPAddress dest)
        {
            uint index;

            // No route to the destination means there is no LAN address, so null is returned.
            if(!NicUtils.GetBestInterface(dest, out index))
            {
                return null;
            }

            AddressFamily family = dest.AddressFamily;
            IPAddress gatewayV6 = null;
            INetworkInterface[] nicList;

            IPAddress lanAddress = null;

            INetworkInterface nic;
            IIPInterfaceProperties props;
            foreach(INetworkInterface n in _nicManager.GetAllNics(out nicList))
            {
                nic = n;
                props = nic.GetIPProperties();
                if(null != props)
                {
                    IGatewayIPAddressInformation gatewayInfo = null;
                    ICollection<IGatewayIPAddressInformation> gateways = props.GatewayAddresses;
                    if(null == gateways)
                    {
                        continue;
                    }
                    foreach(IGatewayIPAddressInformation tmp in gateways)
                    {
                        if(family == tmp.Address.AddressFamily)
                        {
                            gatewayInfo = tmp;
                            break;
                        }
                    }

                    if((AddressFamily.InterNetwork == family)
                       && nic.Supports(NetworkInterfaceComponent.IPv4))
                    {
                        IIPv4InterfaceProperties ipProp = null;
                        if(nic.Supports(NetworkInterfaceComponent.IPv4))
                        {
                            ipProp = props.GetIPv4Properties();;
                        }
                        if(null == ipProp)
                        {
                            continue;
                        }

                        if(ipProp.Index == index)
                        {
                            IPAddress candidateAddr = null;

                            // loop through local addresses and find one that has the same network protocol
                            foreach(UnicastIPAddressInformation addrInfo in props.UnicastAddresses)
                            {
                                // The first address of the matching family is taken. It is
                                // replaced only if it is link-local and a later address is not, so
                                // a routable address is preferred.
                                if(dest.AddressFamily == addrInfo.Address.AddressFamily)
                                {
                                    if(null == candidateAddr)
                                    {
                                        candidateAddr = addrInfo.Address;
                                    }
                                    IPAddress newCandidate = candidateAddr;
                                    if(NicUtils.IsLinkLocal(candidateAddr) && !NicUtils.IsLinkLocal(addrInfo.Address))
                                    {
                                        newCandidate = addrInfo.Address;
                                    }

                                    candidateAddr = newCandidate;
                                }
                            }

                            lanAddress = candidateAddr;
                            // The search stops at the first NIC whose index matches. A matching
                            // NIC with no address of this family yields null.
                            break; // we're out of this loop since we already found the interface we were looking for
                        }
                    }
                    else if((AddressFamily.InterNetworkV6 == family)
                            && nic.Supports(NetworkInterfaceComponent.IPv6))
                    {
                        IIPv6InterfaceProperties ipProp6 = null;
                        if(nic.Supports(NetworkInterfaceComponent.IPv6))
                        {
                            ipProp6 = props.GetIPv6Properties();;
                        }

                        if((null != ipProp6) && (ipProp6.Index == index))
                        {
                            IPAddress candidateAddr = null;
                            if(null != gatewayInfo)
                            {
                                gatewayV6 = gatewayInfo.Address;
                            }
                            // loop through local addresses and find one that has the same network protocol
                            foreach(UnicastIPAddressInformation addrInfo6 in props.UnicastAddresses)
                            {
                                if(dest.AddressFamily == addrInfo6.Address.AddressFamily)
                                {
                                    if(null == candidateAddr)
                                    {
                                        candidateAddr = addrInfo6.Address;
                                    }

                                    IPAddress newCandidate = candidateAddr;
                                    if(NicUtils.IsLinkLocal(candidateAddr) && !NicUtils.IsLinkLocal(addrInfo6.Address))
                                    {
                                        newCandidate = addrInfo6.Address;
                                    }
                                    // On IPv6, a Teredo gateway makes a Teredo source address
                                    // preferred, and a non-Teredo gateway makes a non-Teredo
                                    // address preferred. This keeps the source address on the same
                                    // path as the gateway.
                                    if(null != gatewayV6)
                                    {
                                        if(NicUtils.IsToredoAddress(gatewayV6) && !NicUtils.IsToredoAddress(newCandidate) && NicUtils.IsToredoAddress(addrInfo6.Address))
                                        {
                                            newCandidate = addrInfo6.Address;
                                        }

                                        if(!NicUtils.IsToredoAddress(gatewayV6) && NicUtils.IsToredoAddress(newCandidate) && !NicUtils.IsToredoAddress(addrInfo6.Address))
                                        {
                                            newCandidate = addrInfo6.Address;
                                        }
                                    }

                                    candidateAddr = newCandidate;
                                }
                            }

                            lanAddress = candidateAddr;
                            break; // we're out of this loop since we already found the interface we were looking for
                        }
                    }
                } // if(props)
            } // foreach(INetworkInterface nic in nicList)

            return lanAddress;
        }

        /// <summary>
        /// get an <see cref="INetworkInterface"/> for the supplied interface index
        /// </summary>
        /// <param name="family">the IP <c>AddressFamily</c> for the configured routing table entry</param>
        /// <param name="interfaceIndex">the index of the NIC for a routing table entry</param>
        /// <returns>an <see cref="INetworkInterface"/> if a matching Nic can be found, or null</returns>
        private INetworkInterface GetInterfaceForIndex(AddressFamily family, uint interfaceIndex)
        {
            INetworkInterface[] nics;
            foreach(INetworkInterface nic in _nicManager.GetAllNics(out nics))
            {
                NetworkInterfaceComponent component;
                if(AddressFamily.InterNetwork == family)
                {
                    component = NetworkInterfaceComponent.IPv4;
                }
                else if(AddressFamily.InterNetworkV6 == family)
                {
                    component = NetworkInterfaceComponent.IPv6;
                }
                else
                {
                    // A family other than IPv4 or IPv6 returns null straight away.
                    return null;
                }

                // Only NICs that are up and support the family can match.
                if((OperationalStatus.Up == nic.OperationalStatus)
                    && nic.Supports(component))
                {
                    if(AddressFamily.InterNetwork == family)
                    {
                        IIPInterfaceProperties props = null;
                        if(nic.Supports(NetworkInterfaceComponent.IPv4))
                        {
                            props = nic.GetIPProperties();
                        }
                        if(null != props)
                        {
                            IIPv4InterfaceProperties ipv4 = props.GetIPv4Properties();
                            if((null != ipv4) && (interfaceIndex == ipv4.Index))
                            {
                                return nic;
                            }
                        }
                    }
                    else if(AddressFamily.InterNetworkV6 == family)
                    {
                        IIPInterfaceProperties props = null;
                        if(nic.Supports(NetworkInterfaceComponent.IPv6))
                        {
                            props = nic.GetIPProperties();
                        }

                        if(null != props)
                        {
                            IIPv6InterfaceProperties ipv6 = props.GetIPv6Properties();
                            if((null != ipv6) && (interfaceIndex == ipv6.Index))
                            {
                                return nic;
                            }
                        }
                    }
                } // if(UP && supports family)
            }

            return null;
        }

        /// <summary>
        /// Execute a parallel set of DNS queries to a list of resolvers
        /// </summary>
        /// <param name="destinations">list of IP addresses to query</param>
        /// <param name="name">the DNS name to be queried (each query will be identical, and are just executed in parallel to save time)</param>
        /// <param name="qtype">the DNS QTYPE value to be queried (each query will be identical, and are just executed in parallel to save time)</param>
        /// <returns>An array of <c>byte[]</c>, where each byte array is a DNS response, or is <c>null</c> if no response
        /// was received from that server. The returned array will have an entry for each entry in the <paramref name="destinations" /> list.
        /// </returns>
        /// <remarks>The return list will always match the order of the <paramref name="destinations" /> list, regardless of the order in which responses are received.
        /// Queries are always sent to port 53.</remarks>
        private byte[][] SendParallelQueries(List<IPAddress> destinations, ushort destPort, string name, byte qtype)
        {
            // allocate pending packets and return packets
            SimpleEDNSPacket[] packets = new SimpleEDNSPacket[destinations.Count];
            UdpClient[] clients = new UdpClient[destinations.Count];
            IAsyncResult[] asyncResults = new IAsyncResult[destinations.Count];

            // Every slot starts null, so a server that never answers shows up as a null entry.
            byte[][] returnPackets = new byte[destinations.Count][];
            for(int i = 0; i < destinations.Count; i++)
            {
                packets[i] = null;
                clients[i] = null;
                asyncResults[i] = null;
                returnPackets[i] = null;
            }

            // gather/fire off the parallel UDP DNS requests
            for(int ctr = 0; ctr < destinations.Count; ctr++)
            {
                // create socket for the destination ctr and send the requeset
                UdpClient udp = new UdpClient(destinations[ctr].AddressFamily);
                udp.Client.SendTimeout = 2000; // should be able to change to 500 ms -- normally all responses are < 500ms for valid network stacks
                udp.Client.ReceiveTimeout = 2000;

                SimpleEDNSPacket packet = new SimpleEDNSPacket();

                try
                {
                    IPEndPoint destIP = new IPEndPoint(destinations[ctr], 53);

                    packet.CreateDNSPacket(name, qtype, true);
                    packets[ctr] = packet;
                    udp.Send(packet.GetPacket(), packet.GetPacket().Length, destIP);
                    clients[ctr] = udp;

                    asyncResults[ctr] = udp.BeginReceive(null, null);
                }
                catch(Exception e)
                {
                    if(null != udp)
                    {
                        udp.Close();
                    }
                    clients[ctr] = null;
                }
            }

            //wait for the responses
            DateTime timeoutError = System.DateTime.Now.AddSeconds(4);

            // The whole batch waits at most about 4 s. Each socket also has a 2 s send timeout and
            // receive timeout, but completion is detected only by polling here.
            while(timeoutError.Subtract(DateTime.Now).TotalMilliseconds > 0)
            {
                // The results are polled every 20 ms rather than blocking on any one socket, so a
                // slow server does not delay collecting the others.
                Thread.Sleep(20);
                bool allResultsAvailable = true;
                for(int ctr = 0; ctr < destinations.Count; ctr++)
                {
                    // Entries whose send failed, or that were already collected, have a null async
                    // result. They count as done, so their return slot stays null.
                    if(null != asyncResults[ctr])
                    {
                        if(!asyncResults[ctr].IsCompleted)
                        {
                            allResultsAvailable = false;
                        }
                        else
                        {
                            // collect the data
                            IPEndPoint remoteIP = new IPEndPoint(IPAddress.Any, 0);
                            // The response is stored at the same index as its destination, which
                            // keeps the returned array aligned with the input list. An error in
                            // place of a reply (e.g. port unreachable) leaves the entry null.
                            try
                            {
                                packets[ctr].SetReceivePacket(clients[ctr].EndReceive(asyncResults[ctr], ref remoteIP));
                            }
                            catch(SocketException)
                            {
                                packets[ctr] = null;
                            }
                            clients[ctr].Close();
                            clients[ctr] = null;
                            asyncResults[ctr] = null;
                            returnPackets[ctr] = null == packets[ctr] ? null : packets[ctr].GetResponsePacket();
                            packets[ctr] = null;
                        }
                    }
                }

                if(allResultsAvailable)
                {
                    break; // break out of the while loop
                }
            }

            // Sockets still open after the timeout are closed here, and their return entries stay
            // null.
            for(int ctr = 0; ctr < destinations.Count; ctr++)
            {
                if(null != clients[ctr])
                {
                    clients[ctr].Close();
                }
            }

            return returnPackets;
        }

        /// <summary>
        /// Execute a parallel set of DNS queries to a list of resolvers, where each query can be unique
        /// </summary>
        /// <param name="destinations">list of IP addresses to query</param>
        /// <param name="name">the DNS names to be queried (each index is for the same indexed entry in the <paramref name="destinations"/> list)</param>
        /// <param name="type">the DNS QTYPE values to be queried (each index is for the same indexed entry in the <paramref name="destinations"/> list)</param>
        /// <returns>An array of <c>byte[]</c>, where each byte array is a DNS response, or is <c>null</c> if no response
        /// was received from that server. The returned array will have an entry for each entry in the <paramref name="destinations" /> list.
        /// </returns>
        /// <remarks>The return list will always match the order of the <paramref name="destinations" /> list, regardless of the order in which responses are received</remarks>
        private byte[][] SendParallelQueries(List<IPAddress> destinations, List<ushort> destPorts,
                                             List<string> name, List<byte> type)
        {
            // allocate pending packets and return packets
            SimpleEDNSPacket[] packets = new SimpleEDNSPacket[destinations.Count];
            UdpClient[] clients = new UdpClient[destinations.Count];
            IAsyncResult[] asyncResults = new IAsyncResult[destinations.Count];

            byte[][] returnPackets = new byte[destinations.Count][];
            for(int i = 0; i < destinations.Count; i++)
            {
                packets[i] = null;
                clients[i] = null;
                asyncResults[i] = null;
                returnPackets[i] = null;
            }

            // gather/fire off the parallel UDP DNS requests
            for(int ctr = 0; ctr < destinations.Count; ctr++)
            {
                // create socket for the destination ctr and send the requeset
                UdpClient udp = new UdpClient(destinations[ctr].AddressFamily);
                udp.Client.SendTimeout = 2000; // should be able to change to 500 ms -- normally all responses are < 500ms for valid network stacks
                udp.Client.ReceiveTimeout = 2000;

                SimpleEDNSPacket packet = new SimpleEDNSPacket();

                try
                {
                    // Unlike the single-query overload, each destination uses its own port, name
                    // and query type, taken from the same index in each list.
                    IPEndPoint destIP = new IPEndPoint(destinations[ctr], destPorts[ctr]);

                    packet.CreateDNSPacket(name[ctr], type[ctr], true);
                    packets[ctr] = packet;
                    udp.Send(packet.GetPacket(), packet.GetPacket().Length, destIP);
                    clients[ctr] = udp;

                    asyncResults[ctr] = udp.BeginReceive(null, null);
                }
                catch(Exception e)
                {
                    if(null != udp)
                    {
                        udp.Close();
                    }
                    clients[ctr] = null;
                }
            }

            //wait for the responses
            DateTime timeoutError = System.DateTime.Now.AddSeconds(4);

            // The same 4 s polling wait and per-index collection rules apply as in the
            // single-query overload.
            while(timeoutError.Subtract(DateTime.Now).TotalMilliseconds > 0)
            {
                Thread.Sleep(20);
                bool allResultsAvailable = true;
                
                for(int ctr = 0; ctr < destinations.Count; ctr++)
                {
                    if(null != asyncResults[ctr])
                    {
                        if(!asyncResults[ctr].IsCompleted)
                        {
                            allResultsAvailable = false;
                        }
                        else
                        {
                            // collect the data
                            IPEndPoint remoteIP = new IPEndPoint(IPAddress.Any, 0);
                            try
                            {
                                packets[ctr].SetReceivePacket(clients[ctr].EndReceive(asyncResults[ctr], ref remoteIP));
                            }
                            catch(SocketException)
                            {
                                packets[ctr] = null;
                            }
                            clients[ctr].Close();
                            clients[ctr] = null;
                            asyncResults[ctr] = null;
                            returnPackets[ctr] = null == packets[ctr] ? null : packets[ctr].GetResponsePacket();
                            packets[ctr] = null;
                        }
                    }
                }

                if(allResultsAvailable)
                {
                    break; // break out of the while loop
                }
            }

            for(int ctr = 0; ctr < destinations.Count; ctr++)
            {
                if(null != clients[ctr])
                {
                    clients[ctr].Close();
                }
            }

            return returnPackets;
        }

        #endregion

        #region Public API Functions

        /// <summary>
        /// verify that a resolver IP is functioning for IPv4 and IPv6
        /// </summary>
        /// <param name="resolverAddress">the ip address of the resolver to test</param>
        /// <param name="port">the port of the resolver to test</param>
        /// <param name="o_aResult">the result of the IPv4 check (A record check of domain <see cref="ApiHostnameV4"/>)</param>
        /// <param name="o_aaaaResult">the result of the IPv6 check (AAAA record check of domain <see cref="ApiHostnameV4"/>)</param>
        /// <remarks>this method is used to determine if a specific resolver IP is working
        /// (which requires sending DNS requests to the destination, waiting for a response,
        /// and then examining the returned data to corroborate)</remarks>
        public bool VerifyResolver(string resolverAddress, ushort port, out ResolverVerificationResult o_aResult, out ResolverVerificationResult o_aaaaResult)
        {
            o_aResult = ResolverVerificationResult.NoResponse;
            o_aaaaResult = ResolverVerificationResult.NoResponse;

            IPAddress ipAddress;
            // An unparsable address returns false with both results left as NoResponse.
            if(!IPAddress.TryParse(resolverAddress, out ipAddress))
            {
                return false;
            }

            // we only want to query A and AAAA, and query the respective supporting IP stack
            List<IPAddress> testAddresses = new List<IPAddress>();
            // The same resolver is listed twice so that index 0 carries the A query and index 1
            // the AAAA query. The responses come back in that same order.
            testAddresses.Add(ipAddress);
            testAddresses.Add(ipAddress);

            List<ushort> dstPorts = new List<ushort>();
            dstPorts.Add(port);
            dstPorts.Add(port);

            List<string> names = new List<string>();
            names.Add(ApiHostnameV4);
            names.Add(ApiHostnameV4);

            List<byte> types = new List<byte>();
            types.Add((byte)1); // A
            types.Add((byte)28); // AAAA

            byte[][] responses = SendParallelQueries(testAddresses, dstPorts, names, types);
            if(null == responses)
            {
                return false;
            }

            // Two entries are expected, one per query, so any other length is treated as a failed
            // check.
            if(responses.Length != 2)
            {
                return false;
            }

            // READ FULL RESPONSE FIRST
            if((null == responses[0]) || (0 == responses[0].Length))
            {
                o_aResult = ResolverVerificationResult.NoResponse;
            }
            else
            {
                // A response that cannot be read as a DNS response stays UnexpecteddResponse.
                o_aResult = ResolverVerificationResult.UnexpecteddResponse;
                DNSPacket.PacketExplode explode = new DNSPacket.PacketExplode(responses[0]);
                if(explode.IsResponse())
                {
                    o_aResult = ResolverVerificationResult.Ok;
                    // queries to the IPv4 API should always return 1 A record
                    if(explode.GetAnswerCount() != 1)
                    {
                        o_aResult = ResolverVerificationResult.SuspiciousResponse;
                    }
                }
            }

            // READ AAAA FULL RESULT NEXT
            if((null == responses[1]) || (0 == responses[1].Length))
            {
                o_aaaaResult = ResolverVerificationResult.NoResponse;
            }
            else
            {
                o_aaaaResult = ResolverVerificationResult.UnexpecteddResponse;
                DNSPacket.PacketExplode explode = new DNSPacket.PacketExplode(responses[1]);
                if(explode.IsResponse())
                {
                    o_aaaaResult = ResolverVerificationResult.Ok;
                    // an AAAA answer for the IPv4-only API name indicates DNS64
                    if((0 < explode.GetAnswerCount()))
                    {
                        o_aaaaResult = ResolverVerificationResult.Dns64Response;
                    }
                }
            }

            // When forceResult is set, the preset results replace the probed ones. The queries are
            // still sent, and true is still returned.
            if(forceResult)
            {
                o_aResult = aResult;
                o_aaaaResult = aaaaResult;
            }

            return true;
        }

        /// <summary>
        /// Invalidate all cached network probe data
        /// </summary>
        /// <remarks>This will cause <see cref="NetworkProbe.CheckSystemResolvers(SystemResolverProbeQType, out bool, out bool, out bool, out bool, out IPAddress, out IPAddress)"/>
        /// and <see cref="NetworkProbe.CheckForDns64(out bool)"/> to actively probe the network state on their very next invocation.
        /// This does not cause the 'current known cache expiry interval' to reset.</remarks>
        public void InvalidateCache()
        {
            lock(_lock)
            {
                // Only the expiry and the checked flags are cleared. The cached values and the
                // current interval stay, so the next probe resumes at the same backoff step.
                _isKnownExpiry = System.DateTime.Now;
                _checkedSystemResolvers = false;
                _checkedDns64 = false;
            }
        }

        /// <summary>
        /// Check the status of detected active network stacks and responding DNS resolvers through supplied return parameters
        /// </summary>
        /// <param name="preferredProbeType">the preferred probe QTYPE to use (defaults to SystemResolverProbeQType.TXT)</param>
        /// <param name="o_hasIPv4Stack">indicates if an active IPv4 network stack was discovered</param>
        /// <param name="o_hasIPv6Stack">indicates if an active IPv6 network stack was discovered</param>
        /// <param name="o_hasWorkingIPv4Resolvers">indicates if at least one configured IPv4 DNS resolver responded to a DNS query</param>
        /// <param name="o_hasWorkingIPv6Resolvers">indicates if at least one configured IPv6 DNS resolver responded to a DNS query</param>
        /// <param name="o_lan4">the discovered LAN address of the IPv4 network stack, or null if unavailable</param>
        /// <param name="o_lan6">the discovered LAN address of the IPv6 network stack, or null if unavailable</param>
        /// <remarks>This function actively probes the network, or returns a cached result if a previous, unexpired result is available.</remarks>
        public void CheckSystemResolvers(SystemResolverProbeQType preferredProbeType, out bool o_hasIPv4Stack, out bool o_hasIPv6Stack,
                                         out bool o_hasWorkingIPv4Resolvers, out bool o_hasWorkingIPv6Resolvers, out IPAddress o_lan4, out IPAddress o_lan6)
        {
            lock(_lock)
            {
                // 0) initialize result return values (using previously probed values)
                o_hasIPv4Stack = _hasIPv4;
                o_hasIPv6Stack = _hasIPv6;
                o_hasWorkingIPv4Resolvers = _hasIPv4Resolvers;
                o_hasWorkingIPv6Resolvers = _hasIPv6Resolvers;
                o_lan4 = _lan4;
                o_lan6 = _lan6;

                // quick check for network stack state change
                if(_isKnownExpiry.Subtract(System.DateTime.Now).TotalMilliseconds <= 0)
                {
                    _checkedSystemResolvers = false;
                    _checkedDns64 = false;
                }
                else
                {
                    INetworkInterface[] nics;
                    INetworkInterface[] allNics = _nicManager.GetAllNics(out nics);
                    INetworkInterface[] activeIPv4Nics = NicUtils.FilterForActiveNics(allNics, AddressFamily.InterNetwork);
                    INetworkInterface[] activeIPv6Nics = NicUtils.FilterForActiveNics(allNics, AddressFamily.InterNetworkV6);

                    bool hasUsableIPv4Stack = false;
                    foreach(INetworkInterface nic in activeIPv4Nics)
                    {
                        _logger.LogTrace("checking network interface {0} for active IPv4 network stack (nic name '{1}')", nic.Id, nic.Name);

                        foreach(System.Net.NetworkInformation.UnicastIPAddressInformation addr in nic.GetIPProperties().UnicastAddresses)
                        {
                            if(addr.Address.AddressFamily == AddressFamily.InterNetwork)
                            {
                                // if this is a link-local address, and we're NOT supporting IPv4 link-local, ignore it
                                if(NicUtils.IsLinkLocal(addr.Address) && !Flags.GetFlags(_logger).IncludeLinkLocal4)
                                {
                                    _logger.LogTrace("nic '{0}' (id {1}) has IPv4 address {2}, which is classified as link-local, ignoring the address for active network stack determination",
                                        nic.Name, nic.Id, addr.Address);
                                }
                                else if("127.0.0.1" == addr.Address.ToString())
                                {
                                    _logger.LogTrace("nic '{0}' (id {1}) has IPv4 address {2}, which is classified as localhost, ignoring the address for active network stack determination",
                                        nic.Name, nic.Id, addr.Address);
                                }
                                else
                                {
                                    _logger.LogTrace("IPv4 address {0} discovered on nic '{1}' (id '{2}'), IPv4 network stack looks active", addr.Address, nic.Name, nic.Id);
                                    hasUsableIPv4Stack = true;
                                    break;
                                }
                            }
                        } // end of foreach(IPAddressInformation addr in nic.GetIPProperties().UnicastAddresses)
                    }

                    if(!hasUsableIPv4Stack)
                    {
                        _logger.LogTrace("usable IPv4 network stack not found");
                    }

                    bool hasUsableIPv6Stack = false;
                    foreach(INetworkInterface nic in activeIPv6Nics)
                    {
                        _logger.LogTrace("checking network interface {0} for active IPv6 network stack (nic name '{1}')", nic.Id, nic.Name);

                        foreach(System.Net.NetworkInformation.UnicastIPAddressInformation addr in nic.GetIPProperties().UnicastAddresses)
                        {
                            if(addr.Address.AddressFamily == AddressFamily.InterNetworkV6)
                            {
                                // if this is a link-local address, and we're NOT supporting IPv6 link-local, ignore it
                                if(NicUtils.IsLinkLocal(addr.Address) && !Flags.GetFlags(_logger).IncludeLinkLocal6)
                                {
                                    _logger.LogTrace("nic '{0}' (id {1}) has IPv6 address {2}, which is classified as link-local, ignoring the address for active network stack determination",
                                        nic.Name, nic.Id, addr.Address);
                                }
                                else if("::1" == addr.Address.ToString())
                                {
                                    _logger.LogTrace("nic '{0}' (id {1}) has IPv6 address {2}, which is classified as localhost, ignoring the address for active network stack determination",
                                        nic.Name, nic.Id, addr.Address);
                                }
                                else
                                {
                                    _logger.LogTrace("IPv6 address {0} discovered on nic '{1}' (id '{2}'), IPv6 network stack looks active", addr.Address, nic.Name, nic.Id);
                                    hasUsableIPv6Stack = true;
                                    break;
                                }
                            }
                        } // end of foreach(IPAddressInformation addr in nic.GetIPProperties().UnicastAddresses)
                    }

                    if(!hasUsableIPv6Stack)
                    {
                        _logger.LogTrace("usable IPv6 network stack not found");
                    }

                    // netowrk stack state has changed; expire any cached network state
                    if((hasUsableIPv4Stack != _hasIPv4) || (hasUsableIPv6Stack != _hasIPv6))
                    {
                        _logger.LogTrace("network stack availability changed");
                        _checkedSystemResolvers = false;
                        _checkedDns64 = false;
                    }
                }

                // 1) check cache
                if(_checkedSystemResolvers)
                {
                    if(!_loggedFirstResolverCacheMessage)
                    {
                        _logger.LogTrace("using system resolver check cached data: (has IPv4 stack: {0}, has IPv6 stack: {1}, has working IPv4 resolvers: {2}, has working IPv6 resolvers: {3}, IPv4 LAN address: {4}, IPv6 LAN address: {5})",
                                         o_hasIPv4Stack, o_hasIPv6Stack, o_hasWorkingIPv4Resolvers, o_hasWorkingIPv6Resolvers,
                                         ((null == o_lan4) ? "<none>" : o_lan4.ToString()), ((null == o_lan6) ? "<none>" : o_lan6.ToString()));
                        _loggedFirstResolverCacheMessage = true;
                    }
                    else
                    {
                        _logger.LogTrace("using system resolver check cached data: (has IPv4 stack: {0}, has IPv6 stack: {1}, has working IPv4 resolvers: {2}, has working IPv6 resolvers: {3}, IPv4 LAN address: {4}, IPv6 LAN address: {5})",
                                         o_hasIPv4Stack, o_hasIPv6Stack, o_hasWorkingIPv4Resolvers, o_hasWorkingIPv6Resolvers,
                                         ((null == o_lan4) ? "<none>" : o_lan4.ToString()), ((null == o_lan6) ? "<none>" : o_lan6.ToString()));
                    }
                    return;
                }

                // 2) otherwise, we need to probe
                _logger.LogDebug("refreshing system resolver check cache");
                // Both once-only cache log flags are cleared so the first cache hit after this
                // probe is logged again.
                _loggedFirstResolverCacheMessage = false;
                _loggedFirstDns64CacheMessage = false;

                // TXT is the default probe. A is used first only when the caller asks for it, and
                // the other type becomes the fallback.
                SystemResolverProbeQType prefProbe = SystemResolverProbeQType.TXT;
                SystemResolverProbeQType altProbe = SystemResolverProbeQType.A;

                if(SystemResolverProbeQType.A == preferredProbeType)
                {
                    prefProbe = SystemResolverProbeQType.A;
                    altProbe = SystemResolverProbeQType.TXT;
                }

                bool hasIPv4;
                bool hasIPv6;
                bool hasIPv4Resolvers;
                bool hasIPv6Resolvers;
                IPAddress lan4;
                IPAddress lan6;

                bool result = CheckSystemResolversHelper((byte)prefProbe, out hasIPv4, out hasIPv6, out hasIPv4Resolvers, out hasIPv6Resolvers, out lan4, out lan6);

                // The alternate query type is tried only when at least one stack has an address.
                // With no stack there is nothing the other type could reach.
                if(!result && (hasIPv4 || hasIPv6))
                {
                    // the full result wasn't all good; but we have either IPv4 or IPv6 stacks
                    // try the other option before determining that it's failed

                    if(SystemResolverProbeQType.A == altProbe)
                    {
                        _logger.LogDebug("'TXT' record test of system resolvers failed, retrying with 'A' record test (which may produce false positives if security software redirects A and AAAA records)");
                    }
                    else
                    {
                        _logger.LogDebug("'A' record test of system resolvers failed, retrying with 'TXT' record test");
                    }
                    result = CheckSystemResolversHelper((byte)altProbe, out hasIPv4, out hasIPv6, out hasIPv4Resolvers, out hasIPv6Resolvers, out lan4, out lan6);
                }

                // 3) success logic
                if(result)
                {
                    _checkedSystemResolvers = true;
                    _failureCount = 0;
                    _logger.LogTrace("system resolver check succeeded");
                }
                else // 4) failure logic
                {
                    _checkedSystemResolvers = false;
                    _logger.LogTrace("system resolver check failed");
                    _failureCount++;
                    // _failureCount is shared with CheckForDns64, so failures from either check
                    // count toward this limit. On the seventh consecutive failure the partial
                    // results are cached as if they were final. The count is then held at 6, so
                    // every further failure caches again rather than retrying without limit.
                    if(_failureCount > 6) // if we failed too many times, just cache the failed state
                    {
                        _checkedSystemResolvers = true;
                        _logger.LogDebug("system resolver check failed/incomplete too many times; caching known details");
                        _failureCount = 6;

                        // Setting result to true makes the block below store the partial values.
                        // It also sends the expiry logic down the success branch.
                        result = true; // since _checkedSystemResolvers is now true...
                    }
                }

                // if it's time to cache these results as final, cache them
                if(result)
                {
                    _hasIPv4 = hasIPv4;
                    _hasIPv6 = hasIPv6;
                    _hasIPv4Resolvers = hasIPv4Resolvers;
                    _hasIPv6Resolvers = hasIPv6Resolvers;
                    _lan4 = lan4;
                    _lan6 = lan6;
                }

                // The remaining time is taken before the branches below change _isKnownExpiry.
                // Negative means the cache had already expired when this probe began.
                TimeSpan ts = _isKnownExpiry - DateTime.Now;
                bool resetKnownExpiry = false;

                // 5) control backoffs/expiry times
                //    if we're successful and our cache interval has expired, either double the poll time,
                //    or use the 'success' probe time, if our current time is greater than it
                if(result && (ts.TotalMilliseconds <= 0))
                {
                    // The doubling happens only when the previous expiry has already passed (ts <=
                    // 0). A success while the cache is still valid leaves both the interval and
                    // the expiry unchanged.
                    uint cacheDelay = _currentCacheIntervalMillis;
                    if(cacheDelay < _probeSuccessCacheIntervalMillis)
                    {
                        // The delay applied now is the interval from before doubling, so the cache
                        // grows in steps. From the 10000 ms floor, successive successes cache for
                        // 10 s, 20 s, 40 s and so on. Once the interval reaches or passes the
                        // success maximum, that maximum is used instead.
                        _currentCacheIntervalMillis *= 2;
                    }
                    else
                    {
                        cacheDelay = _probeSuccessCacheIntervalMillis;
                    }

                    _isKnownExpiry = DateTime.Now.AddMilliseconds(cacheDelay);
                    resetKnownExpiry = true;
                }
                // if we failed once, and our current inteval isn't the minimum, set it to the minimum
                else if(!result && (1 == _failureCount) && (MinCacheInterval != _currentCacheIntervalMillis))
                {
                    _currentCacheIntervalMillis = MinCacheInterval;
                    _isKnownExpiry = DateTime.Now.AddMilliseconds(_currentCacheIntervalMillis);
                    resetKnownExpiry = true;
                }
                // if we failed, and our counter has expired by more than the maximum increase the poll time, ignore it (to allow quick restore of a known-bad network)
                else if(!result && (ts.TotalMilliseconds > _probeFailureCacheIntervalMillis))
                {
                    uint cacheDelay = _currentCacheIntervalMillis;

                    if(cacheDelay < _probeFailureCacheIntervalMillis)
                    {
                        // On repeated failures the interval grows by half, using integer division
                        // on a uint. From 10000 ms it goes to 15000, then 22500, then 33750. This
                        // is a slower growth than the doubling used on success.
                        _currentCacheIntervalMillis += _currentCacheIntervalMillis / 2;
                    }
                    else
                    {
                        cacheDelay = _probeFailureCacheIntervalMillis;
                    }

                    _isKnownExpiry = DateTime.Now.AddMilliseconds(cacheDelay);
                    resetKnownExpiry = true;
                }

                // 6) cap the cache time unless quick reprobing is overridden
                if(!Flags.GetFlags(_logger).OverrideQuickReprobe)
                {
                    //if the _knownExpiry is set more than 25s in the future, update it to be no more than 25s in the future
                    if((_isKnownExpiry.Subtract(DateTime.Now).TotalSeconds > 25))
                    {
                        _isKnownExpiry = DateTime.Now.AddMilliseconds(25000);
                    }
                }

                if(resetKnownExpiry)
                {
                    _logger.LogDebug("system resolver check results will be cached for {0:f2} seconds", _isKnownExpiry.Subtract(System.DateTime.Now).TotalSeconds);
                }
                else
                {
                    _logger.LogTrace("system resolver check results will be cached for {0:f2} more seconds", _isKnownExpiry.Subtract(System.DateTime.Now).TotalSeconds);
                }
                
                // force output values to cached values when leaving this function
                o_hasIPv4Stack = _hasIPv4;
                o_hasIPv6Stack = _hasIPv6;
                o_hasWorkingIPv4Resolvers = _hasIPv4Resolvers;
                o_hasWorkingIPv6Resolvers = _hasIPv6Resolvers;
                o_lan4 = _lan4;
                o_lan6 = _lan6;

                _logger.LogDebug("evaluated system resolver check data: (has IPv4 stack: {0}, has IPv6 stack: {1}, has working IPv4 resolvers: {2}, has working IPv6 resolvers: {3}, IPv4 LAN address: {4}, IPv6 LAN address: {5})",
                                 o_hasIPv4Stack, o_hasIPv6Stack, o_hasWorkingIPv4Resolvers, o_hasWorkingIPv6Resolvers,
                                 ((null == o_lan4) ? "<none>" : o_lan4.ToString()), ((null == o_lan6) ? "<none>" : o_lan6.ToString()));
            } // end of lock
        }

        /// <summary>
        /// determine if the configured network is a DNS64 network
        /// </summary>
        /// <param name="o_dns64Detected">indicates if the network is DNS64-capable</param>
        /// <remarks>This function actively probes the network, or returns a cached result if a previous, unexpired result is available.</remarks>
        public void CheckForDns64(out bool o_dns64Detected)
        {
            lock(_lock)
            {
                // initialize the return cache result
                o_dns64Detected = _dns64Detected;

                // cache has expired; expire any cached network state
                TimeSpan ts = _isKnownExpiry.Subtract(System.DateTime.Now);
                if(ts.TotalMilliseconds <= 0)
                {
                    _checkedSystemResolvers = false;
                    _checkedDns64 = false;
                }

                // 1) check cache
                if(_checkedDns64)
                {
                    if(!_loggedFirstDns64CacheMessage)
                    {
                        _logger.LogTrace("using dns64 cached data (dns64 {0}detected)", _dns64Detected ? "" : "not ");
                        _loggedFirstDns64CacheMessage = true;
                    }
                    else
                    {
                        _logger.LogTrace("using dns64 cached data (dns64 {0}detected)", _dns64Detected ? "" : "not ");
                    }

                    o_dns64Detected = _dns64Detected;
                    return;
                }

                // 2) otherwise, we need to probe
                _logger.LogDebug("refreshing dns64 cache (doing dns64 discovery)");
                // Clearing both log flags here mirrors CheckSystemResolvers, so the next cache hit
                // of either check is logged again.
                _loggedFirstResolverCacheMessage = false;
                _loggedFirstDns64CacheMessage = false;

                bool dns64Detected;
                bool result = CheckForDns64Helper(out dns64Detected);

                // 3) success logic
                if(result)
                {
                    // A changed DNS64 result is logged at debug level, while an unchanged one is
                    // only traced.
                    if(_dns64Detected != dns64Detected)
                    {
                        _logger.LogDebug("dns64 check succeeded; dns64 was {0}detected", dns64Detected ? "" : "not ");
                    }
                    else
                    {
                        _logger.LogTrace("dns64 check succeeded; dns64 was {0}detected", dns64Detected ? "" : "not ");
                    }

                    _dns64Detected = dns64Detected;
                    o_dns64Detected = _dns64Detected;
                    _checkedDns64 = true;
                    // A DNS64 success also clears the shared failure count used by the resolver
                    // check.
                    _failureCount = 0;
                }
                else // 4) failure logic
                {
                    _checkedDns64 = false;

                    _logger.LogTrace("dns64 check failed");
                    _failureCount++;
                    // After seven consecutive failures the old _dns64Detected value is kept and
                    // treated as checked, and the count is held at 6.
                    if(_failureCount > 6) // if we failed too many times, just cache the failed state
                    {
                        _checkedDns64 = true;

                        ts = _isKnownExpiry.Subtract(System.DateTime.Now);
                        if(0 < ts.TotalMilliseconds)
                        {
                            _logger.LogDebug("dns64 check failed/incomplete too many times; caching known network details");
                        }

                        _failureCount = 6;

                        result = true; // since _checkedDns64 is now true...
                    }
                }

                ts = _isKnownExpiry.Subtract(DateTime.Now);
                bool resetKnownExpiry = false;

                // 5) control backoffs/expiry times
                //    if we're successful and our cache interval has expired, either double the poll time,
                //    or use the 'success' probe time, if our current time is greater than it
                if(result && (ts.TotalMilliseconds <= 0))
                {
                    uint cacheDelay = _currentCacheIntervalMillis;
                    if(cacheDelay < _probeSuccessCacheIntervalMillis)
                    {
                        _currentCacheIntervalMillis *= 2;
                    }
                    else
                    {
                        cacheDelay = _probeSuccessCacheIntervalMillis;
                    }

                    _isKnownExpiry = DateTime.Now.AddMilliseconds(cacheDelay);
                    resetKnownExpiry = true;
                }
                // if we failed once, and our current inteval isn't the minimum, set it to the minimum
                else if(!result && (1 == _failureCount) && (MinCacheInterval != _currentCacheIntervalMillis))
                {
                    _currentCacheIntervalMillis = MinCacheInterval;
                    _isKnownExpiry = DateTime.Now.AddMilliseconds(_currentCacheIntervalMillis);
                    resetKnownExpiry = true;
                }
                // if we failed, and our counter has expired by more than the maximum increase the poll time, ignore it (to allow quick restore of a known-bad network)
                else if(!result && (ts.TotalMilliseconds > _probeFailureCacheIntervalMillis))
                {
                    uint cacheDelay = _currentCacheIntervalMillis;

                    if(cacheDelay < _probeFailureCacheIntervalMillis)
                    {
                        _currentCacheIntervalMillis += _currentCacheIntervalMillis / 2;
                    }
                    else
                    {
                        cacheDelay = _probeFailureCacheIntervalMillis;
                    }

                    _isKnownExpiry = DateTime.Now.AddMilliseconds(cacheDelay);
                    resetKnownExpiry = true;
                }

                if(resetKnownExpiry)
                {
                    _logger.LogDebug("dns64 check results will be cached for {0:f2} seconds", _isKnownExpiry.Subtract(System.DateTime.Now).TotalSeconds);
                }
                else
                {
                    _logger.LogTrace("dns64 check results will be cached for {0:f2} more seconds", _isKnownExpiry.Subtract(System.DateTime.Now).TotalSeconds);
                }

                // force output values to cached values when leaving this function
                o_dns64Detected = _dns64Detected;
            } // end of lock
        }

        /// <summary>
        /// reset the prober to reset cached data and reset the probe interval
        /// </summary>
        public void Reset()
        {
            lock(_lock)
            {
                // Unlike InvalidateCache, this also clears the cached values and drops the
                // interval back to the 10000 ms floor.
                _isKnownExpiry = System.DateTime.Now;
                _lan4 = null;
                _lan6 = null;
                _hasIPv4 = false;
                _hasIPv6 = false;
                _hasIPv4Resolvers = false;
                _hasIPv6Resolvers = false;

                _dns64Detected = false;
                _checkedDns64 = false;

                _checkedSystemResolvers = false;

                _currentCacheIntervalMillis = MinCacheInterval;

                _loggedFirstResolverCacheMessage = false;
                _loggedFirstDns64CacheMessage = false;

                _logger.LogTrace("clearning network probe cache and resetting cache interval");
            } // end of lock
        }

        /// <summary>
        /// Discovers all "active" resolvers,regardless of the networking stack
        /// </summary>
        /// <param name="o_hasIPv4Address">indicates if an active IPv4 network stack was discovered</param>
        /// <param name="o_hasIPv6Address">indicates if an active IPv6 network stack was discovered</param>
        /// <returns>a HashSet with resolvers, which may be empty</returns>
        /// <remarks>"IPv4 resolvers" are system resolvers that were assigned to an interface that supports IPv4; similarly for "IPv6 resolvers".
        /// "Active" network stacks are those that have a valid address assigned for a given network stack.
        /// </remarks>
        public HashSet<IPAddress> GetAllSystemResolvers(out bool o_hasIPv4Address, out bool o_hasIPv6Address)
        {
            HashSet<IPAddress> res = new HashSet<IPAddress>();

            INetworkInterface[] nicList;
            INetworkInterface[] allNics = _nicManager.GetAllNics(out nicList);

            INetworkInterface[] activeNics = NicUtils.FilterForActiveNics(allNics, AddressFamily.InterNetwork);
            // This starts as true for any active NIC. It is cleared below when none has a usable
            // address.
            o_hasIPv4Address = activeNics.Length > 0;

            bool hadAddress = false;

            foreach(INetworkInterface nic in activeNics)
            {
                IIPInterfaceProperties prop = nic.GetIPProperties();
                bool hasAddress = false;

                foreach(System.Net.NetworkInformation.UnicastIPAddressInformation addr in prop.UnicastAddresses)
                {
                    if(addr.Address.AddressFamily == AddressFamily.InterNetwork)
                    {
                        // if this is a link-local address, and we're NOT supporting IPv4 link-local, ignore it
                        if(!NicUtils.IsLinkLocal(addr.Address) || Flags.GetFlags(_logger).IncludeLinkLocal4)
                        {
                            // ignore loopback
                            if("127.0.0.1" != addr.Address.ToString())
                            {
                                hasAddress = true;
                            }
                        }
                    }
                }

                // The stack counts as present if any one NIC had a usable address.
                hadAddress |= hasAddress;

                // if this nic has a valid IPv4 address, it's active
                if(hasAddress)
                {
                    NicDetails nd = _nicManager.GetNicDefaults(AddressFamily.InterNetwork, nic.Id);
                    if(null != nd)
                    {
                        foreach(string entry in nd.GetBackupResolverDnsList())
                        {
                            IPAddress resAddr;
                            if(IPAddress.TryParse(entry, out resAddr))
                            {
                                // Only IPv4 resolver entries are taken from the IPv4 defaults.
                                if(AddressFamily.InterNetwork == resAddr.AddressFamily)
                                {
                                    // The HashSet removes duplicates when several NICs list the
                                    // same resolver.
                                    res.Add(resAddr);
                                }
                            }
                        }
                    }
                }
            }

            // adjust for bad configurations
            if(!hadAddress)
            {
                o_hasIPv4Address = false;
            }

            activeNics = NicUtils.FilterForActiveNics(allNics, AddressFamily.InterNetworkV6);
            o_hasIPv6Address = activeNics.Length > 0;

            hadAddress = false;
            foreach(INetworkInterface nic in activeNics)
            {
                IIPInterfaceProperties prop = nic.GetIPProperties();
                bool hasAddress = false;

                foreach(System.Net.NetworkInformation.UnicastIPAddressInformation addr in prop.UnicastAddresses)
                {
                    if(addr.Address.AddressFamily == AddressFamily.InterNetworkV6)
                    {
                        // if this is a link-local address, and we're NOT supporting IPv6 link-local, ignore it
                        if(!NicUtils.IsLinkLocal(addr.Address) || Flags.GetFlags(_logger).IncludeLinkLocal6)
                        {
                            // ignore loopback
                            if("::1" != addr.Address.ToString())
                            {
                                hasAddress = true;
                            }
                        }
                    }
                }

                hadAddress |= hasAddress;

                // if this nic has a valid IPv6 address, it's active
                if(hasAddress)
                {
                    NicDetails nd = _nicManager.GetNicDefaults(AddressFamily.InterNetworkV6, nic.Id);
                    if(null != nd)
                    {
                        foreach(string entry in nd.GetBackupResolverDnsList())
                        {
                            IPAddress resAddr;
                            if(IPAddress.TryParse(entry, out resAddr))
                            {
                                // site-local anycast resolvers are removed unless configured otherwise
                                if(!NicUtils.IsSiteLocalAnyCast(resAddr.ToString()) || (Flags.GetFlags(_logger).IncludeAnyCastSiteLocalResolvers != Flags.SiteLocalIncludeMode.Never))
                                {
                                    res.Add(resAddr);
                                }
                            }
                        }
                    }
                }
            }

            // adjust for bad configurations
            if(!hadAddress)
            {
                o_hasIPv6Address = false;
            }

            if(0 == res.Count)
            {
                _logger.LogVerbose("no system resolvers found (across all network stacks) {0}");
            }

            return res;
        }

        #endregion

        #region Help Functions

        /// <summary>
        /// Verify that a resolver chain works for both IPv4 and IPv6
        /// </summary>
        /// <param name="o_hasV4Address">indicates if at least one IPv4 network stack is active</param>
        /// <param name="o_hasV6Address">indicates if at least one IPv6 network stack is active</param>
        /// <param name="o_hasIPv4Resolvers">indicates if the active IPv4 network stack is responding</param>
        /// <param name="o_hasIPv6Resolvers">indicates if the active IPv6 network stack is responding</param>
        /// <param name="o_ipv4Lan">the discovered LAN address of the IPv4 network stack, or null if unavailable</param>
        /// <param name="o_ipv6Lan">the discovered LAN address of the IPv6 network stack, or null if unavailable</param>
        /// <param name="qtype">the DNS QTYPE, which must be either A or TXT</param>
        /// <returns><c>true</c> if at least one resolver responded to DNS queries; <c>false</c> otherswise</returns>
        private bool CheckSystemResolversHelper(byte qtype, out bool o_hasV4Address, out bool o_hasV6Address, out bool o_hasIPv4Resolvers,
                                                out bool o_hasIPv6Resolvers, out IPAddress o_ipv4Lan, out IPAddress o_ipv6Lan)
        {
            o_hasV4Address = false;
            o_hasV6Address = false;
            o_hasIPv4Resolvers = false;
            o_hasIPv6Resolvers = false;
            o_ipv4Lan = null;
            o_ipv6Lan = null;

            // The stack flags from resolver discovery become this method's outputs, whether or not
            // any resolver answers.
            HashSet<IPAddress> sysResolvers = GetAllSystemResolvers(out o_hasV4Address, out o_hasV6Address);
            // With no resolvers, both resolver flags and both LAN addresses stay false and null,
            // and the probe counts as failed.
            if(0 == sysResolvers.Count)
            {
                _logger.LogVerbose("no system resolvers found");
                return false;
            }

            //determine which network stacks the available resolver destination IPs belong to
            bool chkv4 = false;
            bool chkv6 = false;

            List<IPAddress> testDests = new List<IPAddress>(sysResolvers);
            string[] tests = new string[testDests.Count];

            for(int ctr = 0; ctr < tests.Length; ctr++)
            {
                tests[ctr] = testDests[ctr].ToString();

                IPAddress ipAddr;
                // chkv4 and chkv6 record which families were tried. This lets a family whose
                // resolvers were all silent be told apart from one that had no resolvers at all.
                if(IPAddress.TryParse(tests[ctr], out ipAddr))
                {
                    if(AddressFamily.InterNetwork == ipAddr.AddressFamily)
                    {
                        chkv4 = true;
                    }
                    else if(AddressFamily.InterNetworkV6 == ipAddr.AddressFamily)
                    {
                        chkv6 = true;
                    }
                }
            }

            string domain = "debug.pririren.com";
            _logger.LogTrace("sending parallel qtype {0} DNS queries for domain '{1}' to system resolvers [{2}]", qtype, domain, string.Join(", ", tests));
            byte[][] v4Results = null;
            v4Results = SendParallelQueries(testDests, 53, domain, qtype);

            // okay, process verification results now
            int successful = 0;
            for(int ctr = 0; ctr < v4Results.Length; ctr++)
            {
                if(null == v4Results[ctr])
                {
                    _logger.LogDebug("no response from {0}", testDests[ctr]);
                }
                else
                {
                    successful++;
                    
                    // Any single reply from a resolver of a family marks that family's resolvers
                    // as working. The reply content is not inspected here.
                    o_hasIPv4Resolvers = o_hasIPv4Resolvers || (testDests[ctr].AddressFamily == AddressFamily.InterNetwork);
                    o_hasIPv6Resolvers = o_hasIPv6Resolvers || (testDests[ctr].AddressFamily == AddressFamily.InterNetworkV6);
                }
            }

            if(o_hasIPv4Resolvers)
            {
                _logger.LogTrace("Received a response from at least one IPv4 resolver");
                IPAddress ipv4QueryAddr;

                // this will fail if there isn't a valid IPv4 address
                uint index;
                // This fixed address is used only as a routing target to find the IPv4 source
                // address. The LAN address is looked up only when a route exists, and only when an
                // IPv4 resolver answered.
                if(IPAddress.TryParse("208.67.222.222", out ipv4QueryAddr) && NicUtils.GetBestInterface(ipv4QueryAddr, out index))
                {
                    try
                    {
                        o_ipv4Lan = GetLanAddressForDestination(ipv4QueryAddr);
                    }
                    catch(Exception e)
                    {
                        _logger.LogError("Exception while determining {0} LAN address: {1}", AddressFamilyToIpString(ipv4QueryAddr.AddressFamily), e);
                    }
                }
            }
            else if(chkv4)
            {
                _logger.LogDebug("system IPv4 resolvers aren't responding, assuming they are dummy addresses (enable TRACE logging to see resolver addresses tested). IPv4 private LAN address will not be determined since DNS protection for queries sent over IPv4 isn't necessary");
            }

            if(o_hasIPv6Resolvers)
            {
                _logger.LogTrace("Received a response from at least one IPv6 resolver");
                IPAddress ipv6QueryAddr;

                // this will fail if there isn't a valid IPv6 address
                uint index;
                // This fixed address plays the same role for IPv6: it is a routing target used
                // only to find the IPv6 source address.
                if(IPAddress.TryParse("2620:119:53::53", out ipv6QueryAddr) && NicUtils.GetBestInterface(ipv6QueryAddr, out index))
                {
                    try
                    {
                        o_ipv6Lan = GetLanAddressForDestination(ipv6QueryAddr);
                    }
                    catch(Exception e)
                    {
                        _logger.LogError("Exception while determining {0} LAN address: {1}", AddressFamilyToIpString(ipv6QueryAddr.AddressFamily), e);
                    }
                }
            }
            else if(chkv6)
            {
                _logger.LogDebug("system IPv6 resolvers aren't responding, assuming they are dummy addresses (enable TRACE logging to see resolver addresses tested). IPv6 private LAN address will not be determined since DNS protection for queries sent over IPv6 isn't necessary");
            }

            // Success needs at least one reply from any family.
            bool result = ((successful > 0) && (testDests.Count > 0));
            if(!result)
            {
                _logger.LogDebug("either no system resolvers were found, or the discovered resolvers are not responding (across all network stacks)");
            }

            return result;
        }

        /// <summary>
        /// detect if the network is DNS64-enabled
        /// </summary>
        /// <param name="o_dns64Detected">indicates if the current network is DNS64-enabled</param>
        /// <returns><c>true</c> if at least one resolver responded to the DNS64 probe; <c>false</c> otherswise</returns>
        private bool CheckForDns64Helper(out bool o_dns64Detected)
        {
            o_dns64Detected = false;
            bool activeIPv4;
            bool activeIPv6;
            HashSet<IPAddress> sysResolvers = GetAllSystemResolvers(out activeIPv4, out activeIPv6);
            if(0 == sysResolvers.Count)
            {
                _logger.LogVerbose("no system resolvers found");
                return false;
            }

            // send parallel AAAA requests
            List<IPAddress> testDests = new List<IPAddress>(sysResolvers);
            string[] tests = new string[testDests.Count];

            for(int ctr = 0; ctr < tests.Length; ctr++)
            {
                tests[ctr] = testDests[ctr].ToString();
            }

            _logger.LogTrace("sending parallel TXT DNS queries (rtype 28) for domain '{0}' to system resolvers [{1}]", ApiHostnameV4, string.Join(", ", tests));
            byte[][] v6Results = null;
            // An AAAA query for the IPv4-only API name is sent to every resolver. An answer from
            // any resolver marks the network as DNS64.
            v6Results = SendParallelQueries(testDests, 53, ApiHostnameV4, 28);

            // okay, process verification results now
            int successful = 0;
            for(int ctr = 0; ctr < v6Results.Length; ctr++)
            {
                if(null == v6Results[ctr])
                {
                    _logger.LogDebug("no response from {0}", testDests[ctr]);
                }
                else
                {
                    successful++;

                    // Once DNS64 is found, later replies are only counted and no longer parsed.
                    if(!o_dns64Detected)
                    {
                        DNSPacket.PacketExplode explode = new DNSPacket.PacketExplode(v6Results[ctr]);
                        int answerCount = explode.GetAnswerCount();
                        o_dns64Detected = (o_dns64Detected || (0 < answerCount));
                        _logger.LogTrace("{0} is a DNS64-enabled resolver", testDests[ctr]);
                    }
                }
            }

            // A probe that gets replies but no AAAA answers still succeeds, with DNS64 not
            // detected.
            bool result = ((successful > 0) && (testDests.Count > 0));
            if(!result)
            {
                _logger.LogDebug("either no system resolvers were found, or the discovered resolvers are not responding (across all network stacks)");
            }

            return result;
        }

        #endregion
    }
}
