using System;
using System.IO.Pipes;
using System.Management;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Security.Principal;
using System.ServiceProcess;

namespace Core
{
    // You have to be very very very very careful with the PROCESS_INFORMATION 
    // structure and its role in Win32. Many high profile service-based apps
    // have been known to hang because they forgot to close both these handles.

    // PROCESS_INFORMATION has two handles in it:
    // hProcess - a handle to the process.
    // hThread - a handle to the main thread of the process.
    // Both these handles EACH keep the process alive even if it has exited.
    // This handle is returned the CALLING process and it is the responsibility
    // of the calling process to close this handle (if not needed anymore) using
    // CloseHandle API. If you leave these handles open, then the process object
    // will stay around even when the process has exited and never let
    // your app come down .

    // NOTE: The handles returned in PROCESS_INFORMATION are real handles in your
    // process's handle table, unlike the GetCurrentProcess handle. Any handle you
    // leave open remains open until your process ends, at which point the operating
    // system forcibly closes the handles if you had forgotten to close them.

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    internal struct PROCESS_INFORMATION
    {
        /// <summary>
        /// Each of these handles must be closed with CloseHandle once it is no longer needed.
        /// </summary>
        public IntPtr hProcess;
        public IntPtr hThread;
        public uint dwProcessId;
        public uint dwThreadId;
    }

    /// <summary>
    /// Sequential layout keeps field order matching the native struct, so it can be passed by
    /// reference to Win32.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    internal struct SECURITY_ATTRIBUTES
    {
        /// <summary>
        /// Must be set to the marshalled size of this struct before it is passed to a native call.
        /// </summary>
        public uint nLength;
        public IntPtr lpSecurityDescriptor;
        /// <summary>
        /// Marshalled as a 4-byte Win32 BOOL by default.
        /// </summary>
        public bool bInheritHandle;
    }

    internal enum SECURITY_IMPERSONATION_LEVEL
    {
        SecurityAnonymous = 0,
        SecurityIdentification = 1,
        SecurityImpersonation = 2,
        SecurityDelegation = 3
    }

    internal enum TOKEN_TYPE
    {
        TokenPrimary = 1,
        TokenImpersonation = 2
    }

    public static class Win32
    {
        public const uint ERROR_SUCCESS = 0;
        public const uint ERROR_ACCESS_DENIED = 5;
        public const uint ERROR_INVALID_PARAMETER = 87;
        public const uint ERROR_MORE_DATA = 234;

        /// <summary>
        /// SetLastError is false here so the runtime does not overwrite the code. The value may
        /// already have been changed by runtime work since the last native call, so
        /// Marshal.GetLastWin32Error after a SetLastError=true import is more reliable.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = false)]
        public static extern uint GetLastError();
    }

    public static class Win32Event
    {
        public const uint WAIT_OBJECT_0 = 0;
        /// <summary>
        /// A result of WAIT_ABANDONED_0 + i means handle i was an abandoned mutex.
        /// </summary>
        public const uint WAIT_ABANDONED_0 = 128;
        public const uint WAIT_TIMEOUT = 258;
        /// <summary>
        /// WAIT_FAILED and INFINITE share the value uint.MaxValue, so compare results only against
        /// the wait constants.
        /// </summary>
        public const uint WAIT_FAILED = uint.MaxValue;
        public const uint INFINITE = uint.MaxValue;

        [DllImport("kernel32.dll", ExactSpelling = true, SetLastError = true)]
        public static extern bool CloseHandle(IntPtr handle);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool SetEvent(IntPtr handle);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool ResetEvent(IntPtr handle);

        /// <summary>
        /// A null eventName creates an unnamed event. A zero return means failure, and the error is
        /// read with Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern IntPtr CreateEvent(
             IntPtr attributes,
             [In, MarshalAs(UnmanagedType.Bool)] bool manualReset,
             [In, MarshalAs(UnmanagedType.Bool)] bool initialState,
             string eventName);

        /// <summary>
        /// A return value of WAIT_OBJECT_0 + i means handle i was signalled. The count must equal
        /// handles.Length.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern uint WaitForMultipleObjects(
            uint count,
            [In] IntPtr[] handles,
            [In, MarshalAs(UnmanagedType.Bool)] bool waitAll,
            uint milliWait);
    }
}
