/*
 * Tracks one SAML identity bound to a Windows desktop session and decides whether it is Active,
 * Suspended or cleared from the number of distinct users in DNS-capable sessions. Enabling,
 * disabling, auth results and periodic evaluation each enumerate sessions outside the lock, update
 * _session and _enabled under _sessionLock, and then call the callback outside the lock with a
 * snapshot of per-session infos. More than one user suspends an active identity, no users clears
 * it, and a suspended identity resumes only when the single remaining user has the stored SID.
 */
using System;
using System.Collections.Generic;

namespace Core
{
    public class SamlSessionManager
    {
        private readonly ILogging _logger;
        private readonly ISamlSessionManagerCallback _cb;
        private readonly ISessionEnumerator _sessionEnumerator;
        private readonly string _orgId;

        /// <summary>
        /// False until OnSamlEnabled runs; while false, auth results and evaluations return early
        /// without touching _session.
        /// </summary>
        private bool _enabled;
        private readonly object _sessionLock = new object();
        /// <summary>
        /// Single binding shared by every method; read and written only while holding _sessionLock.
        /// </summary>
        private readonly SamlSession _session = new SamlSession();
        /// <summary>
        /// MinValue makes the first evaluation pass the debounce check.
        /// </summary>
        private DateTime _lastEvalTime = DateTime.MinValue;
        /// <summary>
        /// The timestamp is updated before the enabled check, so even an ignored call while
        /// disabled starts a new one-second window.
        /// </summary>
        private static readonly TimeSpan EvalDebounce = TimeSpan.FromSeconds(1);

        /// <summary>
        /// The callback is dereferenced right away to report the hostname; construction does not
        /// enable SAML.
        /// </summary>
        public SamlSessionManager(ILogging logger, string samlSPHostname,
            ISamlSessionManagerCallback callback,
            ISessionEnumerator sessionEnumerator,
            string orgId = null)
        {
            _logger = logger;
            _cb = callback;
            _sessionEnumerator = sessionEnumerator;
            _orgId = orgId;

            _cb.SamlHostChanged(samlSPHostname);
        }

        public string EffectiveUpn
        {
            // A suspended identity keeps RawUpn but reports null here; only Active exposes the
            // UPN.
            get { lock (_sessionLock) { return _session.State == SamlSessionState.Active ? _session.RawUpn : null; } }
        }

        /// <summary>
        /// Does not reset an existing binding; it only turns on processing, publishes infos and,
        /// when exactly one user can generate DNS, offers that user the identity.
        /// </summary>
        public void OnSamlEnabled()
        {
            var sessions = _sessionEnumerator.ListSessions();
            int dnsCount = CountDesktopUsersAbleToGenerateDns(sessions);
            bool hasNeedsSelection;
            uint needsSelectionSessionId = 0;
            SamlSessionInfo[] infos;

            lock (_sessionLock) {
                _enabled = true;
                infos = BuildSessionInfos(sessions);
                // Example: sessions 1 (Active) and 2 (Disconnected) both belong to SID A, so the
                // count is 1 and the toast goes to session 1, the first capable one.
                hasNeedsSelection = dnsCount == 1;
                if (dnsCount == 1) {
                    int capId = GetFirstDnsCapableSessionId(sessions);
                    needsSelectionSessionId = (uint)capId;
                }
            }

            _cb.SamlStateChanged(true, _orgId, infos);
            if (hasNeedsSelection) {
                _cb.SendSamlToast(needsSelectionSessionId, (int)ToastMessageCategory.IdentityNowAvailable);
            }
        }

        /// <summary>
        /// Suspended counts as active here, unlike HandleAuthClearance, so disabling always
        /// notifies identity listeners when any binding existed.
        /// </summary>
        public void OnSamlDisabled()
        {
            bool wasActive;
            lock (_sessionLock) {
                wasActive = _session.State == SamlSessionState.Active || _session.State == SamlSessionState.Suspended;
                _session.Clear();
                _enabled = false;
            }

            if (wasActive) {
                _cb.NotifySamlIdentityChanged();
            }

            // State false with an empty array and the IdentityDisabled toast to session 0 are sent
            // whatever the previous state was.
            _cb.SamlStateChanged(false, null, new SamlSessionInfo[0]);
            _cb.SendSamlToast(0, (int)ToastMessageCategory.IdentityDisabled);
        }

        /// <summary>
        /// A null or empty upn is treated as a clearance, and sessionId is then ignored.
        /// </summary>
        public void OnSamlAuthResult(uint sessionId, string upn)
        {
            if (!string.IsNullOrEmpty(upn)) {
                HandleAuthSuccess(sessionId, upn);
                return;
            }
            HandleAuthClearance();
        }

        /// <summary>
        /// Worked cases: Active with two users becomes Suspended and toasts session 0; Active with
        /// one user is unchanged; Suspended with one matching user resumes on that user's current
        /// session id; a different single user clears the binding and is offered the identity;
        /// Suspended with several users and None change nothing.
        /// </summary>
        public void EvaluateDesktopSessions()
        {
            var sessions = _sessionEnumerator.ListSessions();
            int dnsCount = CountDesktopUsersAbleToGenerateDns(sessions);
            string onlySid = null;
            int onlySessionId = 0;
            if (dnsCount == 1) {
                onlySid = GetSidForFirstDnsCapableSession(sessions);
                onlySessionId = GetFirstDnsCapableSessionId(sessions);
            }

            bool stateChanged = false;
            bool notifyIdentity = false;
            uint toastSessionId = 0;
            // -1 marks that no toast is sent; every ToastMessageCategory value is zero or more.
            int toastType = -1;
            SamlSessionInfo[] infos = null;

            lock (_sessionLock)
            {
                if ((DateTime.UtcNow - _lastEvalTime) < EvalDebounce) {
                    return;
                }
                _lastEvalTime = DateTime.UtcNow;

                if (!_enabled) {
                    return;
                }

                if (_session.State == SamlSessionState.Active)
                {
                    if (dnsCount > 1) {
                        _session.State = SamlSessionState.Suspended;
                        stateChanged = true;
                        notifyIdentity = true;
                        toastType = (int)ToastMessageCategory.IdentityNoLongerAvailable;
                    } else if (dnsCount == 0) {
                        _session.Clear();
                        stateChanged = true;
                        notifyIdentity = true;
                    }
                }
                else if (_session.State == SamlSessionState.Suspended)
                {
                    if (dnsCount == 1) {
                        // The resumed session id may differ from the stored one, for example after
                        // the same user signs in again in a new session.
                        if (onlySid == _session.WindowsSid) {
                            _session.State = SamlSessionState.Active;
                            _session.DesktopSessionId = (uint)onlySessionId;
                            stateChanged = true;
                            notifyIdentity = true;
                            toastSessionId = (uint)onlySessionId;
                            toastType = (int)ToastMessageCategory.IdentityResumed;
                        } else {
                            // A different user must authenticate themselves, so the old identity
                            // is dropped without an identity notification because it was not
                            // active.
                            _session.Clear();
                            stateChanged = true;
                            toastSessionId = (uint)onlySessionId;
                            toastType = (int)ToastMessageCategory.IdentityNowAvailable;
                        }
                    } else if (dnsCount == 0) {
                        _session.Clear();
                        stateChanged = true;
                    }
                }

                if (stateChanged) {
                    // Built inside the lock because BuildSessionInfos reads _session.
                    infos = BuildSessionInfos(sessions);
                }
            }

            // Order is state update, then identity change, then toast.
            if (stateChanged) {
                _cb.SamlStateChanged(true, _orgId, infos);
            }
            if (notifyIdentity) {
                _cb.NotifySamlIdentityChanged();
            }
            if (toastType >= 0) {
                _cb.SendSamlToast(toastSessionId, toastType);
            }
        }

        /// <summary>
        /// Overwrites any existing binding with the new session, SID and UPN. With more than one
        /// user the identity is stored but Suspended and session 0 gets a toast. With zero or one
        /// user it becomes Active at once.
        /// </summary>
        private void HandleAuthSuccess(uint sessionId, string upn)
        {
            var sessions = _sessionEnumerator.ListSessions();
            int dnsCount = CountDesktopUsersAbleToGenerateDns(sessions);
            string sid = _sessionEnumerator.GetSidForSession((int)sessionId);
            bool shouldActivate = false;
            int toastType = -1;
            SamlSessionInfo[] infos;

            lock (_sessionLock)
            {
                if (!_enabled) {
                    _logger.LogInfo("SAML auth result received but SAML is disabled, ignoring");
                    return;
                }

                _session.DesktopSessionId = sessionId;
                _session.WindowsSid = sid;
                _session.RawUpn = upn;

                if (dnsCount > 1) {
                    _session.State = SamlSessionState.Suspended;
                    toastType = (int)ToastMessageCategory.IdentityNoLongerAvailable;
                } else {
                    _session.State = SamlSessionState.Active;
                    shouldActivate = true;
                }

                infos = BuildSessionInfos(sessions);
            }

            _cb.SamlStateChanged(true, _orgId, infos);
            if (shouldActivate) {
                _cb.NotifySamlIdentityChanged();
            }
            if (toastType >= 0) {
                _cb.SendSamlToast(0, toastType);
            }
        }

        private void HandleAuthClearance()
        {
            var sessions = _sessionEnumerator.ListSessions();
            bool wasActive;
            SamlSessionInfo[] infos;

            lock (_sessionLock)
            {
                if (!_enabled) {
                    _logger.LogInfo("SAML auth clearance received but SAML is disabled, ignoring");
                    return;
                }

                // Only Active counts, so clearing a suspended identity publishes new infos without
                // an identity notification.
                wasActive = _session.State == SamlSessionState.Active;
                _session.Clear();
                infos = BuildSessionInfos(sessions);
            }

            _cb.SamlStateChanged(true, _orgId, infos);
            if (wasActive) {
                _cb.NotifySamlIdentityChanged();
            }
        }

        /// <summary>
        /// Counts distinct SIDs, not sessions. Example: sessions 1 and 3 for user A plus session 2
        /// for user B give 2. Session 0, other states and null SIDs are skipped, using the same
        /// filter as IsDnsCapableSession.
        /// </summary>
        private int CountDesktopUsersAbleToGenerateDns(List<DesktopSession> sessions)
        {
            var sids = new HashSet<string>();
            foreach (var s in sessions)
            {
                if (s.SessionId == 0) continue;
                if (s.State != DesktopSessionState.Active &&
                    s.State != DesktopSessionState.Disconnected &&
                    s.State != DesktopSessionState.Idle) continue;

                string sid = _sessionEnumerator.GetSidForSession(s.SessionId);
                if (sid != null)
                    sids.Add(sid);
            }
            return sids.Count;
        }

        /// <summary>
        /// Must run under _sessionLock, as every caller does. Example: Suspended binding on session
        /// 2 with capable sessions 1 and 2 yields 1 "blocked", 2 "suspended". Capable sessions are
        /// listed even when their SID lookup fails.
        /// </summary>
        private SamlSessionInfo[] BuildSessionInfos(List<DesktopSession> sessions)
        {
            var result = new List<SamlSessionInfo>();
            foreach (var s in sessions)
            {
                if (!IsDnsCapableSession(s))
                    continue;

                string state;
                if (_session.State == SamlSessionState.None)
                    state = "none";
                else if (s.SessionId == (int)_session.DesktopSessionId)
                    state = _session.State == SamlSessionState.Active ? "active" : "suspended";
                else
                    state = "blocked";

                result.Add(new SamlSessionInfo { SessionId = (uint)s.SessionId, State = state });
            }
            return result.ToArray();
        }

        private static bool IsDnsCapableSession(DesktopSession s)
        {
            // Session 0 is excluded; only Active, Disconnected and Idle sessions qualify.
            if (s.SessionId == 0) return false;
            return s.State == DesktopSessionState.Active ||
                   s.State == DesktopSessionState.Disconnected ||
                   s.State == DesktopSessionState.Idle;
        }

        private string GetSidForFirstDnsCapableSession(List<DesktopSession> sessions)
        {
            foreach (var s in sessions) {
                if (IsDnsCapableSession(s))
                    return _sessionEnumerator.GetSidForSession(s.SessionId);
            }
            // Null when no session qualifies; a failed SID lookup on the first capable session
            // also yields null.
            return null;
        }

        private int GetFirstDnsCapableSessionId(List<DesktopSession> sessions)
        {
            foreach (var s in sessions) {
                if (IsDnsCapableSession(s))
                    return s.SessionId;
            }
            // 0 can never be a capable session id, so it signals that none was found.
            return 0;
        }
    }
}
