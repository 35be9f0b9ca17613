/*
 * Holds the mutable state of one SAML identity binding plus a per-session status record; Clear
 * resets every field, returning the binding to None.
 */
namespace Core
{
    public enum SamlSessionState
    {
        None,
        Active,
        Suspended
    };

    public class SamlSession
    {
        public SamlSessionState State;
        public uint DesktopSessionId;
        public string WindowsSid;
        public string RawUpn;

        public void Clear()
        {
            State = SamlSessionState.None;
            DesktopSessionId = 0;
            WindowsSid = null;
            RawUpn = null;
        }
    }

    public class SamlSessionInfo
    {
        public uint SessionId;
        /// <summary>
        /// SamlSessionManager fills this with "none", "active", "suspended" or "blocked".
        /// </summary>
        public string State;
    }
}
