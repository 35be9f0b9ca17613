using System.Runtime.Serialization;

namespace Core
{
    /// <summary>
    /// Status handed out by IErcStatusDataMonitor.
    /// </summary>
    [DataContract]
    public class ErcStatusData
    {
        public enum IPProtectionStatus
        {
            Disabled,
            OK,
            OKNoConnection,
            Warning,
            Error
        }
    }
}
