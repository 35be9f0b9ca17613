/*
 * Declares bindings to the Windows Native Wifi API for reading a wireless interface's current
 * connection. A caller opens a client handle with WlanOpenHandle. It then passes that handle, the
 * interface GUID and IntfOpcode.CurrentConnection to WlanQueryInterface and reads the returned
 * buffer as ConnectionAttributes. Finally it frees the buffer with WlanFreeMemory and closes the
 * handle with WlanCloseHandle. The int results are Win32 error codes, zero on success.
 */
using System;
using System.Runtime.InteropServices;

namespace Core
{
    /// <summary>
    /// Native Wifi API (wlanapi.dll) calls used to read the profile a wireless interface is
    /// connected with.
    /// </summary>
    public static class WlanApi
    {
        /// <summary>
        /// WLAN_INTF_OPCODE.
        /// </summary>
        public enum IntfOpcode
        {
            CurrentConnection = 7
        }

        /// <summary>
        /// WLAN_OPCODE_VALUE_TYPE.
        /// </summary>
        public enum OpcodeValueType
        {
            QueryOnly = 0,
            SetByGroupPolicy = 1,
            SetByUser = 2,
            Invalid = 3
        }

        /// <summary>
        /// WLAN_CONNECTION_ATTRIBUTES, with its WLAN_ASSOCIATION_ATTRIBUTES and
        /// WLAN_SECURITY_ATTRIBUTES members laid out inline.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct ConnectionAttributes
        {
            public int state;
            public int connectionMode;
            /// <summary>
            /// With CharSet.Unicode this is an inline buffer of 256 UTF-16 characters, and the
            /// string ends at the first null.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string profileName;

            // WLAN_ASSOCIATION_ATTRIBUTES
            public uint ssidLength;
            /// <summary>
            /// Only the first ssidLength bytes hold the SSID, and they need not be text.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
            public byte[] ssid;
            public int bssType;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
            public byte[] bssid;
            public int phyType;
            public uint phyIndex;
            public uint signalQuality;
            public uint rxRate;
            public uint txRate;

            // WLAN_SECURITY_ATTRIBUTES
            [MarshalAs(UnmanagedType.Bool)]
            public bool securityEnabled;
            /// <summary>
            /// UnmanagedType.Bool marshals each flag as a 4-byte Win32 BOOL, which keeps the
            /// offsets of the later fields right.
            /// </summary>
            [MarshalAs(UnmanagedType.Bool)]
            public bool oneXEnabled;
            public int authAlgorithm;
            public int cipherAlgorithm;
        }

        [DllImport("wlanapi.dll")]
        public static extern int WlanOpenHandle(uint clientVersion, IntPtr reserved, out uint negotiatedVersion, out IntPtr clientHandle);

        /// <summary>
        /// LPStruct passes the Guid by pointer, as the native GUID parameter expects. The data
        /// buffer is allocated by the API and must go back through WlanFreeMemory.
        /// </summary>
        [DllImport("wlanapi.dll")]
        public static extern int WlanQueryInterface(IntPtr clientHandle, [MarshalAs(UnmanagedType.LPStruct)] Guid interfaceGuid, IntfOpcode opCode, IntPtr reserved, out int dataSize, out IntPtr data, out OpcodeValueType opcodeValueType);

        [DllImport("wlanapi.dll")]
        public static extern void WlanFreeMemory(IntPtr memory);

        [DllImport("wlanapi.dll")]
        public static extern int WlanCloseHandle(IntPtr clientHandle, IntPtr reserved);
    }
}
