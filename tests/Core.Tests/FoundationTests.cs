/*
 * Checks basic building blocks in isolation: flag files read from Flags.FlagFolder, and JSON
 * mapping of organization info and device registration replies. It also checks level filtering in
 * Logging and the text diff between two network interface lists. The flag and logging tests each
 * work in a fresh folder from NewFolder; the JSON and diff tests need no files.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Core.Tests
{
    public class FoundationTests
    {
        /// <summary>
        /// A GUID in the name keeps tests from sharing a folder.
        /// </summary>
        private static string NewFolder()
        {
            string dir = Path.Combine(Path.GetTempPath(), "core-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        [Fact]
        public void FlagFilesAreReadByPresenceAndValueOncePerFolder()
        {
            string dir = NewFolder();
            // Each file exercises one kind of flag. Disable6 counts by presence with empty
            // content, and the two overrides are parsed values. DnsTimeoutOverrideValue holds
            // unparsable text, and the probe list is newline-separated.
            File.WriteAllText(Path.Combine(dir, "Disable6"), "");
            File.WriteAllText(Path.Combine(dir, "LogLevelOverride"), "trace");
            File.WriteAllText(Path.Combine(dir, "SyncIntervalMinutesOverride"), "7");
            File.WriteAllText(Path.Combine(dir, "DnsTimeoutOverrideValue"), "soon");
            File.WriteAllText(Path.Combine(dir, "CustomerNetworkProbeNameList"), "a.example\nb.example\n");
            TestLogger log = new TestLogger();

            // Assigning the folder is what makes the next GetFlags read it.
            Flags.FlagFolder = dir;
            Flags flags = Flags.GetFlags(log);

            Assert.True(flags.Disable6);
            Assert.False(flags.Disable4);
            Assert.True(flags.LogLevelIsOverridden);
            Assert.Equal(LogType.TRACE, flags.LogLevelOverride);
            Assert.Equal(7, flags.SyncIntervalMinutesOverride);
            // 'soon' doesn't parse, so the value stays 0 and a WARN line naming the flag is
            // logged.
            Assert.Equal(0, flags.DnsTimeoutOverrideValue);
            Assert.Contains(log.Lines, l => l.StartsWith("WARN") && l.Contains("DnsTimeoutOverrideValue"));
            // The trailing newline yields no empty third entry.
            Assert.Equal(new[] { "a.example", "b.example" }, flags.CustomerNetworkProbeNameList);
            Assert.Null(flags.SwgCommonConfig);
            Assert.Contains("Disable6", flags.GetFoundFlagNames());

            // Read once a folder: a new file counts only once the folder is set again.
            File.WriteAllText(Path.Combine(dir, "Disable4"), "");
            Assert.False(Flags.GetFlags(log).Disable4);
            // Assigning the same path again is enough for the next GetFlags to reread the files.
            Flags.FlagFolder = dir;
            Assert.True(Flags.GetFlags(log).Disable4);
        }

        [Fact]
        public void JsonIsReadByTheNamesOfOrgInfoAndRegistrationReplies()
        {
            // camelCase JSON members map to the PascalCase properties. "from" has no property of
            // its own.
            OrgInfoData orgInfo = JSONHandler.Deserialize<OrgInfoData>(
                "{\"organizationId\":\"1234567\",\"userId\":\"7654321\",\"fingerprint\":\"0123abcd\",\"tags\":[\"lab\"]," +
                "\"suppressWarningsUntilUmbrellaIsAvailable\":true,\"from\":\"7\"}");
            Assert.Equal("1234567", orgInfo.OrganizationId);
            Assert.Equal("7654321", orgInfo.UserId);
            Assert.Equal("0123abcd", orgInfo.Fingerprint);
            Assert.Equal(new[] { "lab" }, orgInfo.Tags);
            Assert.True(orgInfo.SuppressWarningsUntilUmbrellaIsAvailable);
            // A rewrite of OrgInfo.json keeps the members this class doesn't know.
            Assert.Contains("\"from\":\"7\"", JSONHandler.Serialize(orgInfo));

            RoamingDeviceCreateResponseData created = JSONHandler.Deserialize<RoamingDeviceCreateResponseData>(
                "{\"deviceId\":\"00aa11bb22cc33dd\",\"originId\":\"99\",\"profileHostname\":\"p.example.test\"}");
            Assert.Equal("00aa11bb22cc33dd", created.DeviceId);
            Assert.Equal("99", created.OriginId);
            Assert.Equal("p.example.test", created.ProfileHostname);

            // An error reply fills Code and Error and leaves DeviceId null.
            RoamingDeviceLookupResponseData missing = JSONHandler.Deserialize<RoamingDeviceLookupResponseData>(
                "{\"code\":404,\"error\":\"not found\",\"codeText\":\"Not Found\"}");
            Assert.Equal(404, missing.Code);
            Assert.Equal("not found", missing.Error);
            Assert.Null(missing.DeviceId);
        }

        [Fact]
        public void LoggingWritesOnlyLinesAtOrAboveItsLevel()
        {
            string dir = NewFolder();
            // The log file is named from the first argument and written as levels.log in dir.
            Logging logging = new Logging("levels", dir, true, true, true);
            // At info level, debug lines are dropped and warnings are written.
            logging.SetLogging(Logging.GetLogTypeFromString("info"));

            logging.LogDebug("hidden line");
            logging.LogWarn("shown line {0}", 1);
            Assert.False(logging.LoggingDebug());
            Assert.Equal(LogType.INFO, logging.GetLogType());
            // Disposing before the read makes the written lines available in the file.
            logging.Dispose();

            string text = File.ReadAllText(Path.Combine(dir, "levels.log"));
            Assert.Contains("shown line 1", text);
            Assert.DoesNotContain("hidden line", text);
        }

        [Fact]
        public void NicDiffNamesANicReplacedByAnother()
        {
            // Each argument is one braced record per interface, new list first. Only the name and
            // address differ, so the diff names just eth1 added and eth0 removed.
            Assert.Equal("added eth1, removed eth0", NetworkConfigTelemetry.GenerateVerboseDiff(
                "{eth1,e,[192.0.2.3],[192.0.2.1],[192.0.2.53]}", "{eth0,e,[192.0.2.2],[192.0.2.1],[192.0.2.53]}"));
        }
    }
}
