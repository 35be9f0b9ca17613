/*
 * Wraps another ILogging so that every line written through it carries a fixed prefix, while level
 * checks and BaseLogger pass straight through to the wrapped logger. Wrappers can be stacked, and
 * the innermost prefix ends up first: an outer "A: " around an inner "B: " hands "A: text" to the
 * inner wrapper, which logs "B: A: text".
 */
namespace Core
{
    /// <summary>
    /// ILogging decorator that puts a fixed prefix (e.g. "Transport: ") before every line it
    /// hands to the logger it wraps.
    /// </summary>
    public class LogWrapper : ILogging
    {
        private readonly ILogging _logger;
        private readonly string _prefix;

        public LogWrapper(ILogging logger, string prefix)
        {
            _logger = logger;
            _prefix = prefix ?? string.Empty;
        }

        /// <summary>
        /// The logger this one wraps.
        /// </summary>
        public ILogging RawLogger
        {
            // This is the logger wrapped directly, which may itself be a LogWrapper, unlike
            // BaseLogger, which resolves to the end of the chain.
            get { return _logger; }
        }

        /// <summary>
        /// The prefix is joined to the format string rather than to the formatted text, so any
        /// braces in it are read as format items; data is passed on untouched.
        /// </summary>
        public void LogFatal(string formatString, params object[] data) { _logger.LogFatal(_prefix + formatString, data); }
        public void LogError(string formatString, params object[] data) { _logger.LogError(_prefix + formatString, data); }
        public void LogWarn(string formatString, params object[] data) { _logger.LogWarn(_prefix + formatString, data); }
        public void LogNotice(string formatString, params object[] data) { _logger.LogNotice(_prefix + formatString, data); }
        public void LogInfo(string formatString, params object[] data) { _logger.LogInfo(_prefix + formatString, data); }
        public void LogDebug(string formatString, params object[] data) { _logger.LogDebug(_prefix + formatString, data); }
        public void LogTrace(string formatString, params object[] data) { _logger.LogTrace(_prefix + formatString, data); }
        public void LogVerbose(string formatString, params object[] data) { _logger.LogVerbose(_prefix + formatString, data); }

        /// <summary>
        /// Level checks are forwarded as they are, so a wrapper never enables or hides a level of
        /// its own.
        /// </summary>
        public bool LoggingFatal() { return _logger.LoggingFatal(); }
        public bool LoggingError() { return _logger.LoggingError(); }
        public bool LoggingWarn() { return _logger.LoggingWarn(); }
        public bool LoggingNotice() { return _logger.LoggingNotice(); }
        public bool LoggingInfo() { return _logger.LoggingInfo(); }
        public bool LoggingDebug() { return _logger.LoggingDebug(); }
        public bool LoggingTrace() { return _logger.LoggingTrace(); }
        public bool LoggingVerbose() { return _logger.LoggingVerbose(); }

        /// <summary>
        /// Forwarding to the wrapped logger's BaseLogger, not returning _logger, lets a chain of
        /// wrappers reach the innermost logger, which for Logging is that Logging object.
        /// </summary>
        public ILogging BaseLogger()
        {
            return _logger.BaseLogger();
        }
    }
}
