/*
 * Checks identifiers, host names and server responses before they are used. Single values are
 * tested character by character against ASCII ranges. Each record check (OrgInfo, Config, the two
 * device responses, RoamingProfile) runs its field checks in a fixed order and stops at the first
 * failure. For most fields it also logs a warning naming the field when a logger is given. A null
 * record is rejected without logging.
 */
using System;
using System.Linq;

namespace Core
{
    public class Validate
    {
        /// <summary>
        /// Non-empty and only ASCII digits 0 to 9, with no length limit, so 007 passes and 12a or
        /// -1 fail.
        /// </summary>
        public static bool UserId(string userId)
        {
            if (string.IsNullOrEmpty(userId))
            {
                return false;
            }

            foreach (char ch in userId)
            {
                if (!IsDigit(ch))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Same rule as UserId: non-empty, ASCII digits only.
        /// </summary>
        public static bool OrgId(string orgId)
        {
            if (string.IsNullOrEmpty(orgId))
            {
                return false;
            }

            foreach (char ch in orgId)
            {
                if (!IsDigit(ch))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Non-empty and only hex digits in either case, with no length requirement: ab12 and AB12
        /// pass, ab-12 fails.
        /// </summary>
        public static bool Fingerprint(string fingerprint)
        {
            if (string.IsNullOrEmpty(fingerprint))
            {
                return false;
            }

            foreach (char ch in fingerprint)
            {
                if (!IsHexDigit(ch))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Same hex-only rule as Fingerprint.
        /// </summary>
        public static bool DeviceId(string deviceId)
        {
            if (string.IsNullOrEmpty(deviceId))
            {
                return false;
            }

            foreach (char ch in deviceId)
            {
                if (!IsHexDigit(ch))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Same digit-only rule as UserId.
        /// </summary>
        public static bool OriginId(string originId)
        {
            if (string.IsNullOrEmpty(originId))
            {
                return false;
            }

            foreach (char ch in originId)
            {
                if (!IsDigit(ch))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Only ASCII 0 to 9, unlike char.IsDigit, which accepts other Unicode digits.
        /// </summary>
        public static bool IsDigit(char ch)
        {
            return '0' <= ch && ch <= '9';
        }
        /// <summary>
        /// The non-short-circuit | gives the same result as || here, since each operand is a plain
        /// comparison.
        /// </summary>
        public static bool IsHexDigit(char ch)
        {
            return ('0' <= ch && ch <= '9') | ('a' <= ch && ch <= 'f') | ('A' <= ch && ch <= 'F');
        }
        /// <summary>
        /// ASCII letters only, either case.
        /// </summary>
        public static bool IsCharacter(char ch)
        {
            return ('a' <= ch && ch <= 'z') | ('A' <= ch && ch <= 'Z');
        }
        /// <summary>
        /// Letters, digits and hyphen; a hyphen is accepted at any position, including first or
        /// last.
        /// </summary>
        public static bool IsLabelChar(char ch)
        {
            return ('a' <= ch && ch <= 'z') | ('0' <= ch && ch <= '9') | '-' == ch | ('A' <= ch && ch <= 'Z');
        }

        /// <summary>
        /// A label is 1 to 63 label characters. An empty label, as produced by a leading, trailing
        /// or doubled dot, fails. A null label throws instead of returning false.
        /// </summary>
        public static bool HostnameLabel(string label)
        {
            if (label.Length < 1 || label.Length > 63)
            {
                return false;
            }
            foreach (char ch in label)
            {
                if (!IsLabelChar(ch))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// At most 253 characters in all, split on dots, and every label must pass HostnameLabel:
        /// a.b-c.d passes, while a..b and a trailing dot fail.
        /// </summary>
        public static bool Hostname(string hostname)
        {
            if (string.IsNullOrEmpty(hostname))
            {
                return false;
            }

            if (hostname.Length > 253)
            {
                return false;
            }

            string[] labels = hostname.Split('.');
            foreach (string label in labels)
            {
                if (!HostnameLabel(label))
                {
                    return false;
                }
            }

            return true;
        }

        public static bool ProfileHost(string profileHost)
        {
            // the profileHost is optional
            if (string.IsNullOrEmpty(profileHost))
            {
                return true;
            }

            return Hostname(profileHost);
        }

        /// <summary>
        /// Order: organization id, fingerprint, user id; only the first failure is logged.
        /// </summary>
        public static bool OrgInfo(ILogging logger, OrgInfoData orgInfo)
        {
            if (orgInfo == null)
            {
                return false;
            }

            if (!Validate.OrgId(orgInfo.OrganizationId))
            {
                if (logger != null)
                {
                    logger.LogWarn("orgInfo: invalid or missing organization id: [{0}]", orgInfo.OrganizationId ?? string.Empty);
                }
                return false;
            }

            if (!Validate.Fingerprint(orgInfo.Fingerprint))
            {
                if (logger != null)
                {
                    logger.LogWarn("orgInfo: invalid or missing fingerprint: [{0}]", orgInfo.Fingerprint ?? string.Empty);
                }
                return false;
            }

            if (!Validate.UserId(orgInfo.UserId))
            {
                if (logger != null)
                {
                    logger.LogWarn("orgInfo: invalid or missing user id: [{0}]", orgInfo.UserId ?? string.Empty);
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Order: origin id, device id, then the optional profile host.
        /// </summary>
        public static bool Config(ILogging logger, ConfigData config)
        {
            if (config == null)
            {
                return false;
            }

            if (!Validate.OriginId(config.OriginId))
            {
                if (logger != null)
                {
                    logger.LogWarn("config: invalid or missing origin id: [{0}]", config.OriginId ?? string.Empty);
                }
                return false;
            }

            if (!Validate.DeviceId(config.DeviceId))
            {
                if (logger != null)
                {
                    logger.LogWarn("config: invalid or missing device id: [{0}]", config.DeviceId ?? string.Empty);
                }
                return false;
            }

            if (!Validate.ProfileHost(config.ProfileHost))
            {
                if (logger != null)
                {
                    logger.LogWarn("config: invalid profileHost id: [{0}]", config.ProfileHost ?? string.Empty);
                }
                return false;
            }

            return true;
        }

        /// <summary>
        /// Checks device id, origin id and the optional profile host, in that order.
        /// </summary>
        public static bool RegistrationResponse(ILogging logger, RoamingDeviceCreateResponseData data)
        {
            if (data == null)
            {
                return false;
            }

            if (!Validate.DeviceId(data.DeviceId))
            {
                if (logger != null)
                {
                    logger.LogWarn("device registration response: invalid or missing device id: [{0}]", data.DeviceId ?? string.Empty);
                }
                return false;
            }

            if (!Validate.OriginId(data.OriginId))
            {
                if (logger != null)
                {
                    logger.LogWarn("device registration response: invalid or missing origin id: [{0}]", data.OriginId ?? string.Empty);
                }
                return false;
            }

            if (!Validate.ProfileHost(data.ProfileHostname))
            {
                if (logger != null)
                {
                    logger.LogWarn("device registration response: invalid profile host: [{0}]", data.ProfileHostname ?? string.Empty);
                }
                return false;
            }

            return true;
        }

        /// <summary>
        /// Same checks and order as RegistrationResponse, with warnings labelled as verification
        /// responses.
        /// </summary>
        public static bool DeviceLookupResponse(ILogging logger, RoamingDeviceLookupResponseData data)
        {
            if (data == null)
            {
                return false;
            }

            if (!Validate.DeviceId(data.DeviceId))
            {
                if (logger != null)
                {
                    logger.LogWarn("device verification response: invalid or missing device id: [{0}]", data.DeviceId ?? string.Empty);
                }
                return false;
            }

            if (!Validate.OriginId(data.OriginId))
            {
                if (logger != null)
                {
                    logger.LogWarn("device verification response: invalid or missing origin id: [{0}]", data.OriginId ?? string.Empty);
                }
                return false;
            }

            if (!Validate.ProfileHost(data.ProfileHostname))
            {
                if (logger != null)
                {
                    logger.LogWarn("device verification response: invalid profile host: [{0}]", data.ProfileHostname ?? string.Empty);
                }
                return false;
            }

            return true;
        }

        /// <summary>
        /// Passes when SimpleAES decrypts the secret to a non-empty string; any exception thrown
        /// while decrypting leaves the result empty and so fails.
        /// </summary>
        public static bool RoamingProfileSecret(string secret)
        {
            string decryptedPassword = string.Empty;
            
            try
            {
                using (SimpleAES crypto = new SimpleAES())
                {
                    decryptedPassword = crypto.DecryptString(secret);
                }
            }
            catch (Exception) { }

            // password must not be null or empty after decrypting
            return !string.IsNullOrEmpty(decryptedPassword);
        }

        /// <summary>
        /// Rejects a profile whose CreationTime, in whole seconds since the Unix epoch, is later
        /// than the current UTC second; an equal value passes, and this failure is not logged. The
        /// secret must then decrypt, and both the VPN host and the profile host must be valid host
        /// names, which here are required rather than optional.
        /// </summary>
        public static bool RoamingProfile(ILogging logger, RoamingDeviceProfileResponseData profile)
        {
            if (profile == null)
            {
                return false;
            }

            // CreationTime must not be from the future
            // According to API specs it's measured in seconds since Unix Epoch
            DateTime time = DateTime.UtcNow;

            // UtcNow conversion to Unix Epoch: https://en.wikipedia.org/wiki/Unix_time
            var epoch = time - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

            // Truncated to whole seconds, so a creation time within the current second still
            // compares equal.
            UInt64 epoch64 = (UInt64)epoch.TotalSeconds;
            
            if (profile.CreationTime > epoch64)
            {
                return false;
            }

            if (!RoamingProfileSecret(profile.Secret))
            {
                if (logger != null)
                {
                    logger.LogWarn("roaming profile: invalid or missing secret");
                }
                return false;
            }

            if (!Validate.Hostname(profile.VpnHostname))
            {
                if (logger != null)
                {
                    logger.LogWarn("roaming profile: invalid or missing vpn host: [{0}]", profile.VpnHostname);
                }
                return false;
            }

            if (!Validate.Hostname(profile.ProfileHostname))
            {
                if (logger != null)
                {
                    logger.LogWarn("roaming profile: invalid or missing profile host: [{0}]", profile.ProfileHostname);
                }
                return false;
            }

            return true;
        }
    }
}
