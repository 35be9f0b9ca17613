using System;
using System.IO;

namespace Core
{
    /// <summary>
    /// A beacon: the folder, beneath the beacon-logs folder, that holds one kind of log for
    /// upload ("service", "probe"), and the upload of a log file to the URL the policy's
    /// beaconConfig names.
    /// </summary>
    public class Beacon
    {
        private readonly ILogging _logger;
        private TelemetryLogging _telemetryLogger;

        public Beacon(ILogging logger, string beaconDirectory, string workingDirectory, string name)
        {
            _logger = logger;
            BeaconDirectory = Path.Combine(beaconDirectory, name);
            Directory.CreateDirectory(BeaconDirectory);
        }

        public string BeaconDirectory { get; private set; }

        /// <summary>
        /// The telemetry log that writes its records into this beacon's folder.
        /// </summary>
        public void SetTelemetryLogger(TelemetryLogging telemetryLogger)
        {
            _telemetryLogger = telemetryLogger;
            _logger.LogDebug("beacon {0}: telemetry is written here", BeaconDirectory);
        }

        /// <summary>
        /// POSTs the file's text to apiUrl, naming the org, the device, the kind of log and the
        /// file in the query. Returns whether the service took it.
        /// </summary>
        public static bool SendLog(ILogging logger, string orgId, string deviceId, string apiUrl, string logType, string filePath)
        {
            string url = string.Format("{0}{1}orgId={2}&deviceId={3}&type={4}&name={5}",
                apiUrl,
                apiUrl.Contains("?") ? "&" : "?",
                Uri.EscapeDataString(orgId),
                Uri.EscapeDataString(deviceId),
                Uri.EscapeDataString(logType),
                Uri.EscapeDataString(Path.GetFileName(filePath)));
            string response;

            try
            {
                ITransport transport = Transport.ConstructTransport(logger, "Beacon: ");
                if (transport.SendWebPOST(url, false, File.ReadAllText(filePath), out response))
                {
                    logger.LogInfo("{0} log {1} sent", logType, filePath);
                    return true;
                }
            }
            catch (Exception e)
            {
                response = e.Message;
            }

            logger.LogError("sending {0} log {1} to {2} failed: {3}", logType, filePath, apiUrl, response);
            return false;
        }
    }
}
