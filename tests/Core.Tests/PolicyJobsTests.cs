/*
 * Runs the plug-in against the cloud process that CloudStandIn starts, to check policy-driven jobs
 * end to end. It also drives OrgMigrator and UpgradeDownloader directly, through a counting
 * restarter and reflection. In each end-to-end test CloudStandIn is built before PluginRun, so the
 * cloud port already accepts connections when Api.Start runs. These tests wait for files, log
 * lines or host output under deadlines instead of sleeping for fixed times.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;
using ErcError = Core.AnyConnectAPI.ErcError;

namespace Core.Tests
{
    /// <summary>
    /// What a policy sets off besides DNS protection: diagnostics uploaded through the beacon, the
    /// roaming profile provisioned for IP protection and handed to the host, an org migration, and
    /// the upgrade download.
    /// </summary>
    public class PolicyJobsTests
    {
        [Fact]
        public void DiagnosticReportIsRunAndUploaded()
        {
            PluginRun.RequireNetworkStandIn();
            // The policy asks for a diagnostic of intranet.example.test, and its beacon URL points
            // at the same local port that CloudStandIn listens on.
            string policy = "{\"syncInterval\":0.05,\"logLevel\":\"DEBUG\",\"runDiagnostic\":true,\"runDiagnosticDomain\":\"intranet.example.test\"," +
                "\"beaconConfig\":{\"apiUrl\":\"http://127.0.0.1:" + CloudStandIn.Port + "/beacon\"}}";
            using (CloudStandIn cloud = new CloudStandIn(policy))
            using (PluginRun run = new PluginRun())
            {
                Assert.Equal(ErcError.Success, run.Api.Start());
                // 1234567 is the organizationId in PluginRun.OrgInfo. Uploads are filed under that
                // folder, in a subfolder named for the device.
                string uploads = Path.Combine(cloud.StateDirectory, "uploads", "1234567");
                // Waits up to 60 seconds. If it times out, the plug-in's log becomes the failure
                // message.
                Assert.True(PluginRun.WaitFor(() => Directory.Exists(uploads) && Directory.GetFiles(uploads, "diagnostic-*", SearchOption.AllDirectories).Any(), 60),
                    run.DataFile("acumbrellaplugin.log"));

                string report = File.ReadAllText(Directory.GetFiles(uploads, "diagnostic-*", SearchOption.AllDirectories)[0]);
                Assert.Contains(Path.Combine(uploads, run.DeviceId), Directory.GetDirectories(uploads));
                Assert.Contains("192.0.2.110", report);
                Assert.Contains("acumbrellaplugin.log", report);
                Assert.Contains("executing diagnostics", run.DataFile("acumbrellaplugin.log"));
            }
        }

        [Fact]
        public void RoamingProfileIsProvisionedOnceKeptEncryptedAndHandedToTheHost()
        {
            using (CloudStandIn cloud = new CloudStandIn("{\"syncInterval\":0.05,\"ipFilteringEnabled\":true}"))
            using (PluginRun run = new PluginRun(PluginRun.OrgInfo, "Disable4", "Disable6"))
            {
                const string Profile = "profile: vpnHostname=vpn.example.test profileHostname=profile.example.test; new=";
                Assert.Equal(ErcError.Success, run.Api.Start());
                // The host must print the profile first with new=True and later with new=False.
                // The cloud log must still show exactly one roamingprofiles request.
                Assert.True(run.WaitForOutput(Profile + "True"), run.Output);
                Assert.True(run.WaitForOutput(Profile + "False"), run.Output);
                Assert.Single(cloud.Log.Split('\n').Where(l => l.Contains("roamingprofiles")));

                // The secret on disk must pass Validate.RoamingProfileSecret, and SimpleAES must
                // decrypt it to 32 lowercase hex digits.
                RoamingDeviceProfileResponseData stored = JSONHandler.Deserialize<RoamingDeviceProfileResponseData>(run.DataFile("RoamingProfile.json"));
                Assert.True(Validate.RoamingProfileSecret(stored.Secret));
                using (SimpleAES aes = new SimpleAES())
                {
                    Assert.Matches("^[0-9a-f]{32}$", aes.DecryptString(stored.Secret));
                }
                Assert.NotEqual(0UL, stored.CreationTime);
            }
        }

        [Fact]
        public void OrgMigrationStillRunsAfterAPolicyNamingTheCurrentOrg()
        {
            string dir = PluginRun.NewFolder();
            File.WriteAllText(Path.Combine(dir, "OrgInfo.json"), PluginRun.OrgInfo);
            Restarter restarter = new Restarter();
            OrgMigrator migrator = new OrgMigrator(new TestLogger(), dir, restarter);
            AssetSync sync = new AssetSync(new Logging("sync", dir, true, true, true), dir, null, null, null, null, null, null, null, null, null, null, false, null);
            // Registers with organization 1234567, the same org as the OrgInfo.json written above.
            migrator.ApplyRegistrationDetails(sync, JSONHandler.Deserialize<OrgInfoData>(PluginRun.OrgInfo), new ConfigData { DeviceId = "00AA" });

            // The first policy names the current org and the second names a new one. Only the
            // second causes a migration: one restart, OrgInfo.json now naming 7777777, and
            // OrgInfo.json.from keeping 1234567.
            foreach (string org in new[] { "1234567", "7777777" })
            {
                migrator.ApplyPolicyAndProfile(new SyncResponseData { OrgInfo = new OrgInfoData { OrganizationId = org, UserId = "1", Fingerprint = "f" } }, null, false);
            }
            Assert.Equal(1, restarter.Restarts);
            Assert.Contains("\"7777777\"", File.ReadAllText(Path.Combine(dir, "OrgInfo.json")));
            Assert.Contains("\"1234567\"", File.ReadAllText(Path.Combine(dir, "OrgInfo.json.from")));
        }

        [Fact]
        public void UpgradeDownloadRunsAgainAfterAFailedRunAndNoNextVersionIsNoUpgrade()
        {
            TestLogger log = new TestLogger();
            UpgradeDownloader upgrades = new UpgradeDownloader(log, null, null, PluginRun.NewFolder());
            // A manifest URL is set but no download path, and the two runs below depend on that
            // gap.
            upgrades._lastSyncData = new SyncResponseData { ManifestUrl = "http://127.0.0.1/m.json" };
            MethodInfo run = typeof(UpgradeDownloader).GetMethod("ProcessDownloadTimerElapsed", BindingFlags.NonPublic | BindingFlags.Instance);
            // A policy without a download path fails the run, logged, not thrown (each time, not only the first).
            run.Invoke(upgrades, null);
            run.Invoke(upgrades, null);
            // Exactly two logged errors that name NullReferenceException, one for each run.
            Assert.Equal(2, log.Lines.Count(l => l.StartsWith("ERROR download run failed") && l.Contains("NullReferenceException")));

            // An empty manifest has no next version, so nothing counts as newer than 5.0.0. A
            // NextVersion of 5.0.1 does count as newer.
            Assert.False(new ManifestHandler(new ManifestHandler.Manifest()).IsNewerVersionAvailable("5.0.0"));
            Assert.True(new ManifestHandler(new ManifestHandler.Manifest { NextVersion = "5.0.1" }).IsNewerVersionAvailable("5.0.0"));
        }

        /// <summary>
        /// Counts TriggerRestart calls instead of restarting anything.
        /// </summary>
        private sealed class Restarter : IServiceRestarter
        {
            public int Restarts;

            public void TriggerRestart()
            {
                Restarts++;
            }
        }
    }
}
