using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Configuration;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

[assembly: TestFramework("Core.Tests.PointApiRootAtStandIn", "Core.Tests")]

namespace Core.Tests
{
    /// <summary>
    /// Runs once, before any test: points the plug-in's ApiRoot setting at the cloud stand-in the
    /// tests start (the setting is read once, so it must be set before anything reads it).
    /// </summary>
    public class PointApiRootAtStandIn : XunitTestFramework
    {
        public PointApiRootAtStandIn(IMessageSink sink) : base(sink)
        {
            SettingsBase settings = (SettingsBase)typeof(Endpoint).Assembly.GetType("Core.Properties.Settings", true)
                .GetProperty("Default", BindingFlags.Public | BindingFlags.Static).GetValue(null);
            settings["ApiRoot"] = "http://127.0.0.1:" + CloudStandIn.Port + "/";
        }
    }

    /// <summary>
    /// The cloud service's stand-in (stubs/cloud), run as its own process on 127.0.0.1.
    /// </summary>
    public class CloudStandIn : IDisposable
    {
        public const int Port = 18181;
        public readonly string PolicyFile;
        public readonly string StateDirectory;
        private Process _process;
        private readonly System.Text.StringBuilder _log = new System.Text.StringBuilder();

        public CloudStandIn(string policyJson)
        {
            string dir = PluginRun.NewFolder();
            PolicyFile = Path.Combine(dir, "policy.json");
            StateDirectory = Path.Combine(dir, "state");
            File.WriteAllText(PolicyFile, policyJson);
            Start();
        }

        public void Start()
        {
            string exe = Path.Combine(Path.GetDirectoryName(typeof(CloudStandIn).Assembly.Location), "Cloud.exe");
            _process = Process.Start(new ProcessStartInfo("mono", string.Format("\"{0}\" --port {1} --policy \"{2}\" --state \"{3}\"", exe, Port, PolicyFile, StateDirectory))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            });
            _process.OutputDataReceived += (s, e) => { lock (_log) { _log.AppendLine(e.Data); } };
            _process.ErrorDataReceived += (s, e) => { lock (_log) { _log.AppendLine(e.Data); } };
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
            Assert.True(PluginRun.WaitFor(() =>
            {
                try
                {
                    using (new TcpClient("127.0.0.1", Port)) { return true; }
                }
                catch (SocketException)
                {
                    return false;
                }
            }), "the cloud stand-in did not start: " + _log);
        }

        /// <summary>
        /// What the stand-in printed: a line a request.
        /// </summary>
        public string Log
        {
            get { lock (_log) { return _log.ToString(); } }
        }

        /// <summary>
        /// The last sync request body the stand-in kept for the device.
        /// </summary>
        public string LastSyncBody(string deviceId)
        {
            string file = Path.Combine(StateDirectory, "sync-" + deviceId + ".json");
            return File.Exists(file) ? File.ReadAllText(file) : string.Empty;
        }

        public void Dispose()
        {
            if (!_process.HasExited)
            {
                _process.Kill();
            }
            _process.WaitForExit();
        }
    }

    /// <summary>
    /// The plug-in as the example host loads it: an AnyConnectAPI in a working directory of its
    /// own, with the host's callback printing into Output.
    /// </summary>
    public class PluginRun : IDisposable
    {
        public readonly string WorkingDirectory;
        public readonly string DataDirectory;
        public readonly AnyConnectAPI Api = new AnyConnectAPI();
        private readonly StringWriter _output = new StringWriter();
        private readonly TextWriter _synchronizedOutput;

        public const string OrgInfo = "{\"organizationId\":\"1234567\",\"userId\":\"7654321\",\"fingerprint\":\"0123456789abcdef0123456789abcdef\"}";

        public static string NewFolder()
        {
            string dir = Path.Combine(Path.GetTempPath(), "core-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static bool WaitFor(Func<bool> condition, int seconds = 30)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.Elapsed.TotalSeconds > seconds)
                {
                    return false;
                }
                Thread.Sleep(100);
            }
            return true;
        }

        /// <param name="orgInfo">OrgInfo.json's text, or null for none.</param>
        /// <param name="flags">Flag files to put into data/ (DNS and IP protection are kept off
        /// unless the test names its own).</param>
        public PluginRun(string orgInfo = OrgInfo, params string[] flags)
        {
            WorkingDirectory = NewFolder();
            DataDirectory = Path.Combine(WorkingDirectory, "data");
            if (orgInfo != null)
            {
                File.WriteAllText(Path.Combine(WorkingDirectory, "OrgInfo.json"), orgInfo);
            }
            Directory.CreateDirectory(DataDirectory);
            _synchronizedOutput = TextWriter.Synchronized(_output);
            foreach (string flag in flags.Length > 0 ? flags : new[] { "Disable4", "Disable6", "ForceIpBlockOff" })
            {
                File.WriteAllText(Path.Combine(DataDirectory, flag), string.Empty);
            }
            Api.Init(Path.GetDirectoryName(typeof(AnyConnectAPI).Assembly.Location), WorkingDirectory, "5.0.0", "test-device",
                new Host.Program(_synchronizedOutput));
        }

        public string Output
        {
            get { lock (_synchronizedOutput) { return _output.ToString(); } }
        }

        public bool WaitForOutput(string text, int seconds = 30)
        {
            return WaitFor(() => Output.Contains(text), seconds);
        }

        public string DataFile(string name)
        {
            string file = Path.Combine(DataDirectory, name);
            return File.Exists(file) ? File.ReadAllText(file) : string.Empty;
        }

        public string DeviceId
        {
            get { return JSONHandler.Deserialize<ConfigData>(DataFile("Config.json")).DeviceId; }
        }

        public void Dispose()
        {
            Api.Uninit();
        }
    }
}
