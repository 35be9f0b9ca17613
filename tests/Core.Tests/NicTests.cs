/*
 * Tests the NIC code by setting fakes in place of its surroundings. TestNet stands for the system
 * network layer: it serves the machine's own adapters through NicUtils and records each DNS set
 * call. TestNic reuses eth0's addresses under another name with DNS servers the test chooses.
 * TestWatcher reports a pulse state the test sets, and TestHost counts ChangeDnsRedirection calls.
 * Each test builds NicDefaultsStore, NicWatcher or the reflected NIC manager on these fakes and
 * then checks recorded calls, log lines, telemetry records or return values. Most tests first call
 * RequireNetworkStandIn, which fails unless /etc/resolv.conf names 192.0.2.53.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace Core.Tests
{
    /// <summary>
    /// NIC management: the NIC watcher, the NIC defaults store and the NIC manager, on this
    /// machine's NICs (inside the network stand-in: eth0, 192.0.2.2 and 2001:db8::2).
    /// </summary>
    public class NicTests
    {
        /// <summary>
        /// This machine's NICs as the plug-in sees them, with name servers in the registry and
        /// DNS set results as a test gives them.
        /// </summary>
        private class TestNet : INetworkAbstraction
        {
            /// <summary>
            /// Filled from the machine's adapters when the object is built. Tests replace the array
            /// to add or drop adapters, and GetAllNetworkInterfaces returns whatever the field
            /// holds at the moment of the call.
            /// </summary>
            public INetworkInterface[] Nics = NicUtils.Convert(NetworkInterface.GetAllNetworkInterfaces(), new TestLogger());
            /// <summary>
            /// Read by GetNameServersFromRegistry: Reg4 for InterNetwork, Reg6 for any other
            /// family. Both stay null until a test sets them.
            /// </summary>
            public string[] Reg4, Reg6;
            /// <summary>
            /// The value that SetDns4 and SetDns6 return. A test sets one to false to make that
            /// family's DNS restore fail.
            /// </summary>
            public bool Set4Result = true, Set6Result = true;
            /// <summary>
            /// Gets one entry per SetDns4 or SetDns6 call, written as the family digit, a space and
            /// the nic id (for example "4 nic1"), so a test can check both the order and the count
            /// of calls.
            /// </summary>
            public readonly List<string> SetCalls = new List<string>();

            /// <summary>
            /// The accessors drop every subscription, so this class never raises an address change.
            /// Tests cause changes by swapping Nics or by calling the watcher's callback directly.
            /// </summary>
            public event NetworkAddressChangedEventHandler NetworkAddressChanged { add { } remove { } }
            public INetworkInterface[] GetAllNetworkInterfaces() { return Nics; }
            public bool SetDns4(ILogging logger, string nicId, string nicName, string nicDesc, string[] dnsAddresses, char separator, bool force, out bool changed, List<string> gatewayList)
            {
                SetCalls.Add("4 " + nicId);
                // changed is always false, so callers never learn that settings were altered, even
                // when the call reports success.
                changed = false;
                return Set4Result;
            }
            public bool SetDns6(ILogging logger, string nicId, string nicName, string nicDesc, string[] dnsAddresses, char separator, bool force, out bool changed, List<string> gatewayList)
            {
                SetCalls.Add("6 " + nicId);
                changed = false;
                return Set6Result;
            }
            public bool SetNameServersInRegistry(ILogging logger, string nicId, string[] nameservers, char separator, AddressFamily af) { return false; }
            public bool SetPulseNameServersBackupInRegistry(ILogging logger, string nicId, string[] nameservers, char separator, AddressFamily af) { return false; }
            public void GetPulseNameServerBackupFromRegistry(ILogging logger, string nicId, AddressFamily af, out string[] nameservers, out char separator) { nameservers = null; separator = ','; }
            public void GetNameServersFromRegistry(ILogging logger, string nicId, AddressFamily af, out string[] nameservers, out char separator)
            {
                // Any family other than InterNetwork gets the IPv6 list.
                nameservers = af == AddressFamily.InterNetwork ? Reg4 : Reg6;
                separator = ',';
            }
            public bool ExistsInRegistry(ILogging logger, string nicId, AddressFamily af) { return false; }
            public List<string> GetUnifiedDnsSuffixList(ILogging log, IEnumerable<INetworkInterface> nics) { return new List<string>(); }
            public List<string> GetGatewayAddresses(ILogging logger, string nicId, AddressFamily addressFamily, out string nicDescription, out string nicName)
            {
                // Returns an empty name, an empty description and no gateways for every nic id and
                // family.
                nicDescription = nicName = string.Empty;
                return new List<string>();
            }
            public void InvalidatedDNSSuffixListCache() { }
        }

        /// <summary>
        /// eth0 under another id, name and description, with the DNS servers a test gives it.
        /// </summary>
        private class TestNic : INetworkInterface, IIPInterfaceProperties
        {
            /// <summary>
            /// Each TestNic builds its own TestNet to find eth0. Single throws if the machine has
            /// no adapter named eth0, or more than one.
            /// </summary>
            private readonly INetworkInterface _eth0 = new TestNet().Nics.Single(n => n.Name == "eth0");
            private readonly string _name;
            public ICollection<IPAddress> DnsAddresses { get; set; }

            public TestNic(string name, params string[] dns)
            {
                _name = name;
                // IPAddress.Parse throws on a malformed string. With no dns arguments the
                // collection is empty.
                DnsAddresses = dns.Select(IPAddress.Parse).ToList();
            }

            /// <summary>
            /// Id, Name and Description all return the given name, so the code under test sees an
            /// adapter separate from eth0 even though its addresses are eth0's.
            /// </summary>
            public string Id { get { return _name; } }
            public string Name { get { return _name; } }
            public string Description { get { return _name; } }
            public NetworkInterfaceType NetworkInterfaceType { get { return _eth0.NetworkInterfaceType; } }
            public bool IsReceiveOnly { get { return false; } }
            public OperationalStatus OperationalStatus { get { return OperationalStatus.Up; } }
            public bool Supports(NetworkInterfaceComponent component) { return _eth0.Supports(component); }
            /// <summary>
            /// Returns the object itself, so DnsAddresses comes from this test's list while the
            /// unicast and gateway addresses and the per-family properties are read from eth0 at
            /// each call.
            /// </summary>
            public IIPInterfaceProperties GetIPProperties() { return this; }
            public ICollection<UnicastIPAddressInformation> UnicastAddresses { get { return _eth0.GetIPProperties().UnicastAddresses; } }
            public ICollection<IGatewayIPAddressInformation> GatewayAddresses { get { return _eth0.GetIPProperties().GatewayAddresses; } }
            public IIPv4InterfaceProperties GetIPv4Properties() { return _eth0.GetIPProperties().GetIPv4Properties(); }
            public IIPv6InterfaceProperties GetIPv6Properties() { return _eth0.GetIPProperties().GetIPv6Properties(); }
        }

        /// <summary>
        /// A NIC watcher whose pulse state a test sets.
        /// </summary>
        private class TestWatcher : INicWatcher
        {
            /// <summary>
            /// Must be set before either GetNics overload runs, because Net.Nics is read without a
            /// null check.
            /// </summary>
            public TestNet Net;
            /// <summary>
            /// Both flags are read at each call, so a test can flip them between store updates.
            /// PulseIsActive is true when either flag is set.
            /// </summary>
            public bool Active, InTransition;

            public event AdapterChangeEventCallback AdapterChangeEvent { add { } remove { } }
            public INetworkInterface[] GetNics(out INetworkInterface[] ignoredNics)
            {
                bool active, inTransition;
                // Calls the overload with three out parameters and throws away the two pulse
                // flags.
                return GetNics(out ignoredNics, out active, out inTransition);
            }
            public INetworkInterface[] GetNics(out INetworkInterface[] ignoredNics, out bool pulseIsActive, out bool pulseInTransition)
            {
                // Always reports an empty ignore list, whatever SetIgnoreList was given.
                ignoredNics = new INetworkInterface[0];
                pulseIsActive = Active;
                pulseInTransition = InTransition;
                return Net.Nics;
            }
            public void SetIgnoreList(IEnumerable<string> nicsToIgnore) { }
            public List<string> GetIgnoreList() { return null; }
            public void InvalidateCache() { }
            public bool PulseIsInstalled() { return true; }
            public bool PulseIsActive() { return Active || InTransition; }
            public bool PulseInTransition() { return InTransition; }
        }

        /// <summary>
        /// The example host, its ChangeDnsRedirection answering with Result.
        /// </summary>
        private class TestHost : Host.Program, IAnyConnectAPICallback
        {
            /// <summary>
            /// Result is what every ChangeDnsRedirection call returns. Calls counts how many calls
            /// were made.
            /// </summary>
            public int Result, Calls;

            /// <summary>
            /// TextWriter.Null discards anything the base host writes.
            /// </summary>
            public TestHost() : base(TextWriter.Null) { }

            /// <summary>
            /// new only hides Host.Program's method: a call made through a Host.Program reference
            /// skips it. Listing IAnyConnectAPICallback again on TestHost maps that interface's
            /// matching members to this class's public ones.
            /// </summary>
            public new int ChangeDnsRedirection(AddressFamily af, bool redirect, string[] whitelist, uint[] pids, string[] resolvers)
            {
                Calls++;
                return Result;
            }
        }

        private static INicManager NewNicManager(NicWatcher watcher, TestNet net, TestHost host)
        {
            // Loads the manager type by name. GetType with true throws if the type is absent, and
            // CreateInstance throws unless the arguments match a constructor in count, order and
            // type. Each manager gets a fresh folder and this test's host.
            Type type = typeof(NicWatcher).Assembly.GetType("Core.AnyConnectNicManager", true);
            return (INicManager)Activator.CreateInstance(type, new TestLogger(), net, watcher, PluginRun.NewFolder(), true, true, 0, 0, host);
        }

        [Fact]
        public void TeredoIsOnlyThe2001Colon0Block()
        {
            // This address starts with the 2001:0000 prefix. 2001:db8::2 starts with 2001:0db8, so
            // it must be rejected.
            Assert.True(NicUtils.IsToredoAddress("2001:0:4136:e378:8000:63bf:3fff:fdd2"));
            Assert.False(NicUtils.IsToredoAddress("2001:db8::2"));
        }

        [Fact]
        public void IPv6DefaultsComeWithTheIPv6TransientAddresses()
        {
            string dir = PluginRun.NewFolder();
            // The file holds both transient lists. LoadDefaultsV6 must hand back only the IPv6
            // one, 2001:db8::9, and take none of the IPv4 entries.
            File.WriteAllText(Path.Combine(dir, "PersistedNicDefaults.json"),
                "{\"nicDetails\":[],\"transientDnsAddresses4\":[\"192.0.2.9\"],\"transientDnsAddresses6\":[\"2001:db8::9\"]}");
            HashSet<string> transient;
            NicDefaultsStore.LoadDefaultsV6(dir, out transient);
            Assert.Equal(new[] { "2001:db8::9" }, transient);
        }

        [Fact]
        public void PulseTransitionRestoresTheDefaultsOfEachSupportedFamily()
        {
            PluginRun.RequireNetworkStandIn();
            // A single adapter whose DNS servers match the registry values set below, one for each
            // family.
            var net = new TestNet { Nics = new INetworkInterface[] { new TestNic("nic1", "192.0.2.60", "2001:db8::60") } };
            var watcher = new TestWatcher { Net = net, InTransition = true };
            var log = new TestLogger();

            // IPv6 unsupported: the update passes over its caches
            new NicDefaultsStore(log, PluginRun.NewFolder(), net, watcher, true, false);

            // IPv4 put back, IPv6 failing: the restore counts and the update waits
            watcher.InTransition = false;
            var store = new NicDefaultsStore(log, PluginRun.NewFolder(), net, watcher, true, true);
            // The first update runs with pulse active. The second runs during a transition, with
            // the IPv6 set call made to fail.
            watcher.Active = true;
            net.Reg4 = new[] { "192.0.2.60" };
            net.Reg6 = new[] { "2001:db8::60" };
            store.UpdateNicCache();
            watcher.Active = false;
            watcher.InTransition = true;
            net.Set6Result = false;
            store.UpdateNicCache();
            // The exact list means that neither constructor nor the first update made a set call.
            // The transition update called IPv4 first and then IPv6, and it tried IPv6 even though
            // that family fails.
            Assert.Equal(new[] { "4 nic1", "6 nic1" }, net.SetCalls);
            Assert.Contains(log.Lines, l => l.Contains("nic dns settins were reset"));
        }

        [Fact]
        public void WatcherReportsTheTunnelNicComingAndGoing()
        {
            PluginRun.RequireNetworkStandIn();
            string dir = PluginRun.NewFolder();
            var net = new TestNet();
            // Keeps the machine's adapters so the list can be put back after the extra adapter is
            // added.
            INetworkInterface[] real = net.Nics, ignored;
            var telemetry = new TelemetryLogging(dir, '\u000B', new TestLogger(), 1 << 20, 1 << 22);
            telemetry.Reconfigure(new TelemetryConfig(true, false));
            telemetry.StartLogging();
            using (var watcher = new NicWatcher(new TestLogger(), net, false))
            {
                watcher.SetTelemetryLogger(telemetry);
                watcher.VPNHostname = "vpn.example.test";
                watcher.Start();
                watcher.GetNics(out ignored);
                // Adds an adapter named Umbrella. InvalidateCache makes the next GetNics look
                // again and see it, and the two steps after this remove it the same way.
                net.Nics = real.Concat(new[] { new TestNic("Umbrella") }).ToArray();
                watcher.InvalidateCache();
                watcher.GetNics(out ignored);
                net.Nics = real;
                watcher.InvalidateCache();
                watcher.GetNics(out ignored);
            }
            telemetry.StopLogging();
            // Splits the log on the vertical tab given to TelemetryLogging. An "iu" record must
            // carry the VPN host name set on the watcher, and at least one "id" record must exist.
            string[] records = File.ReadAllText(Path.Combine(dir, "probe.log")).Split('\u000B').Select(r => r.Trim()).ToArray();
            Assert.Contains(records, r => r.StartsWith("iu") && r.Contains("vpn.example.test"));
            Assert.Contains(records, r => r.StartsWith("id"));
        }

        [Fact]
        public void WatcherTellsOfAChangeThatCameWhileItsListenersRan()
        {
            PluginRun.RequireNetworkStandIn();
            int calls = 0;
            using (var watcher = new NicWatcher(new TestLogger(), new TestNet(), false))
            {
                // The first listener call sleeps two seconds, so the second address change arrives
                // while that call still runs.
                watcher.AdapterChangeEvent += () =>
                {
                    if (Interlocked.Increment(ref calls) == 1)
                    {
                        Thread.Sleep(2000);
                    }
                };
                watcher.Start();
                // The address change events as the system raises them: the second comes while the
                // listener of the first still runs.
                var changed = typeof(NicWatcher).GetMethod("NetworkAddressChangedCallback", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                changed.Invoke(watcher, new object[] { null, EventArgs.Empty });
                // Waits up to 10 seconds for the first listener call to start, then raises the
                // second change during its sleep.
                Assert.True(PluginRun.WaitFor(() => calls == 1, 10));
                changed.Invoke(watcher, new object[] { null, EventArgs.Empty });
                // Needs a second listener call within 5 seconds, so a change raised while
                // listeners run must not be lost.
                Assert.True(PluginRun.WaitFor(() => calls >= 2, 5));
            }
        }

        [Fact]
        public void NicManagerListsIgnoredNicsAndTheAskedFamily()
        {
            PluginRun.RequireNetworkStandIn();
            var net = new TestNet();
            using (var watcher = new NicWatcher(new TestLogger(), net, false))
            {
                INicManager manager = NewNicManager(watcher, net, new TestHost());
                // When asked for IPv6, the one info lists only eth0's IPv6 unicast address and is
                // tagged InterNetworkV6. Single also requires exactly one info from the machine's
                // adapters.
                List<NicInfo> infos = manager.BuildNicInfos(net.Nics, AddressFamily.InterNetworkV6);
                Assert.Contains("2001:db8::2", infos.Single().unicastAddresses);
                Assert.DoesNotContain("192.0.2.2", infos.Single().unicastAddresses);
                Assert.Equal(AddressFamily.InterNetworkV6, infos.Single().details.addressFamily);

                // Once eth0 is on the watcher's ignore list, the manager reports no active IPv4
                // NIC and returns eth0's id in ignoredIds.
                watcher.SetIgnoreList(new[] { "eth0" });
                List<string> ignoredIds;
                Assert.Empty(manager.GetActiveNicIds(AddressFamily.InterNetwork, out ignoredIds));
                Assert.Equal(new[] { "eth0" }, ignoredIds);
            }
        }

        [Fact]
        public void NicManagerSendsAgainAfterAFailureAndTracksTheRestoredChoice()
        {
            var net = new TestNet();
            // With Result 1, each of the four requests below returns false.
            var host = new TestHost { Result = 1 };
            using (var watcher = new NicWatcher(new TestLogger(), net, false))
            {
                INicManager manager = NewNicManager(watcher, net, host);
                var parameters = new DnsCryptProxy.ExecutionParameters();
                Assert.False(manager.SetDnsCryptProxyDetails(AddressFamily.InterNetwork, 42, parameters));
                Assert.False(manager.SetDnsCryptProxyDetails(AddressFamily.InterNetwork, 42, parameters));
                Assert.False(manager.SetDnsCryptProxyStopped(AddressFamily.InterNetworkV6));
                Assert.False(manager.SetDnsCryptProxyStopped(AddressFamily.InterNetworkV6));
                // Four host calls for four requests: a repeated request with the same details is
                // sent again after a failure, not skipped.
                Assert.Equal(4, host.Calls);

                // With Result 0 the host call succeeds, so the localhost choice is accepted.
                // RestoreNicDefaults then sets the IPv4 choice back to UseDefault.
                host.Result = 0;
                bool weird;
                Assert.True(manager.EnsureNicState(AddressFamily.InterNetwork, DnsRedirectionChoice.UseLocalhost, out weird));
                Assert.True(manager.RestoreNicDefaults(AddressFamily.InterNetwork));
                Assert.Equal(DnsRedirectionChoice.UseDefault, manager.GetCurrentRedirectionChoice(AddressFamily.InterNetwork));
            }
        }
    }
}
