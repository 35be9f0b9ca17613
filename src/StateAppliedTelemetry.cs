using System.Diagnostics;
using System.Threading;

namespace Core
{
    /// <summary>
    /// An "sc" telemetry record for a change of DNS protection state. It begins like the initial
    /// "sa" record (state, process id, thread id) and adds the former state, the probe results
    /// that led to the change as 1 or 0, the probe group id and a free-text comment.
    /// </summary>
    public class StateAppliedTelemetry : StateTelemetry
    {
        public readonly ErcState state;
        public readonly ErcState formerState;
        public readonly bool behindVa;
        public readonly bool onTrustedNetwork;
        public readonly bool pririRenResponded;
        public readonly bool pririRenRespondedEncrypted;
        public readonly int probeGroupId;

        public StateAppliedTelemetry(DnsRunState current, DnsRunState former, bool behindVa, bool onTrustedNetwork,
            bool pririRenResponded, bool pririRenRespondedEncrypted, int probeGroupId)
        {
            state = RunStateToErcState(current);
            formerState = RunStateToErcState(former);
            this.behindVa = behindVa;
            this.onTrustedNetwork = onTrustedNetwork;
            this.pririRenResponded = pririRenResponded;
            this.pririRenRespondedEncrypted = pririRenRespondedEncrypted;
            this.probeGroupId = probeGroupId;
        }

        public override string ToString()
        {
            return ToString(null);
        }

        /// <param name="comments">Any comments about why the state changed.</param>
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

            return FormatRecord("sc",
                (int)state,
                Process.GetCurrentProcess().Id,
                Thread.CurrentThread.ManagedThreadId,
                (int)formerState,
                (behindVa ? 1 : 0),
                (onTrustedNetwork ? 1 : 0),
                (pririRenResponded ? 1 : 0),
                (pririRenRespondedEncrypted ? 1 : 0),
                probeGroupId,
                comments);
        }
    }
}
