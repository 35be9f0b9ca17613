/*
 * Holds a single static, publicly writable logger reference shared across the process.
 */
namespace Core
{
    public static class TransportGlobals
    {
        public static Core.ILogging transportLogger;
    }
}
