/*
 * Wraps Windows APIs that report the computer's domain membership and the directory identity of
 * the interactive user. It also has helpers that normalize user names and hash names or GUIDs into
 * lowercase hex. GetADUserInfo is the main flow: it lists sessions, requires exactly one active
 * and one disconnected session, and takes the active session's token. It then rejects local
 * machine accounts and impersonates the user to read the UPN and SAM name. When no UPN comes back,
 * it falls back to the profile GUID in the registry. A caller-held ref string carries the last
 * user SID, so that info-level logging happens only when the user changes.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32;
using System.Runtime.ConstrainedExecution;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.ServiceProcess;
using System.Xml;

namespace Core
{
    public class Identity
    {
        #region private enum Winerr : uint

         /// <summary>
         /// Typed return of the GetLastError import below, so its result can be compared by name.
         /// </summary>
         private enum Winerr : uint
         {
             Success = 0x00000000,
             InsufficientBuffer = 0x0000007A,
             MoreData = 0x000000EA
         }
        #endregion
        #region public enum NetJoinStatus

        /// <summary>
        /// The values follow the native join status codes in order from 0 to 3, which lets the enum
        /// serve directly as the out parameter of NetGetJoinInformation.
        /// </summary>
        public enum NetJoinStatus
        {
            Unknown = 0, // The status code is unknown.
            Unjoined,    // The computer is not joined.
            Workgroup,   // The computer is joined to a workgroup with the name specified by the client in the lpNameBuffer parameter.
            Domain       // The computer is joined to a domain with the name specified by the client in the lpNameBuffer parameter.
        }
        #endregion
        #region public enum ExtendedNameFormat

        // https://msdn.microsoft.com/en-us/library/windows/desktop/ms724268.aspx
        // Extended Name Constants

        public enum ExtendedNameFormat
        {
            /// <summary>
            /// These numbers are passed unconverted to the native GetComputerObjectName call, so
            /// they must not be renumbered.
            /// </summary>
            Unknown = 0, // Unknown name type.
            FullyQualifiedDN = 1,
            SamCompatible = 2,
            Display = 3,
            UniqueId = 6,
            Canonical = 7,
            UserPrincipal = 8,
            CanonicalEx = 9,
            ServicePrincipal = 10,
            DnsDomain = 12
        }
        #endregion
        #region NetGetJoinInformation

        // https://msdn.microsoft.com/en-us/library/windows/desktop/dd738781.aspx

        // Retrieves join status information for the specified computer.
        [DllImport("netapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern Int32 NetGetJoinInformation(
            string server, // Pointer to constant string that specifies the DNS or NetBIOS name of the remote server on which the function is to execute. If this parameter is NULL, the local computer is used.
            out IntPtr domain, // Pointer to string buffer that receives the returned name.
            out NetJoinStatus status);
        #endregion
        #region private static extern int NetApiBufferFree(IntPtr buffer);

        // https://msdn.microsoft.com/en-us/library/windows/desktop/aa370652.aspx
        // Frees the memory that the NetApiBufferAllocate function allocates.
        [DllImport("netapi32.dll", SetLastError = true)]
        private static extern int NetApiBufferFree(
            IntPtr buffer // Pointer to the buffer to be freed.
             );
        #endregion
        #region GetComputerObjectName

        // https://msdn.microsoft.com/en-us/library/windows/desktop/aa379593.aspx
        [DllImport("Secur32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool GetComputerObjectName(
            ExtendedNameFormat fmt,
            StringBuilder nameBuffer,
            ref UInt32 bufsize);
        #endregion
        #region GetLastError

        [DllImport("Kernel32.dll")]
        private static extern Winerr GetLastError();
        #endregion
        #region GetUserGuidFromActiveDirectory

        /// <summary>
        /// Binds to the directory object through an LDAP SID path and returns its GUID as a string.
        /// It returns empty when the server reports no such object, and null after any other
        /// failure.
        /// </summary>
        public static string GetUserGuidFromActiveDirectory(string userSid)
        {
            DirectoryEntry user = new DirectoryEntry(@"LDAP://<SID=" + userSid + ">");
            string guid = null;
            try
            {
                // Reading NativeObject forces the bind, so a missing object or an unreachable
                // directory shows up here as an exception.
                if (user.NativeObject != null && user != null)
                {
                    guid = user.Guid.ToString();
                }
            }
            catch (COMException comEx)
            {
                if (comEx.ErrorCode == unchecked((int)0x80072030)) // There is no such object on the server
                {
                    guid = string.Empty;
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                // The finally block disposes the entry on every path, including after a swallowed
                // exception.
                user.Dispose();
            }
            return guid;
        }
        #endregion
        #region GetDomain

        /// <summary>
        /// Returns the workgroup or domain name copied into managed memory, or empty when the
        /// native call returns a nonzero code; status carries whatever the call wrote.
        /// </summary>
        public static string GetDomain(out NetJoinStatus status)
        {
            // An out parameter must be assigned before use; the native call overwrites this value.
            status = NetJoinStatus.Unknown;

            IntPtr pDomain;
            int result = NetGetJoinInformation(
                null,
                out pDomain,
                out status);

            if (result == 0)
            {
                // The string is copied out before NetApiBufferFree releases the native buffer that
                // pDomain points to.
                string domain = Marshal.PtrToStringAuto(pDomain);
                StringBuilder sb = new StringBuilder();
                sb.Append(domain);
                string domainName = sb.ToString();
                NetApiBufferFree(pDomain);
                return domainName;
            }

            return string.Empty;
        }
        #endregion
        #region GetComputerObjectName

        /// <summary>
        /// Uses a two-call pattern: the first call passes no buffer and a size of 0 to learn the
        /// required length in bufsize, and the second call fills a buffer of that length.
        /// </summary>
        public static string GetComputerObjectName(ExtendedNameFormat fmt)
        {
            uint bufsize = 0;
            GetComputerObjectName(fmt, null, ref bufsize);
            Winerr err = GetLastError();
            // A size still at 0 after the query means no length was reported, so an empty string
            // is returned.
            if (bufsize > 0)
            {
                StringBuilder nameBuffer = new StringBuilder();
                nameBuffer.Insert(0, "\0", (int)bufsize); // Add string filler, otherwise nameBuffer.Capacity and thus bufsize are falsely not matching in the call below
                bool success = GetComputerObjectName(fmt, nameBuffer, ref bufsize);
                if (success)
                {
                    // When the second call fails, the method falls through and returns an empty
                    // string.
                    return nameBuffer.ToString();
                }
            }
            return string.Empty;
        }

        #endregion

        #region GetUserGuidFromRegistry

        /// <summary>
        /// Writes two lowercase hex digits per byte; for example, bytes 0x0A and 0xFF give "0aff".
        /// </summary>
        private static string BytesToHexString(byte[] bytes)
        {
            StringBuilder sb = new StringBuilder(bytes.Length * 2);
            foreach (byte b in bytes)
            {
                sb.AppendFormat("{0:x2}", b);
            }
            return sb.ToString();
        }

        /// <summary>
        /// The Guid constructor throws on a malformed string. The 16 bytes come from ToByteArray,
        /// whose first three fields are stored little-endian, and are turned into 32 hex
        /// characters. Those characters are hashed as ASCII with MyMD5 and the hash is returned as
        /// hex. The result therefore differs from hashing the GUID's usual text form.
        /// </summary>
        public static string ObfuscateGuid(string guidstring)
        {
            Guid guid = new Guid(guidstring);
            byte[] src = guid.ToByteArray();
            string hexguid = BytesToHexString(src);
            src = System.Text.Encoding.ASCII.GetBytes(hexguid);
            var md5 = new MyMD5();
            return BytesToHexString(md5.ComputeHash(src));
        }

        /// <summary>
        /// Returns the Guid value stored under the profile key for this SID. It returns null when
        /// the key is missing, the value is absent or not a string, or the value is empty.
        /// </summary>
        public static string GetUserGuidFromRegistry(string userSid)
        {
            RegistryKey profile = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList\" + userSid);
            // A using statement accepts a null resource, so a missing profile key needs no
            // separate dispose check.
            using (profile)
            {
                if (profile != null)
                {
                    string name = profile.GetValue("Guid") as string;
                    if (!String.IsNullOrEmpty(name))
                    {
                        return name;
                    }
                }
            }

            return null;
        }
        #endregion
        public static string NormalizeUPN(string upnstring)
        {
            return upnstring.Trim().Normalize(NormalizationForm.FormD).ToUpper();
        }
        /// <summary>
        /// The input is hashed as UTF-8 without normalization, so the same name with different case
        /// or accent forms gives a different hash unless NormalizeUPN is applied first.
        /// </summary>
        public static string ObfuscateUPN(string upnstring)
        {
            byte[] src = System.Text.Encoding.UTF8.GetBytes(upnstring);
            var md5 = new MyMD5();
            byte[] hash = md5.ComputeHash(src);
            return BytesToHexString(hash);
        }
        /// <summary>
        /// SAM names follow exactly the same normalization and hashing rules as UPNs.
        /// </summary>
        public static string NormalizeSAM(string samstring)
        {
            return NormalizeUPN(samstring);
        }
        public static string ObfuscateSAM(string samstring)
        {
            return ObfuscateUPN(samstring);
        }

        /// <summary>
        /// Returns true when either a UPN or a profile GUID was found. cachedIdentity is updated to
        /// the user's SID whenever the token and identity are obtained, even if the UPN lookup then
        /// fails.
        /// </summary>
        public static bool GetADUserInfo(ILogging logger, out string userGuid, out string userPrincipalName, out string samUserName, ref string cachedIdentity)
        {
            userGuid = string.Empty;
            userPrincipalName = string.Empty;
            samUserName = string.Empty;
            string userSID = string.Empty;
            bool bChanged = false;

            Win32SafeTokenHandle pSafeTokenHandle = null;
            WindowsIdentity identity = null;
            WindowsImpersonationContext impersonatedUser = null;
            try
            {
                List<Win32TSManager.SessionInfo> sessions = Win32TSManager.ListLocalSessions();
                logger.LogVerbose("sessions {0}", sessions.Count);
                // Despite its name, this is a count of disconnected sessions, not an index.
                int idxDisconnectedState = 0; 
                // -1 means no active session has been seen yet.
                int idxActiveState = -1;
                for (int i = 0; i < sessions.Count; i++)
                {
                    logger.LogVerbose("session {0} with id {1} is status {2}", i, sessions[i].SessionID, sessions[i].State.ToString());
                    if (sessions[i].State == Win32TSManager.WTS_CONNECTSTATE_CLASS.WTSActive)
                    {
                        if (idxActiveState < 0)
                        {
                            idxActiveState = i;
                        } 
                        else 
                        {
                            logger.LogError("Error: more than 1 active sessions");
                            // Return now if we find more than 1 active sessions, we are not responsible for identifying users on Windows servers
                            return false;
                        }
                    }
                    if (sessions[i].State == Win32TSManager.WTS_CONNECTSTATE_CLASS.WTSDisconnected)
                    {
                        idxDisconnectedState++;
                    }
                }

                // Do we have active sessions?
                if (idxActiveState < 0)
                {
                    logger.LogVerbose("No active local user sessions");
                    // Return now so the service can accept other connections
                    return false;
                }
                // exactly one disconnected session is expected - otherwise we don't know what to do
                if (idxDisconnectedState != 1)
                {
                    logger.LogWarn("Error: Can only have one disconnected session - we have {0} - not using user specific policies", idxDisconnectedState);
                    return false;
                }

                // The token handle obtained here is disposed in the finally block whatever happens
                // later.
                bool success = Win32TSManager.QueryUserToken(sessions[idxActiveState].SessionID, out pSafeTokenHandle);
                if (!success)
                {
                    int ret = Marshal.GetLastWin32Error();
                    logger.LogTrace("QueryUserToken failed with error code {0} while attempting to get user token for user in session {1}", ret, idxActiveState);
                    logger.LogDebug("Could not get user AD identity from system (see TRACE level logging)");
                    return false;
                }
                identity = new WindowsIdentity(pSafeTokenHandle.DangerousGetHandle());
                logger.LogVerbose("Active user SID: {0}", identity.User);
                // Compares the part of the account name before the backslash with the machine
                // name, ignoring case. For example, PC01\alice on machine PC01 counts as a local
                // account.
                if (System.Environment.MachineName.ToUpper() == identity.Name.Substring(0, identity.Name.IndexOf('\\')).ToUpper())
                {
                    logger.LogVerbose("Logged-in user is a non-domain user");
                    // Return now because we cannot handle user specific policies for non domain users
                    return false;
                }
                userSID = identity.User.ToString();
                // The change flag is also set on the first call, when the cached value differs
                // from any real SID.
                bChanged = (userSID != cachedIdentity);
                cachedIdentity = userSID;
                logger.LogVerbose("Before impersonation: {0}", WindowsIdentity.GetCurrent().Name);
                // The Win32UserInfo lookups run under the user's security context, and Undo
                // switches back afterwards. If an exception occurs first, disposing the context in
                // the finally block reverts it.
                impersonatedUser = identity.Impersonate();
                logger.LogVerbose("During impersonation: {0}", WindowsIdentity.GetCurrent().Name);
                userPrincipalName = Win32UserInfo.GetUPN();
                samUserName = Win32UserInfo.GetSAMCompatible(); 
                impersonatedUser.Undo();
                logger.LogVerbose("After impersonation: {0}", WindowsIdentity.GetCurrent().Name);
            }
            catch (Exception e)
            {
                // Out values keep whatever was set before the exception, and the GUID fallback
                // below still runs if a SID was read.
                logger.LogDebug("Exception occurred while determining active user AD identity: {0} ", e.Message);
            }
            finally
            {
                // reverting the security context to the original one    
                if (impersonatedUser != null)
                {
                    impersonatedUser.Dispose();
                }
                if (identity != null)
                {
                    identity.Dispose();
                }
                if (pSafeTokenHandle != null)
                {
                    pSafeTokenHandle.Dispose();
                }
            }

            // The GUID fallback only runs when the SID is known but no UPN was obtained.
            if (string.IsNullOrEmpty(userPrincipalName) == true && string.IsNullOrEmpty(userSID) == false)
            {
                logger.LogDebug("falling back to using user AD GUID...");
                userGuid = GetUserGuidFromRegistry(userSID);
                if (userGuid == null)
                {
                    userGuid = string.Empty;
                }
                if (string.IsNullOrEmpty(userGuid))
                {
                    // Without a UPN or a GUID the SAM name is cleared as well, so the caller
                    // receives all three values empty.
                    samUserName = string.Empty;
                    logger.LogTrace("No AD identity found for logged-in user with SID {0}", userSID);
                }
            }

            bool bOk = !string.IsNullOrEmpty(userPrincipalName) || !string.IsNullOrEmpty(userGuid);
            // Unchanged users and failed lookups return here, which keeps the info-level identity
            // logging below to one entry per user change.
            if ((bChanged == false) || (bOk == false))
            {
                // log only when there is a change
                return bOk;
            }

            logger.LogTrace("Active user SID: {0}", userSID);
            if (string.IsNullOrEmpty(samUserName) == false)
            {
                logger.LogInfo("Active user SAM account name: {0}", samUserName);
            }
            if (string.IsNullOrEmpty(userPrincipalName) == false)
            {
                logger.LogInfo("Active user user principal name: {0}", userPrincipalName);
            }
            if (string.IsNullOrEmpty(userGuid) == false)
            {
                logger.LogInfo("Active user AD Object GUID: {0}", userGuid);
            }

            return bOk;
        }
    }
}
