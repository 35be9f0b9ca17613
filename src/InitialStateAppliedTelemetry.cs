using System.Diagnostics;
using System.Threading;

namespace Core
{
    /// <summary>
    /// Telemetry record for the run state applied at startup, converted to an ErcState once when
    /// constructed.
    /// </summary>
    class InitialStateAppliedTelemetry : StateTelemetry
    {
        public readonly ErcState state;

        public InitialStateAppliedTelemetry(DnsRunState state)
        {
            this.state = RunStateToErcState(state);
        }

        /// <summary>
        /// The record carries the state as an integer plus the current process and managed thread
        /// ids.
        /// </summary>
        override public string ToString()
        {
            // identitifier for an initial state applied telemetry record. The tag "sa" stands for ercSA
            return FormatRecord("sa",
                (int)state,
                        Process.GetCurrentProcess().Id,
                        Thread.CurrentThread.ManagedThreadId);
        }
    }
}
