using System.Diagnostics;

namespace Core
{
    /// <summary>
    /// An "su" telemetry record with the process id, written when the service starts.
    /// </summary>
    public class ServiceUpTelemetry : Telemetry
    {
        public override string ToString()
        {
            return FormatRecord("su", Process.GetCurrentProcess().Id);
        }
    }
}
