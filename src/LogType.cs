/*
 * Log levels numbered 0 to 10, with ALL, OFF and ALWAYS after VERBOSE.
 */
namespace Core
{
    public enum LogType
    {
        FATAL = 0,
        ERROR = 1,
        WARN = 2,
        NOTICE = 3,
        INFO = 4,
        DEBUG = 5,
        TRACE = 6,
        VERBOSE = 7,
        ALL = 8,
        OFF = 9,
        ALWAYS = 10
    }
}
