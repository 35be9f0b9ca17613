/*
 * Drives the plug-in through AnyConnectAPI the way a host would: Start and Stop results, the first
 * callbacks, device registration and lookup against CloudStandIn, policy sync and its effect on
 * callbacks and data files, upgrade and SWG state reports, and log level flags. Each test creates
 * a PluginRun, whose Output holds the callback lines and whose DataDirectory holds the files the
 * plug-in writes. The tests wait on these with WaitFor or WaitForOutput rather than fixed sleeps.
 * StartAndWaitForPolicy is the common entry: it starts the plug-in and returns once a new
 * SwgConfigChanged line for the org shows that a policy was applied.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;
using ErcError = Core.AnyConnectAPI.ErcError;

namespace Core.Tests
{
    /// <summary>
    /// Lifecycle, registration, policy sync and the host callbacks, through AnyConnectAPI as the
    /// example host calls it, against the cloud stand-in. DNS and IP protection stay off (flags).
    /// </summary>
    public class StartTests
    {
        /// <summary>
        /// A small syncInterval makes the plug-in sync again quickly, which the whitelist and
        /// upgrade tests need to see their changes. The URLs, the interval 30 and the config
        /// strings c, o and d reappear word for word in the callback lines asserted below.
        /// </summary>
        private const string Policy = "{\"syncInterval\":0.05,\"logLevel\":\"INFO\",\"whitelist\":[\"intranet.example.test\"]," +
            "\"manifestUrl\":\"http://127.0.0.1/m.json\",\"downloadPath\":\"http://127.0.0.1/d/\",\"downloadInterval\":30,\"upgradeWhenReady\":true," +
            "\"swgCommonConfig\":\"c\",\"swgOrgConfig\":\"o\",\"swgDeviceConfig\":\"d\",\"telemetryConfig\":{\"send\":false,\"write\":true}}";

        private static int Count(string text, string what)
        {
            // Regex.Escape keeps the '(' in needles such as 'SwgConfigChanged(1234567' literal;
            // Matches counts hits that do not overlap, so Count("aaa", "aa") is 1.
            return Regex.Matches(text, Regex.Escape(what)).Count;
        }

        private static void StartAndWaitForPolicy(PluginRun run)
        {
            // Counting before Start lets a restart in the same run wait for a new line: after one
            // start the count is 1, so a second call waits until it reaches 2.
            int before = Count(run.Output, "SwgConfigChanged(1234567");
            Assert.Equal(ErcError.Success, run.Api.Start());
            // On timeout the assertion message shows the callback output so far.
            Assert.True(PluginRun.WaitFor(() => Count(run.Output, "SwgConfigChanged(1234567") > before), run.Output);
        }

        [Fact]
        public void StartNeedsOrgInfoAndSendsTheFirstCallbacksOnce()
        {
            using (PluginRun run = new PluginRun(null))
            {
                // With null org info, Start reports ConfigurationNotFound.
                Assert.Equal(ErcError.ConfigurationNotFound, run.Api.Start());
            }

            using (PluginRun run = new PluginRun())
            {
                Assert.Equal(ErcError.Success, run.Api.Start());
                // A successful Start leaves OrgInfo.json in the data directory.
                Assert.True(File.Exists(Path.Combine(run.DataDirectory, "OrgInfo.json")));
                // The first callbacks, in this order, turn DNS redirection off and report
                // protection disabled for IPv4 and then IPv6, and then report an empty effective
                // user. Carriage returns are stripped so the text joined with \n matches either
                // line ending.
                Assert.StartsWith(string.Join("\n",
                    "ChangeDnsRedirection(InterNetwork, False, [], [], [])",
                    "ChangeDnsRedirection(InterNetworkV6, False, [], [], [])",
                    "DnsProtectionStateChanged(InterNetwork, Disabled)",
                    "DnsProtectionStateChanged(InterNetworkV6, Disabled)",
                    "EffectiveUserChanged(\"\")"), run.Output.Replace("\r", ""));
                // Start and Stop are not repeated: a second call of each reports AlreadyStarted or
                // AlreadyStopped.
                Assert.Equal(ErcError.AlreadyStarted, run.Api.Start());
                Assert.Equal(ErcError.Success, run.Api.Stop());
                Assert.Equal(ErcError.AlreadyStopped, run.Api.Stop());
            }

            // Replace changes every '}', which puts the flag before the closing brace only if
            // OrgInfo has no nested object. With the flag, the IPv4 state is reported as Reserved
            // instead of Disabled.
            using (PluginRun run = new PluginRun(PluginRun.OrgInfo.Replace("}", ",\"suppressWarningsUntilUmbrellaIsAvailable\":true}")))
            {
                Assert.Equal(ErcError.Success, run.Api.Start());
                Assert.Contains("DnsProtectionStateChanged(InterNetwork, Reserved)", run.Output);
            }
        }

        [Fact]
        public void RegisteredDeviceGetsThePolicyAndEachChangeOfIt()
        {
            using (CloudStandIn cloud = new CloudStandIn(Policy))
            using (PluginRun run = new PluginRun())
            {
                StartAndWaitForPolicy(run);

                string deviceId = run.DeviceId;
                // Device ids are upper-case hexadecimal, and the same id appears in the
                // SwgConfigChanged line below.
                Assert.Matches("^[0-9A-F]+$", deviceId);
                Assert.Contains("ApplyPolicyAndProfile(policy: syncInterval=0.05 logLevel=INFO", run.Output);
                Assert.Contains("UpgradeDetailsChanged(http://127.0.0.1/m.json, http://127.0.0.1/d/, True, 30)", run.Output);
                Assert.Contains("SwgConfigChanged(1234567, " + deviceId + ", null, null, null, c, o, d, False", run.Output);
                // The sync writes the latest response and the whitelist to the data directory, and
                // the policy's INFO level shows up in the plug-in's own log.
                Assert.Contains("\"syncInterval\": 0.05", run.DataFile("sync-latest.json"));
                Assert.Equal("intranet.example.test", run.DataFile("whitelist.txt").Trim());
                Assert.Contains("Log level changed to INFO", run.DataFile("acumbrellaplugin.log"));

                // Changing the file that CloudStandIn serves makes a later sync carry the new
                // whitelist, with no restart of the plug-in.
                File.WriteAllText(cloud.PolicyFile, Policy.Replace("intranet.example.test", "changed.example.test"));
                Assert.True(run.WaitForOutput("whitelist=[changed.example.test]"), run.Output);
            }
        }

        [Fact]
        public void UpgradeReadinessReachesTheNextSync()
        {
            using (CloudStandIn cloud = new CloudStandIn(Policy))
            using (PluginRun run = new PluginRun())
            {
                StartAndWaitForPolicy(run);
                // The first sync body reports upgradeReady false, before the host has said
                // anything about upgrades.
                Assert.Contains("\"upgradeReady\":false", cloud.LastSyncBody(run.DeviceId));

                // After the host reports readiness, a later sync body must carry upgradeReady
                // true.
                Assert.Equal(ErcError.Success, run.Api.UpgradeStateChanged("{\"version\":1,\"upgradeIsReady\":true}"));
                Assert.True(PluginRun.WaitFor(() => cloud.LastSyncBody(run.DeviceId).Contains("\"upgradeReady\":true")));

                // Truncated or non-JSON state strings are rejected with BadArguments.
                Assert.Equal(ErcError.BadArguments, run.Api.UpgradeStateChanged("{\"version\":"));
                Assert.Equal(ErcError.BadArguments, run.Api.VpnStateChanged("not json"));
            }
        }

        [Fact]
        public void SwgRunStateIsLoggedAndStopStopsSwg()
        {
            using (CloudStandIn cloud = new CloudStandIn(Policy))
            using (PluginRun run = new PluginRun())
            {
                StartAndWaitForPolicy(run);

                Assert.Equal(ErcError.Success, run.Api.SwgRunStateChanged(SwgRunState.Running, SwgRunStateTransition.None, SwgRunStateError.None, 0));
                // The plug-in starts from Stopped, so the log shows the change to Running.
                Assert.True(PluginRun.WaitFor(() => run.DataFile("acumbrellaplugin.log").Contains("SWG run state update: state: [Stopped]=>[Running]")));

                Assert.Equal(ErcError.Success, run.Api.Stop());
                // Stop clears the three SWG config values and sends null where the policy's c, o
                // and d were.
                Assert.Contains("SwgConfigChanged(1234567, " + run.DeviceId + ", null, null, null, null, null, null, False", run.Output);
            }
        }

        [Fact]
        public void LogsTelemetryAndAFlagTakingEffectAtTheNextStart()
        {
            using (CloudStandIn cloud = new CloudStandIn(Policy))
            using (PluginRun run = new PluginRun())
            {
                StartAndWaitForPolicy(run);
                // Telemetry writing is on in Policy, so a probe log appears whose lines hold a
                // 'pr' field followed by a tab.
                Assert.True(PluginRun.WaitFor(() => File.Exists(Path.Combine(run.DataDirectory, "beacon-logs", "probe", "probe.log"))));
                Assert.Contains("pr\t", File.ReadAllText(Path.Combine(run.DataDirectory, "beacon-logs", "probe", "probe.log")));

                // The override is written while the plug-in runs, and the test name says it takes
                // effect at the next Start. Across both starts the test expects the Error-level
                // line twice and the Warn-level line once.
                File.WriteAllText(Path.Combine(run.DataDirectory, "LogLevelOverride"), "ERROR");
                Assert.Equal(ErcError.Success, run.Api.Stop());
                Assert.Equal(ErcError.Success, run.Api.Start());

                string log = run.DataFile("acumbrellaplugin.log");
                Assert.Equal(2, Count(log, "Error-level logging output enabled"));
                Assert.Equal(1, Count(log, "Warn-level logging output enabled"));
            }
        }

        [Fact]
        public void StoredDeviceIsVerifiedAndRegisteredAgainOnceTheServiceForgetsIt()
        {
            using (CloudStandIn cloud = new CloudStandIn(Policy))
            using (PluginRun run = new PluginRun())
            {
                StartAndWaitForPolicy(run);
                string first = run.DeviceId;
                run.Api.Stop();

                // The second start with the stored device looks it up (200) and does not register
                // again, so no 409 appears and the id stays the same.
                StartAndWaitForPolicy(run);
                Assert.Equal(first, run.DeviceId);
                Assert.Contains("roamingdevices/lookup 200", cloud.Log);
                Assert.DoesNotContain(" 409 ", cloud.Log);
                run.Api.Stop();

                // Disposing and restarting CloudStandIn is how this test makes the service forget
                // the device: the lookup then gets 404, and the plug-in registers under a new id.
                cloud.Dispose();
                cloud.Start();
                StartAndWaitForPolicy(run);
                Assert.NotEqual(first, run.DeviceId);
                Assert.Contains("roamingdevices/lookup 404", cloud.Log);
            }
        }

        [Fact]
        public void SecondInstallWithTheSameDeviceKeyTakesTheExistingDevice()
        {
            using (CloudStandIn cloud = new CloudStandIn(Policy))
            using (PluginRun first = new PluginRun())
            using (PluginRun second = new PluginRun())
            {
                // One plug-in runs in a process at a time.
                StartAndWaitForPolicy(first);
                // Uninit ends the first plug-in before the second starts. The second registers
                // with the same device key, gets 409 and takes over the first one's device id.
                first.Api.Uninit();
                StartAndWaitForPolicy(second);
                Assert.Equal(first.DeviceId, second.DeviceId);
                Assert.Contains("roamingdevices 409", cloud.Log);
            }
        }

        [Fact]
        public void BadOrgInfoRegistersNothingUntilItIsFixed()
        {
            using (CloudStandIn cloud = new CloudStandIn(Policy))
            using (PluginRun run = new PluginRun(PluginRun.OrgInfo.Replace("1234567", "12ab")))
            {
                Assert.Equal(ErcError.Success, run.Api.Start());
                // Start succeeds with org id '12ab', but no Config.json appears within 3 seconds,
                // so WaitFor returns false; the test uses that file as the sign of registration.
                Assert.False(PluginRun.WaitFor(() => File.Exists(Path.Combine(run.DataDirectory, "Config.json")), 3));

                // Fixing OrgInfo.json on disk is enough for the running plug-in to register.
                File.WriteAllText(Path.Combine(run.DataDirectory, "OrgInfo.json"), PluginRun.OrgInfo);
                Assert.True(run.WaitForOutput("SwgConfigChanged(1234567"), run.Output);
            }
        }
    }
}
