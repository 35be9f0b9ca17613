using System;
using System.Globalization;
using System.Text;

namespace Core
{
    /// <summary>
    /// Base of every telemetry record. A record is one line: a short tag followed by its fields,
    /// all joined by a horizontal tab. TelemetryLogging ends each record with a vertical tab, so
    /// neither character may appear inside a field.
    /// </summary>
    public abstract class Telemetry
    {
        private const char FieldSeparator = '\t';

        /// <summary>
        /// The time, in UTC, at which the record was created.
        /// </summary>
        public DateTime Timestamp { get; }

        protected Telemetry()
        {
            Timestamp = DateTime.UtcNow;
        }

        protected static bool ContainsFieldSeparator(string str)
        {
            return null != str && str.IndexOf(FieldSeparator) >= 0;
        }

        /// <summary>
        /// Joins the tag and the fields with the field separator. A null field becomes an empty
        /// field, and numbers are written with the invariant culture.
        /// </summary>
        protected static string FormatRecord(string tag, params object[] fields)
        {
            StringBuilder sb = new StringBuilder(tag);
            foreach (object field in fields)
            {
                sb.Append(FieldSeparator).Append(Convert.ToString(field, CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }
    }

    /// <summary>
    /// Base of the records that carry a DNS protection state, written as an ErcState number.
    /// </summary>
    public abstract class StateTelemetry : Telemetry
    {
        /// <summary>
        /// ErcState has DnsRunState's numbers; a run state it lacks counts as Reserved.
        /// </summary>
        protected static ErcState RunStateToErcState(DnsRunState runState)
        {
            return Enum.IsDefined(typeof(ErcState), (int)runState) ? (ErcState)(int)runState : ErcState.Reserved;
        }
    }

    /// <summary>
    /// The state numbers written into telemetry records. They match DnsRunState's numbers,
    /// including the gap at 6 and 7, and must not be changed.
    /// </summary>
    public enum ErcState
    {
        Reserved = 0,
        FailOpen = 1,
        Protected = 2,
        Encrypted = 3,
        BehindVA = 4,
        BehindNetwork = 5,
        TrustedCustomerNetwork = 8,
        CalranexTrustedNetwork = 9,
        DisabledDueToACVpn = 10,
    }
}
