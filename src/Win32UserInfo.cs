using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Core
{
    /// <summary>
    /// Names of the user the calling thread runs as (secur32 GetUserNameEx). While
    /// impersonating, that is the impersonated user.
    /// </summary>
    public static class Win32UserInfo
    {
        private const int ERROR_MORE_DATA = 234;

        [DllImport("secur32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.U1)]
        private static extern bool GetUserNameEx(Identity.ExtendedNameFormat nameFormat, StringBuilder nameBuffer, ref uint size);

        /// <summary>
        /// Returns null when the user has no user principal name, e.g. a local account.
        /// </summary>
        public static string GetUPN()
        {
            return GetUserName(Identity.ExtendedNameFormat.UserPrincipal);
        }

        /// <summary>
        /// DOMAIN\user form. Returns null on failure.
        /// </summary>
        public static string GetSAMCompatible()
        {
            return GetUserName(Identity.ExtendedNameFormat.SamCompatible);
        }

        private static string GetUserName(Identity.ExtendedNameFormat nameFormat)
        {
            uint size = 256;
            StringBuilder name = new StringBuilder((int)size);
            if (GetUserNameEx(nameFormat, name, ref size))
            {
                return name.ToString();
            }
            // A buffer too small is reported with the needed size, in characters with the
            // terminating null.
            if (Marshal.GetLastWin32Error() != ERROR_MORE_DATA)
            {
                return null;
            }
            name = new StringBuilder((int)size);
            if (GetUserNameEx(nameFormat, name, ref size))
            {
                return name.ToString();
            }
            return null;
        }
    }
}
