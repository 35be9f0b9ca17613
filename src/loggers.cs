namespace Core
{
    /// <summary>
    /// Basic log-appender interface implemented by a class which manages the writing of log lines to some destination.
    /// <see cref="ILogger"/>
    /// </summary>
    public interface ILogAppender : System.IDisposable
    {
        /// <summary>
        /// Appends or othewise handles recieving a log entry at the indicated severity. Severity
        /// is provided by <param name="level"/>.
        /// </summary>
        /// <param name="level">severity of the log line</param>
        /// <param name="line">the already formatted log line to write</param>
        void Log(LogType level, string line);
    }

    /// <summary>
    /// Main log-service interface.
    /// </summary>
    public interface ILogger : ILogging, System.IDisposable
    {

        /// Logs a line. This would usually be a direct log of something known to be trouble;
        /// LogData/LogWarning/LogInfo/LogError are prefered over direct use of this method.
        /// <param name="type">The severity of the log line</param>
        /// <param name="sData">The log entry. Any file, string, or other data needed is passed in via using the Format argument of <see cref="Log.Log"/></param>
        /// <see cref="LogInfo"/>, <see cref="LogData"/>, <see cref="LogWarning"/>, <see cref="LogError"/>
        void Log(LogType type, string sData);

        /// Retrieves the currently reported log verbosity. <see cref="SetLogVerbosity"/>
        /// <returns>The LogType is returned based on the log verbosity of the set log services</returns>
        LogType GetLogType();

        /// Retrieves the currently reported log verbosity for beacon logs. <see cref="SetLogVerbosity"/>
        /// <returns>The LogType is returned based on the log verbosity of the set beacon-log services</returns>
        LogType GetBeaconLogType();

        /// Sets a log verbosity. Tags with this LogType level or more sever will be written, less severe tags will
        /// be discarded rather than written to logs.
        /// <param name="level">Verbosity for system logs.</param>
        void SetLogging(LogType level);

        /// Sets a log verbosity. Tags with this LogType level or more sever will be written, less severe tags will
        /// be discarded rather than written to logs.
        /// <param name="level">Verbosity for beacon logs.</param>
        void SetBeaconLogging(LogType level);

        /// <summary>
        /// Forces a roll of the logs regardless of the size exceeded logic
        /// </summary>
        void ForceRollAll();

        /// <summary>
        /// Get a snapshot of the rolled logs that should be posted to the
        /// service via beacon logs. Note that there is other logic outside of the
        /// log class that determines if this should be done. This class only deals
        /// with serializing and bundling the non ignored files that are rolled versions.
        /// </summary>
        /// <returns></returns>
        string[] GetRolledBeaconLogs();


        /// <summary>
        /// Calculate the log bytes used up for a snapshot of the logs on disk
        /// </summary>
        /// <returns>The total bytes used by the rolled log files checked in at the most recent log write</returns>
        ulong CalculateLogBytesUsed();
    }
}
