/*
 * Handles telemetry settings and the sync response, and writes telemetry records to a rotating log
 * file. TelemetryLogging receives lines through Log and hands them to a single WorkThread. That
 * thread owns the open FileStream and does all opening, writing, rotation and closing, so the file
 * state needs no locking. StartLogging must run before lines are accepted, and StopLogging closes
 * the file and waits for the thread to finish. TelemetryConfig, swapped in through Reconfigure,
 * controls whether records are written at all. The two telemetry classes turn run events into
 * formatted records through their base class.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using System.Runtime.Serialization;
using System.Diagnostics;
using System.Collections.Generic;

namespace Core
{
#region TelemetryConfig
    /// <summary>
    /// Two switches: Write asks for local records, and Send asks for uploads. Both default to
    /// false.
    /// </summary>
    [DataContract]
    public class TelemetryConfig
    {
        public TelemetryConfig()
        {
            Send = false;
            Write = false;
        }

        /// <summary>
        /// The argument order is the reverse of the property order: the first argument sets Write,
        /// the second sets Send.
        /// </summary>
        public TelemetryConfig(bool writeToFile, bool enableUpload)
        {
            Send = enableUpload;
            Write = writeToFile;
        }

        private bool _send;

        [DataMember(Name = "send")]
        public bool Send
        {
            get { return _send; }
            set { _send = value; }
        }

        private bool _write;

        [DataMember(Name = "write")]
        public bool Write
        {
            get { return _write; }
            set { _write = value; }
        }

        /// <summary>
        /// Sending implies writing, because uploads need the local records; so Send alone is enough
        /// to enable writing.
        /// </summary>
        public bool ShouldWrite
        {
            get { return _write || _send; }
        }

        public bool ShouldSend
        {
            get { return _send; }
        }

        /// <summary>
        /// Reads the config from a JSON file through Json.NET, which maps the "send" and "write"
        /// keys through the DataMember names. It returns null when the file is missing or cannot be
        /// read or parsed, so callers must handle null.
        /// </summary>
        public static TelemetryConfig ReadTelemetryConfig(string filename)
        {
            if (File.Exists(filename) == true)
            {
                try
                {
                    return JsonConvert.DeserializeObject<TelemetryConfig>(File.ReadAllText(filename));
                }
                catch (Exception)
                {
                    // Something is fishy with this file. Return null.
                }
            }

            return null;
        }
    }
#endregion

#region SyncResponseData
    /// <summary>
    /// Settings returned by a sync, mapped by their DataMember JSON keys. A key that is absent
    /// leaves its member at the type's default, except for the two DNS switches set in
    /// OnDeserializing.
    /// </summary>
    [DataContract]
    public class SyncResponseData
    {
        [DataMember(Name = "upgradeWhenReady")]
        public bool UpgradeWhenReady { get; set; }

        [DataMember(Name = "manifestUrl")]
        public string ManifestUrl { get; set; }

        [DataMember(Name = "downloadPath")]
        public string DownloadPath { get; set; }

        [DataMember(Name = "downloadInterval")]
        public double DownloadInterval { get; set; }

        [DataMember(Name = "syncInterval")]
        public double SyncInterval { get; set; }

        [DataMember(Name = "displayName")]
        public string DisplayName{ get; set; }

        [DataMember(Name = "supportEmail")]
        public string SupportEmail { get; set; }

        [DataMember(Name = "whitelist")]
        public List<string> Whitelist { get; set; }

        [DataMember(Name = "networkDisable")]
        public bool NetworkDisable { get; set; }

        [DataMember(Name = "statLogging")]
        public string StatLogging { get; set; }

        [DataMember(Name = "bundleId")]
        public string BundleId { get; set; }

        [DataMember(Name = "ipSyncHost")]
        public string IpSyncHost { get; set; }

        [DataMember(Name = "syncHost")]
        public string ApiSyncHost { get; set; }

        [DataMember(Name = "enableDns6")]
        public bool EnabledDns6 { get; set; }

        /**
         * If missing, coerce to "true".
         */
        [DataMember(Name = "enableDns4")]
        public bool EnabledDns4 { get; set; }

        [DataMember(Name = "ipFilteringEnabled")]
        public bool IpFilteringEnabled { get; set; }

        [DataMember(Name = "ipKillSwitch")]
        public int IpKillSwitch { get; set; }

        [DataMember(Name = "ipFilteringLocalOnly")]
        public bool IpFilteringLocalOnly { get; set; }

        [DataMember(Name = "beaconConfig")]
        public BeaconConfig BeaconConfig { get; set; }

        [DataMember(Name = "runDiagnostic")]
        public bool RunDiagnostic { get; set; }

        [DataMember(Name = "runDiagnosticDomain")]
        public string RunDiagnosticDomain { get; set; }

        [DataMember(Name = "logLevel")]
        public string LogLevel { get; set; }

        [DataMember(Name = "telemetryConfig")]
        public TelemetryConfig TelemetryConfig { get; set; }

        [DataMember(Name = "enableIPv4IPv6SingleDualStackDNS")]
        public DnsNetworkStackOption EnableIPv4IPv6SingleDualStackDNS { get; set; }

        [DataMember(Name = "customerNetworkProbeName")]
        public string CustomerNetworkProbeName { get; set; }

        [DataMember(Name = "customerNetworkProbeNoRecurse")]
        public bool CustomerNetworkProbeNoRecurse { get; set; }

        [DataMember(Name = "respectCalranexTND")]
        public bool RespectCalranexTnd { get; set; }

        [DataMember(Name = "disableWithACVpnFullTunnel")]
        public bool DisableOnACVpn { get; set; }

        [DataMember(Name = "enableIdentity")]
        public bool EnableIdentity { get; set; }

        [DataMember(Name = "orgInfo")]
        public OrgInfoData OrgInfo { get; set; }

        [DataMember(Name = "dnsTimeoutOverrideSeconds")]
        public int DnsTimeoutOverrideSeconds { get; set; }

        [DataMember(Name = "useLegacyBindingOrder")]
        public bool UseLegacyBindingOrder { get; set; }

        [DataMember(Name = "ercRecoveryOptions")]
        public UInt32 ErcRecoveryOptions { get; set; }

        [DataMember(Name = "ignoreVA")]
        public bool IgnoreVA { get; set; }

        [DataMember(Name = "swgDeviceConfig")]
        public string SwgDeviceConfig { get; set; }

        [DataMember(Name = "swgOrgConfig")]
        public string SwgOrgConfig { get; set; }

        [DataMember(Name = "swgCommonConfig")]
        public string SwgCommonConfig { get; set; }

        [DataMember(Name = "swgIsLicensed")]
        public bool SwgIsLicensed { get; set; }

        [DataMember(Name = "forceProbeType")]
        public string ForceProbeType { get; set; }

        [DataMember(Name = "useOriginalDNSCryptProxy")]
        public bool UseOriginalDNSCryptProxy { get; set; }

        [DataMember(Name = "quickProtection")]
        public bool QuickProtection { get; set; }

        // Helper function to initialize variables before
        // desrialization occurs
        [OnDeserializing]
        private void OnDeserializing(StreamingContext context)
        {
            // default values for DNS. That is:
            // if they are missing, set them to true.
            EnabledDns4 = true;
            // Because these run before the payload is applied, an absent key leaves the switch
            // true, while an explicit false in the payload still overrides it.
            EnabledDns6 = true;
        }
    }
#endregion


    // <summary>
    // Tagging class that represents telemetry that isn't recorded because telemetry is disabled.
    // </summary>
    public class TelemetryDisabledTelemetry : Telemetry
    {
        /// <summary>
        /// With no comment supplied, the record is written with an empty comment field.
        /// </summary>
        public override string ToString()
        {
            return ToString(null);
        }
        /// <param name="comments">Any comments about why telemetry is disabled.</param>
        public string ToString(string comments)
        {
            // A comment that contains the field separator would break the record's layout, so it
            // is replaced by a fixed placeholder rather than escaped.
            if (null == comments)
            {
                comments = string.Empty;
            }
            else if (ContainsFieldSeparator(comments))
            {
                comments = "{contains field separator}";
            }

            // The record is tagged "td" and carries the current process id and the comment.
            return FormatRecord("td", Process.GetCurrentProcess().Id, comments);
        }
    }


    // <summary>
    // Telemetry data recorded at the start of each run.
    // </summary>
    public class TelemetryEnabledTelemetry : StateTelemetry
    {
        ///
        /// Helper function to format the time stamp
        /// Note that DateTime.ToString supports various formattings:
        /// https://msdn.microsoft.com/en-us/library/8kb3ddd4.aspx
        ///
        public string FormattedLocalTimestamp
        {
            // The year is printed with at least three digits, so a four-digit year keeps all four,
            // and zzz appends the local UTC offset in +hh:mm form.
            get { return localTimeStamp.ToString("yyy-MM-ddTHH':'mm':'sszzz"); }
        }

        public readonly DateTime localTimeStamp;

        public readonly ErcState state;

        /// <summary>
        /// Both the state and the timestamp are captured here, so the record describes the moment
        /// of construction, not the moment ToString is called.
        /// </summary>
        public TelemetryEnabledTelemetry(DnsRunState runState) : base()
        {
            state = RunStateToErcState(runState);
            localTimeStamp = DateTime.Now;
        }

        public override string ToString()
        {
            return ToString(null);
        }

        /// <param name="comments">Any comments about why the DNS proxy was started.</param>
        public string ToString(string comments)
        {
            if (null == comments)
            {
                comments = string.Empty;
            }
            else if (ContainsFieldSeparator(comments))
            {
                comments = "{contains field separator}";
            }

            // The record is tagged "te" and carries the process id, the numeric ErcState, the
            // local timestamp and the sanitized comment.
            return FormatRecord("te", Process.GetCurrentProcess().Id, (int)state, FormattedLocalTimestamp, comments);
        }
    }


    // <summary>
    // A class that logs telemetry information.
    // </summary>
    public class TelemetryLogging : ITelemetryLogging
    {
        /// <summary>
        /// Reverses the usual integer order so that a SortedDictionary built with it lists the
        /// highest rotation number first.
        /// </summary>
        private class Comparer : IComparer<int>
        {
            public int Compare(int x, int y)
            {
                return y - x;
            }
        }
        private readonly Comparer _comparer = new Comparer();
        /// <summary>
        /// Declared volatile so that a config swapped in by Reconfigure on one thread is seen by
        /// the threads that check WriteEnabled.
        /// </summary>
        private volatile TelemetryConfig _config = new TelemetryConfig();

        public TelemetryLogging(string directory, char recordSeparator, ILogging logger, long rotationSize, long maxRetentionDataSize)
        {
            _directory = directory;
            _recordSeparator = recordSeparator;
            _logFilePath = Path.Combine(directory, LogFileName);
            _logger = logger;
            _rotationSize = rotationSize;
            // The separator char is stored as its UTF-8 bytes, which can be more than one byte for
            // a character outside ASCII.
            _recordSeparatorBytes = Encoding.UTF8.GetBytes(string.Empty + recordSeparator);
            // This is the number of rotated files kept, rounded up: for example, a 10 MB retention
            // with 3 MB files gives ceil(3.33) = 4, so probe.log.0 to probe.log.3 are kept.
            _numberOfRotatedFiles =
            (int)Math.Ceiling((double)maxRetentionDataSize / rotationSize);
            _workThread = new WorkThread(logger, "Telemetry Logging Work Thread");
        }

        /// <summary>
        /// Writing is on if the current config asks to write or send, or if the EnableTelemetry
        /// flag is set, whichever config is in force.
        /// </summary>
        public bool WriteEnabled
        {
            get { return _config.ShouldWrite || Flags.GetFlags(_logger).EnableTelemetry; }
        }

        public bool SendEnabled
        {
            get { return _config.Send; }
        }

        /// <summary>
        /// Passing null resets to the defaults, with writing and sending both off, instead of
        /// storing a null config.
        /// </summary>
        public void Reconfigure(TelemetryConfig tconfig)
        {
            if (null == tconfig)
            {
                tconfig = new TelemetryConfig();
            }
            _config = tconfig;
        }

        public bool ContainsRecordSeparator(string str)
        {
            return str.Contains(string.Empty + _recordSeparator);
        }

        /// <summary>
        /// Opening the file is scheduled as the thread's start task, so it happens on the worker
        /// thread before any queued write.
        /// </summary>
        public void StartLogging()
        {
            _workThread.Start(OpenLogFileScheduled);
        }

        /// <summary>
        /// The close runs as the stop task; Join then blocks the caller until the worker thread has
        /// ended.
        /// </summary>
        public void StopLogging()
        {
            _workThread.Stop(CloseLogFileScheduled);
            _workThread.Join();
        }

        /// <summary>
        /// Lines are dropped without a message when writing is off or the worker is not running. A
        /// line that contains the record separator is dropped with an error, because it would split
        /// into two records in the file.
        /// </summary>
        public void Log(string probeLine)
        {
            if (!WriteEnabled)
            {
                return;
            }

            if (ContainsRecordSeparator(probeLine))
            {
                _logger.LogError("telemetry log line contains a record separator: [{0}]", probeLine);
                return;
            }

            if (_workThread.IsAlive)
            {
                _workThread.ScheduleTask(() => LogScheduled(probeLine), "log", false);
            }
        }

        /// <summary>
        /// Lists every file in the telemetry directory, including the probe.log that is still being
        /// written.
        /// </summary>
        public string[] ListPendingFiles()
        {
            return Directory.GetFiles(_directory);
        }

        /// <summary>
        /// Runs on the worker thread. _shouldOpen is set before the attempt, so if opening fails,
        /// later writes in LogScheduled try again. FileMode.Append creates the file if it is
        /// missing and positions writes at its end.
        /// </summary>
        private void OpenLogFileScheduled()
        {
            try
            {
                _shouldOpen = true;
                _scheduledFileInfo = new FileInfo(_logFilePath);
                _scheduledStream = new FileStream(_logFilePath, FileMode.Append);
            }
            catch (Exception e)
            {
                _logger.LogError("Exception while opening probe log: {0}", e.Message);
                _logger.LogDebug("{0}", e.StackTrace);
                _scheduledStream = null;
                _scheduledFileInfo = null;
            }
        }

        /// <summary>
        /// Clearing _shouldOpen stops LogScheduled from reopening the file after a stop. The
        /// finally block clears both references even if Close throws.
        /// </summary>
        private void CloseLogFileScheduled()
        {
            try
            {
                _shouldOpen = false;
                _scheduledStream.Close();
            }
            catch (Exception e)
            {
                _logger.LogError("Exception while closing probe log: {0}", e);
            }
            finally
            {
                _scheduledStream = null;
                _scheduledFileInfo = null;
            }
        }

        /// <summary>
        /// Writes one line plus the separator on the worker thread, rotating the file first if the
        /// line would reach the size limit.
        /// </summary>
        private void LogScheduled(string probeLine)
        {
            if (null == _scheduledFileInfo || null == _scheduledStream)
            {
                // worker thread will attempt to open the file if it needs to
                // we're expecting that the error has been logged, so just return.
                if (_shouldOpen)
                    OpenLogFileScheduled();
            }

            // If the file is still not open after the retry, the line is discarded.
            if (null == _scheduledFileInfo || null == _scheduledStream)
            {
                return;
            }

            try
            {
                long logfileSize = 0;

                // FileInfo caches the file's length, so it is refreshed before the size check.
                _scheduledFileInfo.Refresh();
                if (_scheduledFileInfo.Exists)
                {
                    logfileSize = _scheduledFileInfo.Length;
                }

                byte[] probeBytes = Encoding.UTF8.GetBytes(probeLine);
                // The check counts the line and its separator together: with a limit of 1000 and a
                // 990-byte file, an 8-byte line plus a 1-byte separator (999) is written as is,
                // while a 9-byte line (1000) rotates first.
                if (logfileSize + probeBytes.Length + _recordSeparatorBytes.Length >= _rotationSize)
                {
                    RotateScheduled();
                }
                // The write goes to whichever stream RotateScheduled reopened, so the line starts
                // the fresh probe.log. Flushing after each record keeps the on-disk size in step
                // with the next size check.
                _scheduledStream.Write(probeBytes, 0, probeBytes.Length);
                _scheduledStream.Write(_recordSeparatorBytes, 0, _recordSeparatorBytes.Length);
                _scheduledStream.Flush();
            }
            catch (Exception e)
            {
                _logger.LogError("Exception while writing probe log: {0}", e);
            }
        }

        /// <summary>
        /// Returns the numeric suffix of a rotated file name, for example 3 for "probe.log.3". It
        /// returns -1 for "probe.log" itself and for suffixes that do not parse as an integer, such
        /// as "probe.log.old".
        /// </summary>
        public int ExtractRotationNumber(string file)
        {
            string filename = Path.GetFileName(file);
            if (null == filename)
            {
                return -1;
            }

            if (!filename.StartsWith(LogFileName + '.'))
            {
                return -1;
            }

            int rotationNumber;
            if (!Int32.TryParse(filename.Substring(LogFileName.Length + 1), out rotationNumber))
            {
                return -1;
            }

            return rotationNumber;
        }

        /// <summary>
        /// Closes the current file, shifts each numbered copy up by one, moves probe.log to
        /// probe.log.0 and opens a fresh probe.log.
        /// </summary>
        private void RotateScheduled()
        {
            CloseLogFileScheduled();

            // Find out all the logs already rotated to 
            // determine the next version to rotate
            string[] files = Directory.GetFiles(_directory, LogFileName + ".*");
            // The reversed comparer makes the loop start at the highest number. Each move then
            // targets a name that was already moved or deleted, so no move collides with an
            // existing file.
            SortedDictionary<int, string> sortedFiles = new SortedDictionary<int, string>(_comparer);

            foreach (string file in files)
            {
                int rotateversion = ExtractRotationNumber(file);
                if (-1 != rotateversion)
                {
                    sortedFiles[rotateversion] = file;
                }
            }

            string file2 = null;
            try
            {
                // For example, with a limit of 4 and files .0 to .3: .3 is deleted because 4 >= 4,
                // then .2 becomes .3, .1 becomes .2 and .0 becomes .1.
                foreach (KeyValuePair<int, string> fversion in sortedFiles)
                {
                    file2 = fversion.Value;
                    string newname = _logFilePath + "." + (fversion.Key + 1);
                    if (fversion.Key + 1 >= _numberOfRotatedFiles)
                    {
                        File.Delete(file2);
                    }
                    else
                    {
                        File.Move(file2, newname);
                    }
                }
                File.Move(_logFilePath, _logFilePath + ".0");
            }
            catch (Exception e)
            {
                // On any failure, the remaining moves are skipped and file2 names the file being
                // handled when it failed. The log file is still reopened below.
                _logger.LogInfo("Exception while rotating file {0}; rotation aborted: {1}", file2, e);
            }
            OpenLogFileScheduled();
        }

        private const string LogFileName = "probe.log";
        private readonly string _directory;
        private readonly string _logFilePath;
        private readonly ILogging _logger;
        private readonly int _numberOfRotatedFiles;
        private readonly char _recordSeparator;
        private readonly byte[] _recordSeparatorBytes;
        private readonly long _rotationSize;
        private readonly WorkThread _workThread;
        /// <summary>
        /// These three fields are touched only on the worker thread, through the scheduled tasks.
        /// </summary>
        private FileInfo _scheduledFileInfo;
        private FileStream _scheduledStream;
        private bool _shouldOpen;
        }

        // <summary>
        // Utility class that traces when a context is entered and exited.
        // </summary>
        //
        // In normal usage, this class will be declared in a using statement.
        public class TraceContext : IDisposable
        {
            private readonly string _context;
            private readonly ILogging _logger;
            /// <summary>
            /// Logs the entry at construction and the exit in Dispose, so a using block brackets
            /// the code it encloses. A null logger turns both calls into no-ops.
            /// </summary>
            public TraceContext(ILogging logger, string context)
            {
                _logger = logger;
                _context = context;
                if (null != _logger)
                    _logger.LogTrace("Entering {0}", _context);
            }

            public void Dispose()
            {
                if (null != _logger)
                    _logger.LogTrace("Leaving {0}", _context);
            }
        }
    }
