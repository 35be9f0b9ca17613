/*
 * Sends each log call to two independent Logger instances, a main one at INFO and a beacon one
 * that starts OFF, each with its own level. The main logger can get a rotating file in the working
 * directory and a debug console appender. The beacon logger can get a rotating file of the same
 * name in a beacon-logs subfolder. The level checks report a level as enabled when either logger
 * has it enabled. File rotation, the listing of beacon log files and the byte count all act only
 * on the appenders the constructor actually created.
 */
using System;
using System.IO;

namespace Core
{
    /// <summary>
    /// The plug-in's logger: a Logger writing to a rotating log file named after the logger in
    /// the working directory, plus a second Logger, with its own level, for the beacon log in
    /// the beacon-logs folder beneath it. Beacon logging starts OFF.
    /// </summary>
    public class Logging : ILogger
    {
        /// <summary>
        /// 5 MiB, that is 5,242,880 bytes, for each log file.
        /// </summary>
        private const uint MaxLogFileSize = 5 * 1024 * 1024;
        private const uint MaxLogFiles = 5;

        /// <summary>
        /// Both loggers exist even when no appender is added to them, so every Log call can reach
        /// both without null checks.
        /// </summary>
        private readonly Logger _logger = new Logger();
        private readonly Logger _beaconLogger = new Logger();
        /// <summary>
        /// These stay null when the matching constructor flag is false, and every method that uses
        /// them checks for that.
        /// </summary>
        private readonly RotatingFileLogAppender _fileAppender;
        private readonly RotatingFileLogAppender _beaconAppender;
        private readonly string _logFileName;

        public Logging(string name, string workingDirectory, bool logToFile, bool beaconLogging, bool debugConsole)
        {
            _logFileName = name + ".log";
            _logger.LogLevel = LogType.INFO;
            _beaconLogger.LogLevel = LogType.OFF;

            if (logToFile)
            {
                _fileAppender = new RotatingFileLogAppender(workingDirectory, _logFileName, MaxLogFileSize, 0, MaxLogFiles);
                _logger.AddAppender(_fileAppender);
            }

            if (beaconLogging)
            {
                // The beacon file keeps the same file name as the main log but lives in its own
                // folder, so the two rotations never touch each other's files.
                _beaconAppender = new RotatingFileLogAppender(Path.Combine(workingDirectory, "beacon-logs"), _logFileName, MaxLogFileSize, 0, MaxLogFiles);
                _beaconLogger.AddAppender(_beaconAppender);
            }

            if (debugConsole)
            {
                // Only the main logger gets console output; beacon lines go only to their file.
                _logger.AddAppender(new DebugConsoleAppender());
            }
        }

        /// <summary>
        /// Maps a level name sent by the policy ("debug", "INFO", ...) to its LogType. A name that
        /// is not a LogType gives INFO.
        /// </summary>
        public static LogType GetLogTypeFromString(string level)
        {
            LogType result;
            // Trim and ignoreCase let " debug " parse as DEBUG. IsDefined is needed because
            // TryParse also accepts numeric text: "42" parses to the value 42, which is not a
            // named LogType, so the method returns INFO. A null name also gives INFO.
            if (level != null && Enum.TryParse(level.Trim(), true, out result) && Enum.IsDefined(typeof(LogType), result))
            {
                return result;
            }

            return LogType.INFO;
        }

        public void Log(LogType type, string sData)
        {
            _logger.Log(type, sData);
            _beaconLogger.Log(type, sData);
        }

        private void Log(LogType type, string formatString, object[] data)
        {
            _logger.Log(type, formatString, data);
            _beaconLogger.Log(type, formatString, data);
        }

        private bool IsLogging(LogType type)
        {
            // A level counts as enabled if either logger wants it, so with the main logger at INFO
            // and the beacon logger at DEBUG, LoggingDebug is true.
            return _logger.LevelIsEnabled(type) || _beaconLogger.LevelIsEnabled(type);
        }

        public void LogFatal(string formatString, params object[] data) { Log(LogType.FATAL, formatString, data); }
        public void LogError(string formatString, params object[] data) { Log(LogType.ERROR, formatString, data); }
        public void LogWarn(string formatString, params object[] data) { Log(LogType.WARN, formatString, data); }
        public void LogNotice(string formatString, params object[] data) { Log(LogType.NOTICE, formatString, data); }
        public void LogInfo(string formatString, params object[] data) { Log(LogType.INFO, formatString, data); }
        public void LogDebug(string formatString, params object[] data) { Log(LogType.DEBUG, formatString, data); }
        public void LogTrace(string formatString, params object[] data) { Log(LogType.TRACE, formatString, data); }
        public void LogVerbose(string formatString, params object[] data) { Log(LogType.VERBOSE, formatString, data); }

        public bool LoggingFatal() { return IsLogging(LogType.FATAL); }
        public bool LoggingError() { return IsLogging(LogType.ERROR); }
        public bool LoggingWarn() { return IsLogging(LogType.WARN); }
        public bool LoggingNotice() { return IsLogging(LogType.NOTICE); }
        public bool LoggingInfo() { return IsLogging(LogType.INFO); }
        public bool LoggingDebug() { return IsLogging(LogType.DEBUG); }
        public bool LoggingTrace() { return IsLogging(LogType.TRACE); }
        public bool LoggingVerbose() { return IsLogging(LogType.VERBOSE); }

        public ILogging BaseLogger()
        {
            return this;
        }

        public LogType GetLogType()
        {
            return _logger.LogLevel;
        }

        public LogType GetBeaconLogType()
        {
            return _beaconLogger.LogLevel;
        }

        public void SetLogging(LogType level)
        {
            // Only the main logger's level changes; the beacon level is set separately through
            // SetBeaconLogging.
            _logger.LogLevel = level;
        }

        public void SetBeaconLogging(LogType level)
        {
            _beaconLogger.LogLevel = level;
        }

        public void ForceRollAll()
        {
            if (_fileAppender != null)
            {
                _fileAppender.ForceFileRotation();
            }

            if (_beaconAppender != null)
            {
                _beaconAppender.ForceFileRotation();
            }
        }

        public string[] GetRolledBeaconLogs()
        {
            if (_beaconAppender == null)
            {
                // With no beacon appender there is nothing to list, so an empty array is returned
                // instead of searching a folder.
                return new string[0];
            }

            // The pattern is the log file name followed by ".*". For a logger named "Plugin" that
            // is "Plugin.log.*" in the beacon appender's directory.
            return Directory.GetFiles(_beaconAppender.LoggingDirectory, _logFileName + ".*");
        }

        public ulong CalculateLogBytesUsed()
        {
            // The total is 0 when neither appender was created.
            ulong total = 0;

            if (_fileAppender != null)
            {
                total += _fileAppender.GetLogSize(true);
            }

            if (_beaconAppender != null)
            {
                total += _beaconAppender.GetLogSize(true);
            }

            return total;
        }

        public void Dispose()
        {
            _logger.Dispose();
            _beaconLogger.Dispose();
        }
    }
}
