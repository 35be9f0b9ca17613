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
    /// A stand-in from stubs/, run under mono as its own process; ready once it accepts TCP
    /// connections on the given address and port.
    /// </summary>
    public class StandIn : IDisposable
    {
        private readonly string _exe;
        private readonly string _arguments;
        private readonly string _address;
        private readonly int _port;
        private Process _process;
        private readonly System.Text.StringBuilder _log = new System.Text.StringBuilder();

        public StandIn(string exe, string arguments, string address, int port)
        {
            _exe = Path.Combine(Path.GetDirectoryName(typeof(StandIn).Assembly.Location), exe);
            _arguments = arguments;
            _address = address;
            _port = port;
            Start();
        }

        public void Start()
        {
            _process = Process.Start(new ProcessStartInfo("mono", "\"" + _exe + "\" " + _arguments)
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
                    using (new TcpClient(_address, _port)) { return true; }
                }
                catch (SocketException)
                {
                    return false;
                }
            }), _exe + " did not start: " + Log);
        }

        /// <summary>
        /// What the stand-in printed: a line a request.
        /// </summary>
        public string Log
        {
            get { lock (_log) { return _log.ToString(); } }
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
    /// The cloud service's stand-in (stubs/cloud) on 127.0.0.1, serving the policy a test gives.
    /// </summary>
    public class CloudStandIn : StandIn
    {
        public const int Port = 18181;
        public readonly string PolicyFile;
        public readonly string StateDirectory;

        public CloudStandIn(string policyJson) : this(PluginRun.NewFolder(), policyJson)
        {
        }

        private CloudStandIn(string dir, string policyJson)
            : base("Cloud.exe", string.Format("--port {0} --policy \"{1}\" --state \"{2}\"", Port, WritePolicy(dir, policyJson), Path.Combine(dir, "state")), "127.0.0.1", Port)
        {
            PolicyFile = Path.Combine(dir, "policy.json");
            StateDirectory = Path.Combine(dir, "state");
        }

        private static string WritePolicy(string dir, string policyJson)
        {
            File.WriteAllText(Path.Combine(dir, "policy.json"), policyJson);
            return Path.Combine(dir, "policy.json");
        }

        /// <summary>
        /// The last sync request body the stand-in kept for the device.
        /// </summary>
        public string LastSyncBody(string deviceId)
        {
            string file = Path.Combine(StateDirectory, "sync-" + deviceId + ".json");
            return File.Exists(file) ? File.ReadAllText(file) : string.Empty;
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

        /// <summary>
        /// Tests whose DNS queries must stay on this machine run inside the network stand-in.
        /// </summary>
        public static void RequireNetworkStandIn()
        {
            Assert.True(File.ReadAllText("/etc/resolv.conf").Contains("nameserver 192.0.2.53"),
                "this test runs inside the network stand-in: bash tests/run.sh");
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
