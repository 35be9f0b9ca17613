/*
 * Implements session listing and SID lookup on top of Win32TSManager, casting each native state
 * integer directly into DesktopSessionState.
 */
using System.Collections.Generic;
using System.Security.Principal;

namespace Core
{
    public class Win32SessionEnumerator : ISessionEnumerator
    {
        public List<DesktopSession> ListSessions()
        {
            var result = new List<DesktopSession>();
            foreach (var info in Win32TSManager.ListLocalSessions())
            {
                result.Add(new DesktopSession {
                    SessionId = info.SessionID,
                    State = (DesktopSessionState)info.State
                });
            }
            return result;
        }

        /// <summary>
        /// Returns null when the token query fails, the identity has no user, or anything throws,
        /// so callers cannot tell a failed lookup from an empty session. The identity is disposed
        /// before the token it was built from.
        /// </summary>
        public string GetSidForSession(int sessionId)
        {
            Win32SafeTokenHandle token = null;
            WindowsIdentity identity = null;
            try
            {
                if (!Win32TSManager.QueryUserToken(sessionId, out token))
                    return null;
                identity = new WindowsIdentity(token.DangerousGetHandle());
                return identity.User != null ? identity.User.ToString() : null;
            }
            catch {
                return null;
            }
            finally {
                identity?.Dispose();
                token?.Dispose();
            }
        }
    }
}
