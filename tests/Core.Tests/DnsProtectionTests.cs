using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Text.RegularExpressions;
using Xunit;
using ErcError = Core.AnyConnectAPI.ErcError;

namespace Core.Tests
{
    /// <summary>
    /// DNS protection through AnyConnectAPI, on the stand-ins: the proxy beside the plug-in, the
    /// service's resolvers on 127.0.0.2, and the network (its resolver on 192.0.2.53), which only
    /// exists inside the namespace tests/run.sh runs the tests in. Then the rules these rest on.
    /// </summary>
    public class DnsProtectionTests
    {
        /// <summary>
        /// The whitelist entry is what later appears in the redirect line and in
        /// proxy_allowlist4.txt. disableWithACVpnFullTunnel and the trusted-network flag make the
        /// DisabledDueToVPN and trusted-network states reachable in the VPN test. Tests change this
        /// policy by exact text replacement, so the spelling of enableDns4 and the whitelist member
        /// must stay as written here.
        /// </summary>
        private const string Policy = "{\"syncInterval\":0.05,\"logLevel\":\"DEBUG\",\"enableDns4\":true,\"whitelist\":[\"intranet.example.test\"]," +
            "\"disableWithACVpnFullTunnel\":true,\"respectCalranexTND\":true}";

        private static readonly string OrgInfo = PluginRun.OrgInfo.Replace("}", ",\"customUSResolvers\":[\"127.0.0.2\"]}");

        /// <summary>
        /// The exact output line for IPv4 reaching Encrypted. It serves as the startup wait and,
        /// through Count, as a counter that shows when the state has been applied again.
        /// </summary>
        private const string Encrypted = "DnsProtectionStateChanged(InterNetwork, Encrypted)";

        private static string Vpn(string state, string type, bool tunnelAllDns, bool splitDns, string domains, string tnd)
        {
            return "{\"version\":1,\"vpn_ipv4\":{\"state\":\"" + state + "\",\"vpn_type\":\"" + type + "\",\"dns\":[\"192.0.2.99\"]," +
                "\"tunnel_all_dns\":" + (tunnelAllDns ? "true" : "false") + ",\"split_dns\":" + (splitDns ? "true" : "false") +
                ",\"split_dns_domains\":[" + domains + "],\"split_include_networks\":[]},\"tnd\":\"" + tnd + "\"}";
        }

        /// <summary>
        /// Regex.Escape makes the parentheses and commas of a state line literal. Matches don't
        /// overlap, so a line printed three times counts 3.
        /// </summary>
        private static int Count(string text, string what)
        {
            return Regex.Matches(text, Regex.Escape(what)).Count;
        }

        /// <summary>
        /// Runs the test with the plug-in started, IPv4 protection on and IPv6 off (flag).
        /// </summary>
        private static void WithProtection(string policy, Action<CloudStandIn, PluginRun> test)
        {
            PluginRun.RequireNetworkStandIn();
            // Disposal runs in reverse order of these usings: the plug-in stops first, then the
            // resolver, then the policy source.
            using (CloudStandIn cloud = new CloudStandIn(policy))
            using (new StandIn("Resolver.exe", "--listen 127.0.0.2:53 --listen 127.0.0.2:443 --zone zone.txt", "127.0.0.2", 443))
            using (PluginRun run = new PluginRun(OrgInfo, "Disable6", "ForceIpBlockOff"))
            {
                Assert.Equal(ErcError.Success, run.Api.Start());
                // On a timeout the whole plug-in output becomes the assert message.
                Assert.True(run.WaitForOutput(Encrypted, 60), run.Output);
                test(cloud, run);
            }
        }

        [Fact]
        public void ProtectionEncryptsThroughTheProxyUntilThePolicyOrStopEndsIt()
        {
            WithProtection(Policy, (cloud, run) =>
            {
                Match redirect = Regex.Match(run.Output, @"ChangeDnsRedirection\(InterNetwork, True, \[intranet\.example\.test\], \[(\d+)\], \[192\.0\.2\.53\]\)");
                Assert.True(redirect.Success, run.Output);
                // The process is captured now, so the test can later wait for this particular
                // process to exit.
                Process proxy = Process.GetProcessById(int.Parse(redirect.Groups[1].Value));
                Assert.Contains("--listenAddress=127.0.0.1 --resolverAddress=127.0.0.2 --encryption=standard --deviceId=" + run.DeviceId,
                    run.DataFile("acumbrellaplugin.log"));
                // The interface's own resolver is saved in a per-interface file. The exact content
                // is compared, header comment and blank line included.
                Assert.Equal("# resolvers for eth0\n\nnameserver 192.0.2.53\n", run.DataFile("ResolverV4-1-eth0-resolv.conf"));
                Assert.Contains("intranet.example.test", run.DataFile("proxy_allowlist4.txt"));

                File.WriteAllText(cloud.PolicyFile, Policy.Replace("\"enableDns4\":true", "\"enableDns4\":false"));
                Assert.True(run.WaitForOutput("DnsProtectionStateChanged(InterNetwork, Disabled)"), run.Output);
                // Turning protection off must end the proxy process, not only print the Disabled
                // state.
                Assert.True(PluginRun.WaitFor(() => proxy.HasExited));
                // RightToLeft finds the last redirect line in the output, so this checks that the
                // most recent change turned redirection off, not the first one.
                Assert.StartsWith("ChangeDnsRedirection(InterNetwork, False,",
                    Regex.Match(run.Output, @"ChangeDnsRedirection\(InterNetwork, [^\n]*", RegexOptions.RightToLeft).Value);
            });
        }

        [Fact]
        public void VpnStateShapesTheProxyAndTheState()
        {
            WithProtection(Policy, (cloud, run) =>
            {
                // Split-include VPN with split DNS: the VPN's domain must show up in the proxy
                // allowlist as a wildcard entry, *.corp.example.test.
                Assert.Equal(ErcError.Success, run.Api.VpnStateChanged(Vpn("connected", "split_include", false, true, "\"corp.example.test\"", "untrusted")));
                Assert.True(PluginRun.WaitFor(() => run.DataFile("proxy_allowlist4.txt").Contains("*.corp.example.test")), run.DataFile("proxy_allowlist4.txt"));

                Assert.Equal(ErcError.Success, run.Api.VpnStateChanged(Vpn("connected", "split_include", false, false, "", "untrusted")));
                Assert.True(PluginRun.WaitFor(() => run.DataFile("ResolverV4-1-AnyConnectVpnResolvers-resolv.conf").Contains("nameserver 192.0.2.99")),
                    string.Join(", ", Directory.GetFiles(run.DataDirectory)));

                // A tunnel-all VPN that tunnels all DNS, together with disableWithACVpnFullTunnel
                // in Policy, switches IPv4 protection to DisabledDueToVPN.
                Assert.Equal(ErcError.Success, run.Api.VpnStateChanged(Vpn("connected", "tunnel_all", true, false, "", "untrusted")));
                Assert.True(run.WaitForOutput("DnsProtectionStateChanged(InterNetwork, DisabledDueToVPN)"), run.Output);

                // A disconnected VPN on a network marked trusted moves to the trusted-network
                // state, because the policy asks to respect that marking.
                Assert.Equal(ErcError.Success, run.Api.VpnStateChanged(Vpn("disconnected", "", false, false, "", "trusted")));
                Assert.True(run.WaitForOutput("DnsProtectionStateChanged(InterNetwork, CalranexTrustedNetwork)"), run.Output);

                // A disconnected event without the split lists is applied too.
                int encrypted = Count(run.Output, Encrypted);
                // This JSON has no vpn_type, dns or split members and marks the network untrusted,
                // so protection is expected back at Encrypted.
                Assert.Equal(ErcError.Success, run.Api.VpnStateChanged("{\"version\":1,\"vpn_ipv4\":{\"state\":\"disconnected\"},\"tnd\":\"untrusted\"}"));
                // Only a new Encrypted line satisfies the wait; the ones printed at startup were
                // counted beforehand.
                Assert.True(PluginRun.WaitFor(() => Count(run.Output, Encrypted) > encrypted), run.Output);

                // A policy that drops its whitelist takes the entries out of the proxy's.
                File.WriteAllText(cloud.PolicyFile, Policy.Replace("\"whitelist\":[\"intranet.example.test\"],", string.Empty));
                // The wait covers the next policy sync, which rewrites proxy_allowlist4.txt
                // without the dropped name.
                Assert.True(PluginRun.WaitFor(() => !run.DataFile("proxy_allowlist4.txt").Contains("intranet.example.test")), run.DataFile("proxy_allowlist4.txt"));
            });
        }

        [Fact]
        public void DisruptedRedirectionIsAppliedAgain()
        {
            WithProtection(Policy, (cloud, run) =>
            {
                // Existing enable lines are counted first, so only a redirect applied after the
                // disruption ends the wait.
                int before = Count(run.Output, "ChangeDnsRedirection(InterNetwork, True");
                // The test expects the plug-in to answer a reported disruption by issuing
                // ChangeDnsRedirection(InterNetwork, True, ...) again.
                Assert.Equal(ErcError.Success, run.Api.RedirectionDisrupted());
                Assert.True(PluginRun.WaitFor(() => Count(run.Output, "ChangeDnsRedirection(InterNetwork, True") > before), run.Output);
            });
        }

        /// <summary>
        /// The six values between state and available are passed as null and the last one as false.
        /// The defaults describe an enabled, available family with a network stack and no DNS64 or
        /// interference, so each assertion below changes one detail.
        /// </summary>
        private static DnsProtectionStats Stats(DnsRunState state, bool enabled = true, bool hasNetworkStack = true, bool available = true,
            bool dns64 = false, bool blockedA = false, bool blockedAAAA = false)
        {
            return new DnsProtectionStats(state, null, null, null, null, null, null, available, enabled, dns64, blockedA, blockedAAAA, hasNetworkStack, false);
        }

        [Fact]
        public void StateShownToTheHostFollowsTheRunStateAndItsDetails()
        {
            // The internal main class is created by reflection with a single false argument.
            // CalculateEffectiveRunState is a non-public instance method, and the lambda wraps its
            // Invoke and the cast.
            object main = Activator.CreateInstance(typeof(AnyConnectAPI).Assembly.GetType("Core.AnyConnectMain"), new object[] { false });
            MethodInfo calculate = main.GetType().GetMethod("CalculateEffectiveRunState", BindingFlags.NonPublic | BindingFlags.Instance);
            Func<DnsProtectionStats, DnsProtectionStats, AddressFamily, AnyConnectDnsProtectionState> shown =
                (primary, secondary, af) => (AnyConnectDnsProtectionState)calculate.Invoke(main, new object[] { primary, secondary, af });
            DnsProtectionStats plain = Stats(DnsRunState.Encrypted);
            AddressFamily v4 = AddressFamily.InterNetwork;

            Assert.Equal(AnyConnectDnsProtectionState.Encrypted, shown(plain, plain, v4));
            // DNS64 is read from either side: the secondary's flag alone marks an encrypted pair
            // as EncryptedLimitedDns64. The primary's flag marks a Protected primary as
            // ProtectedLimitedDns64.
            Assert.Equal(AnyConnectDnsProtectionState.EncryptedLimitedDns64, shown(plain, Stats(DnsRunState.Encrypted, dns64: true), v4));
            Assert.Equal(AnyConnectDnsProtectionState.ProtectedLimitedDns64, shown(Stats(DnsRunState.Protected, dns64: true), plain, v4));
            // BehindNetwork is shown as OnTrustedNetwork, and DisabledDueToACVpn as
            // DisabledDueToVPN.
            Assert.Equal(AnyConnectDnsProtectionState.OnTrustedNetwork, shown(Stats(DnsRunState.BehindNetwork), plain, v4));
            Assert.Equal(AnyConnectDnsProtectionState.DisabledDueToVPN, shown(Stats(DnsRunState.DisabledDueToACVpn), plain, v4));
            // FailOpen is split by its details: no network stack gives NoNetwork, and not
            // available gives NotRequired.
            Assert.Equal(AnyConnectDnsProtectionState.NoNetwork, shown(Stats(DnsRunState.FailOpen, hasNetworkStack: false), plain, v4));
            Assert.Equal(AnyConnectDnsProtectionState.NotRequired, shown(Stats(DnsRunState.FailOpen, available: false), plain, v4));
            // The same pair gives NotAvailable for IPv6 but Open for IPv4, so the family argument
            // changes how the pair is judged.
            Assert.Equal(AnyConnectDnsProtectionState.NotAvailable,
                shown(Stats(DnsRunState.FailOpen), Stats(DnsRunState.FailOpen, hasNetworkStack: false), AddressFamily.InterNetworkV6));
            Assert.Equal(AnyConnectDnsProtectionState.Open, shown(Stats(DnsRunState.FailOpen), Stats(DnsRunState.FailOpen, hasNetworkStack: false), v4));
            // With both A and AAAA interference flagged, the combined state wins over the A-only
            // one.
            Assert.Equal(AnyConnectDnsProtectionState.OpenAandAAAAInterferenceDetected, shown(Stats(DnsRunState.FailOpen, blockedA: true, blockedAAAA: true), plain, v4));
            Assert.Equal(AnyConnectDnsProtectionState.OpenAInterferenceDetected, shown(Stats(DnsRunState.FailOpen, blockedA: true), plain, v4));
            // enabled false gives Disabled even though the run state is Encrypted.
            Assert.Equal(AnyConnectDnsProtectionState.Disabled, shown(Stats(DnsRunState.Encrypted, enabled: false), plain, v4));
        }

        /// <summary>
        /// The gen-2 proxy for IPv4, with its command line in reach.
        /// </summary>
        private class CommandLine : DnsCryptProxyGen2V4
        {
            public CommandLine() : base(Path.GetDirectoryName(typeof(CommandLine).Assembly.Location), Path.GetTempPath(), new TestLogger(), new[] { "127.0.0.2" }, null)
            {
            }

            public string For(ExecutionParameters p, List<string> resolvConfFiles)
            {
                // The fixed working directory /wd and allowlist /wd/allow.txt make the expected
                // strings exact. The third argument stays null.
                return BuildCommandLineArguments(p, "/wd", null, "/wd/allow.txt", resolvConfFiles);
            }
        }

        [Fact]
        public void ProxyCommandLineCarriesStateIdentityAndFiles()
        {
            // Flags are read once per folder assignment, so a fresh empty folder keeps other
            // tests' flag files out of the command line.
            Flags.FlagFolder = PluginRun.NewFolder();
            CommandLine proxy = new CommandLine();
            DnsCryptProxy.ExecutionParameters p = new DnsCryptProxy.ExecutionParameters
            {
                resolverAddress = "127.0.0.2",
                state = ProxyState.Encrypted,
                deviceId = "00AA11BB22CC33DD",
                orgId = "1234567",
                perResolverDnsTimeout = 1.5,
            };

            // Encrypted gives --encryption=standard, and a timeout of 1.5 becomes
            // --retryMillis=1500 (1.5 × 1000). orgId is set but doesn't appear in this state.
            Assert.Equal("--noConsole --listenAddress=127.0.0.1 --resolverAddress=127.0.0.2 --encryption=standard --retryMillis=1500 --deviceId=00AA11BB22CC33DD",
                proxy.For(p, new List<string>()));

            // With Transparent and an internal IP, encryption becomes none and the private LAN IP,
            // org id, noNXDomain and allowlist path appear. The resolv.conf files are joined by
            // commas inside one quoted argument.
            p.state = ProxyState.Transparent;
            p.internalIP = "192.0.2.2";
            p.noNXDOMAIN = true;
            Assert.Equal("--noConsole --listenAddress=127.0.0.1 --resolverAddress=127.0.0.2 --encryption=none --retryMillis=1500 --deviceId=00AA11BB22CC33DD" +
                " --privateLanIP=192.0.2.2 --orgId=1234567 --noNXDomain --allowlist=\"/wd/allow.txt\" --resolvConf=\"/wd/a,/wd/b\"",
                proxy.For(p, new List<string> { "/wd/a", "/wd/b" }));

            // With both a GUID and a UPN set, only the GUID hash is sent.
            p.userGuid = "{5C3B2A10-0000-4000-8000-000000000001}";
            p.userUPN = "someone@corp.example.test";
            string withGuid = proxy.For(p, new List<string>());
            Assert.Contains(" --adUserGuidHash=" + Identity.ObfuscateGuid(p.userGuid), withGuid);
            Assert.DoesNotContain("--adUpnHash", withGuid);

            // A copy of the parameters keeps the user's identity.
            p.userGuid = string.Empty;
            // With the GUID empty, the UPN hash is sent instead, taken from the normalized UPN.
            Assert.Contains(" --adUpnHash=" + Identity.ObfuscateUPN(Identity.NormalizeUPN(p.userUPN)),
                proxy.For(new DnsCryptProxy.ExecutionParameters(p), new List<string>()));
        }

        [Fact]
        public void NegativeDnsTimeoutSettingIsTheDelayForEachResolver()
        {
            // With -3 and 4 resolvers the expected result is 3.0 per resolver and a total of 13,
            // one more than 4 × 3.
            DnsTimeoutManager timeouts = new DnsTimeoutManager(new TestLogger(), null, Path.GetTempPath(), null) { SpecifiedDnsTimeout = -3 };
            double perResolver;
            int total;
            timeouts.CalculateDnsTimeouts(4, out perResolver, out total);
            Assert.Equal(13, total);
            Assert.Equal(3.0, perResolver);
        }

        [Fact]
        public void CustomResolverCandidatesMustBeTheServiceOrThisMachine()
        {
            using (CloudStandIn cloud = new CloudStandIn(Policy))
            using (PluginRun run = new PluginRun(PluginRun.OrgInfo.Replace("}", ",\"customUSResolvers\":[\"127.0.0.9\",\"10.1.2.3\",\"::1\",\"2001:db8::1\",\"bogus\"]}")))
            {
                Assert.Equal(ErcError.Success, run.Api.Start());
                // The IPv6 secondary-candidates line is taken as the sign that filtering has been
                // logged; the log is then read once.
                Assert.True(PluginRun.WaitFor(() => run.DataFile("acumbrellaplugin.log").Contains("secondary Umbrella DNS resolver candidates for IPv6")));

                string log = run.DataFile("acumbrellaplugin.log");
                Assert.Contains("primary Umbrella DNS resolver candidates for IPv4: 127.0.0.9", log);
                Assert.Contains("primary Umbrella DNS resolver candidates for IPv6: ::1", log);
                Assert.Contains("'10.1.2.3' is not in an allowable address range", log);
                Assert.Contains("'2001:db8::1' is not in an allowable address range", log);
                Assert.Contains("'bogus' appears to be invalid", log);
            }
        }
    }
}
