/*
 * Runs an external diagnostic tool on a background thread when a policy asks for it, then uploads
 * the tool's output file. ApplyPolicyAndProfile keeps at most one such thread alive. The thread
 * calls RunDiagnostic, which has a ten-minute limit. If that returns false, the thread appends a
 * failure note to the same file, and it uploads the file in either case. Stop waits for a running
 * thread, and Start does nothing.
 */
using System;
using System.Reflection;
using System.IO;

namespace Core
{
    public class DiagnosticsRunner
    {
        private Logging _logger;
        private string _workingDirectory;
        private OrgInfoData _orgInfo;
        private ConfigData _config;
        private System.Threading.Thread _diagnosticThread;

        public DiagnosticsRunner(Logging logger, string workingDir, AssetSync assetSync, OrgInfoData orgInfo, ConfigData config)
        {
            _logger = logger;
            _workingDirectory = workingDir;
            _diagnosticThread = null;
            _orgInfo = orgInfo;
            _config = config;
        }

        public void ApplyPolicyAndProfile(SyncResponseData policy, RoamingDeviceProfileResponseData profile, bool newlyProvisionnedProfile)
        {
            // Without policy, org info or config, no diagnostic is started and nothing is logged.
            if (policy == null || _orgInfo == null || _config == null)
            {
                return;
            }
            var running = policy.RunDiagnostic;
            var domain = policy.RunDiagnosticDomain;

            // A new thread starts only if none was made yet or the last one has finished. A
            // request that arrives while a run is still going is logged and dropped, not queued.
            if (running && (_diagnosticThread == null || !_diagnosticThread.IsAlive))
            {
                _logger.LogInfo("Running Diagnostic");
                _diagnosticThread = new System.Threading.Thread(delegate()
                    {
                        // The file goes to working directory\beacon-logs\diagnostic under a random
                        // name, so each run writes its own file.
                        var outputFile = Path.Combine(Path.Combine(Path.Combine(_workingDirectory, "beacon-logs"), "diagnostic"), Path.GetRandomFileName());
                        if (!RunDiagnostic(outputFile, domain))
                        {
                            var msg = "Diagnostic failed to run (timed out)";
                            _logger.LogDebug(msg);
                            using (var diagnosticLog = new StreamWriter(outputFile, true))
                            {
                                diagnosticLog.WriteLine(msg);
                            }
                        }
                        // The upload runs whether or not the tool finished. After a timeout or a
                        // missing tool, the file may hold only the failure line.
                        Beacon.SendLog(_logger, _orgInfo.OrganizationId, _config.DeviceId, policy.BeaconConfig.APIUrl, "diagnostic", outputFile);
                    });
                _diagnosticThread.Start();

            }
            else if( running && _diagnosticThread != null )
            {
                _logger.LogDebug("Diagnostic already running - will not start another");
            }
        }

        public void Start()
        {
        }

        public void Stop()
        {
            // Join has no timeout, so Stop can block for up to the tool's ten-minute limit plus
            // the upload.
            if (_diagnosticThread != null && _diagnosticThread.IsAlive) _diagnosticThread.Join();
        }

        /// <summary>
        /// Returns false when the assembly's directory is unknown, when the tool is not next to the
        /// assembly, or when the tool runs past ten minutes and is killed. Returns true whenever
        /// the tool exits in time, whatever its exit code.
        /// </summary>
        private bool RunDiagnostic(string outputFilePath, string domain)
        {
            var basedir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            if (basedir == null)
            {
                return false;
            }

            var toolPath = Path.Combine(basedir, "UmbrellaDiagnostic.exe");
            if (!File.Exists(toolPath))
            {
                _logger.LogInfo("could not find diagnostic tool {0}", toolPath);
                return false;
            }

            var p = new System.Diagnostics.Process();
            var args = string.Format("-s --output=\"{0}\"", outputFilePath);
            if (!string.IsNullOrEmpty(domain))
            {
                // Quotes and backslashes are removed so the domain stays inside its quoted
                // argument. For example, ` "a.com" ` becomes a.com.
                var safeDomain = domain.Trim().Replace("\"", string.Empty).Replace("\\", string.Empty);
                args += string.Format(" --domain=\"{0}\"", safeDomain);
            }
            // Standard output is redirected and read away unused, so the tool never blocks on a full
            // pipe.
            var info = new System.Diagnostics.ProcessStartInfo(toolPath, args) { UseShellExecute = false, RedirectStandardOutput = true };
            p.StartInfo = info;
            p.Start();
            p.BeginOutputReadLine();
            _logger.LogInfo("executing diagnostics: {0} {1}", toolPath, args);

            var success = p.WaitForExit(10 * 60 * 1000); // 10 minutes => 600000 milliseconds
            bool retval;
            if (success)
            {
                _logger.LogInfo("diagnostics completed");
                retval = true;
            }
            else
            {
                _logger.LogInfo("diagnostics tests timed out");
                retval = false;
                // A tool that times out is killed before Close releases the process object.
                p.Kill();
            }
            p.Close();
            return retval;
        }
    }
}
