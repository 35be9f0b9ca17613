/*
 * Defines a desktop session record of an id plus state, and an interface that lists sessions and
 * maps a session id to a SID string.
 */
using System.Collections.Generic;

namespace Core
{
    /// <summary>
    /// Win32SessionEnumerator casts native state integers straight into this enum, so member order
    /// fixes each numeric value.
    /// </summary>
    public enum DesktopSessionState
    {
        Active,
        Connected,
        ConnectQuery,
        Shadow,
        Disconnected,
        Idle,
        Listen,
        Reset,
        Down,
        Init
    }

    public struct DesktopSession
    {
        public int SessionId;
        public DesktopSessionState State;
    }

    public interface ISessionEnumerator
    {
        List<DesktopSession> ListSessions();
        string GetSidForSession(int sessionId);
    }
}
