/*
 * Overrides the Windows DNS client's DNSQueryTimeouts registry value while DNS is redirected to
 * localhost for IPv4 or IPv6, and restores the earlier value afterwards. Redirection events update
 * one stored choice per address family. If either choice is localhost the override is written,
 * otherwise the old value is restored. Before writing, the current registry value is copied to a
 * backup file unless it is this class's own earlier write, recognised through a second file that
 * holds the last timeout written. Restoring writes the backup back only if the registry still
 * holds that write, then deletes both files. CalculateDnsTimeouts turns the configured setting
 * into a per-resolver delay and a global timeout, and the dummy class does nothing and reports
 * zeros.
 */
using System;
using System.Net.Sockets;
using System.Security.Cryptography;
using Microsoft.Win32;
using System.IO;

namespace Core
{
    public class DnsTimeoutManager : IDnsTimeoutManager
    {
        private readonly ILogging _logger;    
        private readonly string _workingDirectory;
        private readonly INicManager _nicManager;
        private readonly RegistryKey _hive;
        private DnsRedirectionChoice _redirectionChoice4;
        private DnsRedirectionChoice _redirectionChoice6;

        /// <summary>
        /// These paths are static but set in every constructor, so the last instance built decides
        /// them for all instances.
        /// </summary>
        private static string _dnsTimeoutBackupFilePath;
        private static string _dnsTimeoutLastOverrideValuePath;

        private static string _dnscacheRegistryPath = "System\\CurrentControlSet\\Services\\Dnscache\\Parameters";
        private static string _dnsQueryTimeoutsKeyVal = "DNSQueryTimeouts";

        /// <summary>
        /// Configured setting. 0 turns the override off, a positive value is the global timeout,
        /// and a negative value gives the per-resolver delay through its absolute value.
        /// </summary>
        private volatile int _timeoutOverrideValue;
        /// <summary>
        /// Timeout last passed to SetGlobalDnsTimeout. This, not SpecifiedDnsTimeout, is the number
        /// written to the registry.
        /// </summary>
        public int _appliedDnsTimeout;

        public int SpecifiedDnsTimeout
        {
            get
            {
                return _timeoutOverrideValue;
            }
            set
            {
                _timeoutOverrideValue = value;
            }
        }

        public DnsTimeoutManager(ILogging logger, INicManager nicManager, string workingDirectory, RegistryKey registryHive)
        {
            _logger = new LogWrapper(logger, "DnsTimeoutManager: ");
            _hive = registryHive;
            _workingDirectory = workingDirectory;
            _dnsTimeoutBackupFilePath = Path.Combine(workingDirectory, "SystemDNSTimeouts.txt");
            _dnsTimeoutLastOverrideValuePath = Path.Combine(workingDirectory, "SystemDNSTimeoutsLastOverrideValue.txt");
            _nicManager = nicManager;
            _redirectionChoice4 = DnsRedirectionChoice.UseDefault;
            _redirectionChoice6 = DnsRedirectionChoice.UseDefault;
        }

        public void Start()
        {
            // Restoring at start undoes an override left by an earlier run, provided the registry
            // still holds that run's value.
            restoreSystemDnsTimeoutValues();
            _nicManager.RedirectionChangeAppliedEvent += new RedirectionChangeAppliedCallback(RedirectionChangeApplied_Callback);
        }

        public void Stop()
        {
            restoreSystemDnsTimeoutValues();
            _nicManager.RedirectionChangeAppliedEvent -= new RedirectionChangeAppliedCallback(RedirectionChangeApplied_Callback);
        }

        /// <summary>
        /// The override stays while either family uses localhost. For example, IPv4 to localhost
        /// with IPv6 on default writes the override, and IPv4 back to default then restores.
        /// </summary>
        private void RedirectionChangeApplied_Callback(AddressFamily af, DnsRedirectionChoice previous, DnsRedirectionChoice current, NicDetails[] nicDefaults)
        {
            if (AddressFamily.InterNetwork == af)
            {
                _redirectionChoice4 = current;
            }
            if (AddressFamily.InterNetworkV6 == af)
            {
                _redirectionChoice6 = current;
            }
            if ((DnsRedirectionChoice.UseLocalhost == _redirectionChoice4) || (DnsRedirectionChoice.UseLocalhost == _redirectionChoice6))
            {
                overrideSystemDnsTimeoutValues();
            }
            else
            {
                restoreSystemDnsTimeoutValues();
            }
        }

        //get timeout value that beacon last wrote so that it doesn't write over something that wasn't written by beacon i.e. group policy
        public string getLastOverrideTimeoutValue()
        {
            try
            {
                if (File.Exists(_dnsTimeoutLastOverrideValuePath))
                {
                    return File.ReadAllText(_dnsTimeoutLastOverrideValuePath);
                }
            }
            catch (FileNotFoundException)
            {
                // nothing; then the value should be null
            }
            catch (Exception e)
            {
                _logger.LogError("Failed to read dns timeout override file: {0}", e);
            }
            return null;
        }

        //get current system dns timeout values, return NULL if values are not found
        public string[] getCurrentSystemDNSTimeoutValues()
        {
            try
            {
                // Any exception is logged and gives null. So do a missing key or value, or a value
                // that is not a string array, through the as cast.
                using (RegistryKey rk = _hive.OpenSubKey(_dnscacheRegistryPath, true))
                {
                    if (rk != null)
                    {
                        object values = rk.GetValue(_dnsQueryTimeoutsKeyVal, null);
                        if (values != null)
                        {
                            return values as string[];
                        }
                    }
                }
            }
            catch (Exception e)
            {
                _logger.LogError("Exception while attempting OpenSubKey(): {0}", e);
            }

            return null;
        }

        //sets custom system dns timeout values, overriding the values in the registry
        public void setSystemTimeoutValues(string[] values)
        {

            try
            {
                using (RegistryKey rk = _hive.OpenSubKey(_dnscacheRegistryPath, true))
                {
                    if (rk != null)
                    {
                        // Null deletes the value and raises no error if it is absent. Restoring
                        // without a backup therefore leaves the value unset, as it was before the
                        // override.
                        if (values != null)
                        {
                            rk.SetValue(_dnsQueryTimeoutsKeyVal, values, RegistryValueKind.MultiString);
                        }
                        else
                        {
                            rk.DeleteValue(_dnsQueryTimeoutsKeyVal, false);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                _logger.LogError("Exception while attempting to write system dns timeout(): {0}", e);
            }
        }

        //read values from backup file
        public string[] readSystemDNSTimeoutBackupValues()
        {
            try
            {
                if (File.Exists(_dnsTimeoutBackupFilePath))
                {
                    // Each line becomes one string of the multi-string value on restore.
                    return File.ReadAllLines(_dnsTimeoutBackupFilePath);
                }
            }
            catch (FileNotFoundException)
            {
                // nothing; then the value should be null
            }
            catch (Exception e)
            {
                _logger.LogError("Exception while attempting to read backup Dns timeout values: {0}", e);
            }

            return null;
        }

        //save values to backup file
        public void saveBackupValues(string[] values)
        {
            try
            {
                File.WriteAllLines(_dnsTimeoutBackupFilePath, values);
            }
            catch (Exception e)
            {
                _logger.LogError("Failed to write bakcup file: {0}", e);
            }
        }

        //save the current custom timeout values to the backup file if it doesn't qual the last override value, otherwise delete the backup file
        //if the value in the registry is null, delete the bakcup file
        public void saveSystemDnsTimeoutValues()
        {
            string lastOverrideTimeoutValue = getLastOverrideTimeoutValue();
            string[] lastSetValues = getCurrentSystemDNSTimeoutValues();
            if (lastSetValues != null)
            {
                // The backup is skipped only when the registry holds exactly two strings and the
                // first equals the last written timeout. For example, registry {"5","0"} with "5"
                // in the marker file is this class's own write, so the existing backup is kept.
                if (lastSetValues.Length != 2 || //not valid - should be a count array
                    lastOverrideTimeoutValue == null || //no override values were ever made
                    lastSetValues[0] != lastOverrideTimeoutValue
                ) //the value in the registry does not equal the last value that Beacon wrote, so it was edited by the user or something else
                {
                    saveBackupValues(lastSetValues);
                }
            }
            else
            {
                // When the registry has no value, a stale backup is removed so a later restore
                // deletes the value instead of writing old data.
                if (File.Exists(_dnsTimeoutBackupFilePath))
                {
                    File.Delete(_dnsTimeoutBackupFilePath);
                }
            }
        }

        //restore system dns timeout values from the backup file and then delete that file, only if the current value in the registry is our custom set value
        public void restoreSystemDnsTimeoutValues()
        {
            string lastOverrideTimeoutValue = getLastOverrideTimeoutValue();
            string[] backupValues = readSystemDNSTimeoutBackupValues();
            string[] currentSystemValues = getCurrentSystemDNSTimeoutValues();

            // If something else changed the value since the override, the registry is left alone.
            // The backup and marker files are deleted either way.
            if (currentSystemValues != null && currentSystemValues.Length == 2 && lastOverrideTimeoutValue != null && currentSystemValues[0] == lastOverrideTimeoutValue)
            {
                setSystemTimeoutValues(backupValues);
            }

            if (File.Exists(_dnsTimeoutBackupFilePath))
            {
                File.Delete(_dnsTimeoutBackupFilePath);
            }

            if (File.Exists(_dnsTimeoutLastOverrideValuePath))
            {
                File.Delete(_dnsTimeoutLastOverrideValuePath);
            }
        }

        public void SetGlobalDnsTimeout(int timeout)
        {
            // The registry is rewritten only when the timeout actually changes and localhost
            // redirection is active. Otherwise the new number waits for the next redirection
            // event.
            if (_appliedDnsTimeout != timeout) //it has changed
            {
                _appliedDnsTimeout = timeout;
                if ((DnsRedirectionChoice.UseLocalhost == _redirectionChoice4) || (DnsRedirectionChoice.UseLocalhost == _redirectionChoice6))
                {
                    overrideSystemDnsTimeoutValues();
                }
            }
        }

        public int getDnsTimeout()
        {
            return _appliedDnsTimeout;
        }

        public void overrideSystemDnsTimeoutValues()
        {
            // SpecifiedDnsTimeout 0 means the override is off, so the original values are restored
            // even while redirection is active.
            if (SpecifiedDnsTimeout == 0)
            {
                restoreSystemDnsTimeoutValues();
            }
            else
            {
                try
                {
                    // Must run before the marker is rewritten, because it compares the registry
                    // against the old marker to decide whether to back up.
                    saveSystemDnsTimeoutValues();
                    File.WriteAllText(_dnsTimeoutLastOverrideValuePath, _appliedDnsTimeout.ToString());
                    //setting second value to "0" restores the default (3) retry count
                    string[] values = new string[] { _appliedDnsTimeout.ToString(), "0" };
                    // For example, an applied timeout of 7 writes {"7","0"} and leaves "7" in the
                    // marker file, so later saves and restores recognise the value.
                    setSystemTimeoutValues(values);
                }
                catch (Exception e)
                {
                    _logger.LogError("Failed to override system dns timeout settings: {0}", e);
                }
            }
        }

        /// <summary>
        /// Negative example: -1 with 3 resolvers raises the delay to 2 and gives a global timeout
        /// of 3*2+1=7. Positive example: 5 with 4 resolvers gives 1.25 per resolver, which is under
        /// 2, so the global timeout becomes 4*2+1=9.
        /// </summary>
        public void CalculateDnsTimeouts(int resolverCount, out double perResolverDelay, out int globalTimeout)
        {
            perResolverDelay = 0;
            globalTimeout = 0;

            var setting = _timeoutOverrideValue;
            // With the setting at 0, both outputs stay 0 and the applied timeout is not consulted.
            if (0 == setting)
            {
                return;
            }

            if (setting < 0)
            {
                perResolverDelay = Math.Abs(setting);
                if (perResolverDelay < 2)
                {
                    perResolverDelay = 2;
                }
                globalTimeout = (int)((resolverCount * perResolverDelay) + 1);
                
            }
            else
            {
                globalTimeout = setting;
                perResolverDelay = (double)globalTimeout / (double)resolverCount;
                if (perResolverDelay < 2)
                {
                    globalTimeout = resolverCount * 2 + 1;
                }
            }

            // The applied global timeout acts as a floor. For example, a calculated 7 becomes 9
            // when 9 is already applied.
            if (_appliedDnsTimeout > globalTimeout)
            {
                globalTimeout = _appliedDnsTimeout;
            }

            // The delay is always worked out again from the final global timeout. For example, 13
            // with 4 resolvers gives (13-1)/4 = 3.0, whatever per-resolver value was calculated above.
            perResolverDelay = (globalTimeout - 1) / (double)resolverCount;
        }

    }

    public class DnsTimeoutManagerDummy : IDnsTimeoutManager
    {
        public DnsTimeoutManagerDummy(ILogging logger, INicManager nicManager, string workingDirectory)
        {
        }
        public void Start()
        {
        }

        public void Stop()
        {
        }
        public int SpecifiedDnsTimeout
        {
            get
            {
                return 0;
            }
            set
            {
            }
        }

        public void SetGlobalDnsTimeout(int timeout)
        {
        }

        public void CalculateDnsTimeouts(int resolverCount, out double perResolverDelay, out int globalTimeout)
        {
            perResolverDelay = 0;
            globalTimeout = 0;
        }
    }
}
