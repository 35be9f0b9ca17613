/*
 * Works out the installed .NET Framework version from the running CLR version and the registry
 * keys under HKLM NDP. GetDotNetFrameworkVersion is the only public entry point, and it reads
 * Environment.Version to choose a path. A 2.x runtime gets a fixed label. A 4.0.30319 runtime is
 * looked up by its Release DWORD under v4\Full. For builds other than 42000, that lookup can fall
 * back to scanning v4-prefixed subkeys for the newest version and service pack. Each lookup
 * reports success as a bool, returns its label through an out string, and turns exceptions into a
 * false result; the class keeps no state between calls.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using System.Text.RegularExpressions;

namespace Core
{
    public static class DotNetVersionCheck
    {
        #region private struct DotNetVersionInfo
        /// <summary>
        /// This structure contains most valuable information 
        /// about a .NETFramework installation
        /// </summary>
        private struct DotNetVersionInfo
        {
            #region public string version
            /// <summary>
            /// The version of the .NETFramework
            /// </summary>
            public string version;
            #endregion

            #region public string sp
            /// <summary>
            /// The Service Pack of the installation
            /// </summary>
            public string sp;
            #endregion
        }
        #endregion
        #region private static bool GetInstalledDotNetFrameworkVersionFor45AndUp(out string version)

        /// <summary>
        /// Retrieves the version of the installed .NETFramework - when .NET 4.5 or later is installed
        /// </summary>
        /// <param name="version">the resulting dot net version</param>
        /// <returns>whether it was successful</returns>
        private static bool GetInstalledDotNetFrameworkVersionFor45AndUp(out string version)
        {
            // Set before the try so that every false return, including the one after a caught
            // exception, leaves an empty string.
            version = string.Empty;

            try
            {
                // OpenSubKey returns null for a missing key, which skips to the final false; the
                // using block disposes the key on every exit.
                using (RegistryKey ndpKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full\"))
                {
                    if (ndpKey != null)
                    {
                        // https://support.microsoft.com/en-gb/help/3151800/the-net-framework-versions-and-dependency-information
                        RegistryValueKind rvKind = ndpKey.GetValueKind("Release");
                        // GetValueKind throws when the Release value is absent, and the catch
                        // turns that into false; a non-DWORD kind is rejected here because the int
                        // cast below would fail on it.
                        if (RegistryValueKind.DWord != rvKind)
                        {
                            return false;
                        }
                        // The default of 0 only applies if the value cannot be read, and 0 is
                        // treated as no release recorded.
                        int releaseKey = (int)ndpKey.GetValue("Release", 0, RegistryValueOptions.None);
                        if (releaseKey == 0)
                        {
                            return false;
                        }
                        // Thresholds are tested from highest to lowest, so the first match is the
                        // highest version whose threshold the key reaches. For example, 461810
                        // fails 528040, passes 461808 and yields "4.7.2". Every key at or above
                        // 528040 is reported only as "4.8+".
                        if (releaseKey >= 528040)
                        {
                            version = "4.8+";
                        }
                        else if (releaseKey >= 461808)
                        {
                            version = "4.7.2";
                        }
                        else if (releaseKey >= 461308)
                        {
                            version = "4.7.1";
                        }
                        else if (releaseKey >= 460798)
                        {
                            version = "4.7";
                        }
                        else if (releaseKey >= 394802)
                        {
                            version = "4.6.2";
                        }
                        else if (releaseKey >= 394254)
                        {
                            version = "4.6.1";
                        }
                        else if (releaseKey >= 393295)
                        {
                            version = "4.6";
                        }
                        else if (releaseKey >= 379893)
                        {
                            version = "4.5.2";
                        }
                        else if (releaseKey >= 378675)
                        {
                            version = "4.5.1";
                        }
                        else if (releaseKey >= 378389)
                        {
                            version = "4.5";
                        }
                        else
                        {
                            // A key below the lowest threshold yields false with the version still
                            // empty.
                            return false;
                        }

                        return true;
                    }
                }
            }
            catch (Exception)
            {
            }

            // Reached when the v4\Full key is missing or an exception was caught.
            return false;
        }
        #endregion
        #region private static bool GetInstalledDotNetFrameworkVersionBetween4And45(out string version)

        /// <summary>
        /// Retrieves the version of the newest installed .NETFramework - when .NET 4.0 is installed
        /// </summary>
        /// <param name="version">the resulting dot net version</param>
        /// <returns>whether it was successful</returns>
        private static bool GetInstalledDotNetFrameworkVersionBetween4And45(out string version)
        {
            // The try also covers building the list, so any registry failure ends at the final
            // false with an empty version.
            try
            {
                // Collects the version and SP strings of every install entry found; the newest
                // entry is chosen after the scan.
                List<DotNetVersionInfo> installedDotNetVersions = new List<DotNetVersionInfo>();
                version = string.Empty;

                // Opens the registry key for the .NET Framework entry.
                using (RegistryKey ndpKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\"))
                {
                    if (ndpKey == null)
                    {
                        return false;
                    }

                    foreach (string versionKeyName in ndpKey.GetSubKeyNames())
                    {
                        // Skip .NET Framework 4.5 version information
                        if (versionKeyName == "v4")
                        {
                            continue;
                        }

                        // Keeps names that start with "v4" but are longer than "v4", and drops
                        // every other runtime key; the bare "v4" key was already skipped because
                        // the Release lookup handles it.
                        if (!versionKeyName.StartsWith("v4"))
                        {
                            continue;
                        }

                        using (RegistryKey versionKey = ndpKey.OpenSubKey(versionKeyName))
                        {
                            if (versionKey == null)
                            {
                                continue;
                            }

                            // A missing Install value defaults to empty. Here any non-empty
                            // Install value counts, while subkeys below must hold exactly "1". A
                            // key with both Install and Version is recorded directly and its
                            // subkeys are not searched.
                            string installStatus = versionKey.GetValue("Install", string.Empty).ToString();
                            if (!string.IsNullOrEmpty(installStatus))
                            {
                                string currentVersion = versionKey.GetValue("Version", string.Empty).ToString();
                                string sp = versionKey.GetValue("SP", string.Empty).ToString();
                                if (!string.IsNullOrEmpty(currentVersion))
                                {
                                    installedDotNetVersions.Add(new DotNetVersionInfo() { version = currentVersion, sp = sp });
                                    continue;
                                }
                            }

                            // Otherwise look for installed versions in the subkeys
                            foreach (string subKeyName in versionKey.GetSubKeyNames())
                            {
                                // Subkeys are only searched when the version key itself lacks a
                                // usable Install or Version value.
                                using (RegistryKey subkey = versionKey.OpenSubKey(subKeyName))
                                {
                                    if (subkey == null)
                                    {
                                        continue;
                                    }
                                    installStatus = subkey.GetValue("Install", string.Empty).ToString();
                                    // The value is compared as text, so a DWORD 1 matches through
                                    // its ToString form "1".
                                    if ("1" == installStatus)
                                    {
                                        // The build version of .NETFramework
                                        string currentVersion = subkey.GetValue("Version", string.Empty).ToString();
                                        string sp = subkey.GetValue("SP", string.Empty).ToString();
                                        if (!string.IsNullOrEmpty(currentVersion))
                                        {
                                            installedDotNetVersions.Add(new DotNetVersionInfo() { version = currentVersion, sp = sp });
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                // finding the newest installed .NETFramework version
                // version is in format ({Major:d}.{Instalation:d}.{servicepack:d}

                int majorNumber = 0;
                int installationNumber = 0;
                int spNumber = 0;
                // The pattern needs two dot-separated digit runs followed by a dot and at least
                // one more character. For example, "4.0.30319" gives groups 4 and 0, while "4.0"
                // does not match and is skipped. The pattern is unanchored, so a match anywhere in
                // the string counts.
                Regex r = new Regex(@"(\d+)\.(\d+)\..+");

                // Entries are compared by major, then installation, then SP. For example, with
                // 4.0.30319 SP0 followed by 4.0.30319 SP1, the first sets 4/0/0 and the second
                // only raises spNumber to 1.
                foreach (DotNetVersionInfo versionInfo in installedDotNetVersions)
                {
                    int spPackage;
                    // An empty or non-numeric SP string counts as service pack 0.
                    if (!int.TryParse(versionInfo.sp, out spPackage))
                    {
                        spPackage = 0;
                    }

                    // 4.0.30319
                    Match m = r.Match(versionInfo.version);
                    if (!m.Success)
                    {
                        continue;
                    }
                    int number1;
                    int number2;
                    // Parsing can still fail when a digit run is too large for an int; such
                    // entries are skipped.
                    if (!(int.TryParse(m.Groups[1].Value, out number1) && int.TryParse(m.Groups[2].Value, out number2)))
                    {
                        continue;
                    }

                    // Is this version bigger than the previously known?
                    if (number1 > majorNumber)
                    {
                        // A higher major replaces all three numbers, so a lower installation or SP
                        // from the new entry overrides the old values.
                        majorNumber = number1;
                        installationNumber = number2;
                        spNumber = spPackage;
                    }
                    else if (majorNumber == number1 && number2 > installationNumber)
                    {
                        installationNumber = number2;
                        spNumber = spPackage;
                    }
                    else if (majorNumber == number1 && installationNumber == number2 && spPackage > spNumber)
                    {
                        spNumber = spPackage;
                    }
                }

                // E.g. major 4, installation 0, sp 1 gives "4.0 sp1"; sp 0 gives "4.0". If nothing
                // matched, the result is false with an empty version.
                if (majorNumber == 0)
                {
                    // A major of 0 means no entry produced a usable version.
                    return false;
                }
                if (spNumber != 0)
                {
                    version = string.Format("{0}.{1} sp{2}", majorNumber, installationNumber, spNumber);
                }
                else
                {
                    version = string.Format("{0}.{1}", majorNumber, installationNumber);
                }
                return true;
            }
            catch (Exception)
            {
            }

            // Only reached after a caught exception, which discards any partial result.
            version = string.Empty;
            return false;
        }
        #endregion
        #region public static bool GetDotNetFrameworkVersion(out string runtimeVersion, out string frameworkVersion)

        /// <summary>
        /// Gets the version information of the installed .NETFramework
        /// </summary>
        /// <param name="runtimeVersion">The resulting .NET Runtime</param>
        /// <param name="frameworkVersion">The resulting .NETFramework</param>
        /// <returns>whether the .NETFramework version was determined</returns>
        public static bool GetDotNetFrameworkVersion(out string runtimeVersion, out string frameworkVersion)
        {
            // https://msdn.microsoft.com/en-us/library/system.environment.version(v=vs.110).aspx
            // 4.0, 4.5, 4.6 Version() 4, .30319 .42000
            frameworkVersion = null; // no Framework version by default

            // The runtime string is returned even when no framework version can be determined.
            runtimeVersion = Environment.Version.ToString();
            // A 2.x CLR is reported as "3.5 sp1".
            if (runtimeVersion.StartsWith("2."))
            {
                // This path returns without reading the registry.
                frameworkVersion = "3.5 sp1";
                return true;
            }
            else if (runtimeVersion == "4.0.30319.42000")
            {
                // A runtime of exactly 4.0.30319.42000 relies on the Release lookup alone, with no
                // fallback to the subkey scan.
                return GetInstalledDotNetFrameworkVersionFor45AndUp(out frameworkVersion);
            }
            else if (runtimeVersion.StartsWith("4.0.30319."))
            {
                // 4.5 to 4.5.2 also run a 4.0.30319 CLR below build 42000, so the 4.5+ release
                // check comes first and the 4.0 lookup only when it finds nothing.
                return GetInstalledDotNetFrameworkVersionFor45AndUp(out frameworkVersion)
                    || GetInstalledDotNetFrameworkVersionBetween4And45(out frameworkVersion);
            }

            // Any other runtime version returns false, with frameworkVersion still null rather
            // than empty.
            return false;
        }
        #endregion
    }
}
