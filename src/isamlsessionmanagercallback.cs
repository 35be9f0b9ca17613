/*
 * Callbacks SamlSessionManager raises outside its lock to report the host, the SAML state with
 * per-session infos, toasts and identity changes.
 */
namespace Core
{
    public interface ISamlSessionManagerCallback
    {
        void SamlHostChanged(string host);
        void SamlStateChanged(bool enabled, string orgId, SamlSessionInfo[] sessions);
        void SendSamlToast(uint desktopSessionId, int toastMessageId);
        void NotifySamlIdentityChanged();
    }
}
