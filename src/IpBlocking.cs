using System;
using System.Runtime.InteropServices;

namespace Core
{
    /// <summary>
    /// The native IP blocking library: the blocking filter, its address lists and forwarding
    /// interfaces, and the RAS dialer of the tunnel connection. Callbacks passed in must be kept
    /// reachable by the caller for as long as the library may call them.
    /// </summary>
    public static class IpBlocking
    {
        private const string DllName = "ipblocking.dll";

        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public delegate void LogFn(string logline);

        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public delegate void LocalBlockNotificationFn(string cidr);

        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public delegate void RouteInjectedNoficationFn(string route);

        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public delegate void TelemetryLogFn(string logline);

        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public delegate void ConnectionStateNotificationFN(IntPtr userdata, uint signum, string dialedNumber, string localAddress, string remoteAddress, uint error, uint extendedError, string errorString);

        /// <summary>
        /// RASCONNSTATE from ras.h.
        /// </summary>
        public enum RASCONNSTATE
        {
            RASCS_OpenPort = 0,
            RASCS_PortOpened,
            RASCS_ConnectDevice,
            RASCS_DeviceConnected,
            RASCS_AllDevicesConnected,
            RASCS_Authenticate,
            RASCS_AuthNotify,
            RASCS_AuthRetry,
            RASCS_AuthCallback,
            RASCS_AuthChangePassword,
            RASCS_AuthProject,
            RASCS_AuthLinkSpeed,
            RASCS_AuthAck,
            RASCS_ReAuthenticate,
            RASCS_Authenticated,
            RASCS_PrepareForCallback,
            RASCS_WaitForModemReset,
            RASCS_WaitForCallback,
            RASCS_Projected,
            RASCS_StartAuthentication,
            RASCS_CallbackComplete,
            RASCS_LogonNetwork,
            RASCS_SubEntryConnected,
            RASCS_SubEntryDisconnected,
            RASCS_ApplySettings,

            RASCS_Interactive = 0x1000,
            RASCS_RetryAuthentication,
            RASCS_CallbackSetByCaller,
            RASCS_PasswordExpired,
            RASCS_InvokeEapUI,

            RASCS_Connected = 0x2000,
            RASCS_Disconnected
        }

        /// <summary>
        /// Returns 0 on success, with the library context in context.
        /// </summary>
        [DllImport(DllName, CharSet = CharSet.Unicode)]
        public static extern uint Initialize(LocalBlockNotificationFn localBlockNotification, RouteInjectedNoficationFn routeInjectedNotification, TelemetryLogFn telemetryLog, LogFn logError, LogFn logInfo, LogFn logDebug, LogFn logTrace, LogFn logVerbose, ref IntPtr context);

        [DllImport(DllName, CharSet = CharSet.Unicode)]
        public static extern uint Uninitialize(ref IntPtr context);

        /// <summary>
        /// uint.MaxValue as an interface index means no tunnel interface for that family.
        /// </summary>
        [DllImport(DllName, CharSet = CharSet.Unicode)]
        public static extern uint Enable(IntPtr context, uint ifIndex4, uint ifIndex6);

        [DllImport(DllName, CharSet = CharSet.Unicode)]
        public static extern uint Disable(IntPtr context);

        /// <summary>
        /// Each list is newline-separated CIDRs; a null list is passed as a null pointer.
        /// </summary>
        [DllImport(DllName, CharSet = CharSet.Unicode)]
        public static extern uint SetAddressLists(IntPtr context, string blackList, string greyList, string thirdList, string curatedList);

        /// <summary>
        /// addressFamily is AF_INET (2) or AF_INET6 (23); uint.MaxValue as ifIndex means none.
        /// </summary>
        [DllImport(DllName, CharSet = CharSet.Unicode)]
        public static extern uint SetFowardingInterface(IntPtr context, uint addressFamily, uint ifIndex);

        /// <summary>
        /// Dials the phonebook entry; progress is reported through callback, with userdata passed
        /// back unchanged.
        /// </summary>
        [DllImport(DllName, CharSet = CharSet.Unicode)]
        public static extern uint VPNDial(IntPtr context, string phonebookPath, string entryName, string host, string user, string password, ConnectionStateNotificationFN callback, IntPtr userdata);

        [DllImport(DllName, CharSet = CharSet.Unicode)]
        public static extern uint VPNHangUp(IntPtr context);

        [DllImport(DllName, CharSet = CharSet.Unicode)]
        public static extern uint VPNDisconnectByName(IntPtr context, string entryName);
    }
}
