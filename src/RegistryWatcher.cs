using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Threading;

namespace Core
{
    /// <summary>
    /// Watches registry keys, each together with everything beneath it, and raises
    /// KeyChangedEvent with the watched path when something under it changes. A background
    /// thread polls the watched keys and compares each with the snapshot it last saw.
    /// </summary>
    public class RegistryWatcher
    {
        public delegate void RegistryKeyChangedDelegate(string changedKey);

        public event RegistryKeyChangedDelegate KeyChangedEvent;

        private const int PollIntervalMilliseconds = 2000;

        private readonly ILogging _logger;
        private readonly object _lock = new object();
        private readonly Dictionary<string, WatchedKey> _watchedKeys = new Dictionary<string, WatchedKey>(StringComparer.OrdinalIgnoreCase);
        private Thread _thread;

        private class WatchedKey
        {
            public string Snapshot;
        }

        public RegistryWatcher(ILogging logger)
        {
            _logger = logger;
        }

        public bool IsAlive
        {
            get
            {
                lock (_lock)
                {
                    return _thread != null && _thread.IsAlive;
                }
            }
        }

        public void Start()
        {
            lock (_lock)
            {
                if (_thread != null)
                {
                    return;
                }
                _thread = new Thread(PollProc);
                _thread.IsBackground = true;
                _thread.Name = "Registry Watcher";
                _thread.Start();
            }
        }

        /// <summary>
        /// Does not wait for the polling thread; it leaves at its next check. The watched keys
        /// stay watched for a later Start.
        /// </summary>
        public void Stop()
        {
            lock (_lock)
            {
                _thread = null;
                Monitor.PulseAll(_lock);
            }
        }

        /// <summary>
        /// fullKeyPath starts with the hive name, e.g. "HKEY_LOCAL_MACHINE\\SYSTEM\\...". Returns
        /// false when the key cannot be read. Watching a key already watched keeps its snapshot.
        /// </summary>
        public bool WatchRegKey(string fullKeyPath)
        {
            lock (_lock)
            {
                if (_watchedKeys.ContainsKey(fullKeyPath))
                {
                    return true;
                }
                string snapshot = TakeSnapshot(fullKeyPath);
                if (snapshot == null)
                {
                    return false;
                }
                _watchedKeys.Add(fullKeyPath, new WatchedKey { Snapshot = snapshot });
                return true;
            }
        }

        public void StopWatchRegKey(string fullKeyPath)
        {
            lock (_lock)
            {
                _watchedKeys.Remove(fullKeyPath);
            }
        }

        private void PollProc()
        {
            while (true)
            {
                List<KeyValuePair<string, WatchedKey>> watched;
                lock (_lock)
                {
                    // Stop clears _thread, and a later Start sets a new one; either way this
                    // thread is done.
                    if (_thread != Thread.CurrentThread)
                    {
                        return;
                    }
                    Monitor.Wait(_lock, PollIntervalMilliseconds);
                    if (_thread != Thread.CurrentThread)
                    {
                        return;
                    }
                    watched = new List<KeyValuePair<string, WatchedKey>>(_watchedKeys);
                }

                // The registry is read and the handlers run outside the lock, so handlers can
                // call WatchRegKey and StopWatchRegKey.
                List<string> changedKeys = new List<string>();
                foreach (KeyValuePair<string, WatchedKey> entry in watched)
                {
                    string snapshot = TakeSnapshot(entry.Key);
                    if (snapshot != entry.Value.Snapshot)
                    {
                        entry.Value.Snapshot = snapshot;
                        changedKeys.Add(entry.Key);
                    }
                }

                foreach (string changedKey in changedKeys)
                {
                    RaiseKeyChanged(changedKey);
                }
            }
        }

        private void RaiseKeyChanged(string changedKey)
        {
            RegistryKeyChangedDelegate handler = KeyChangedEvent;
            if (handler == null)
            {
                return;
            }
            try
            {
                handler(changedKey);
            }
            catch (Exception ex)
            {
                _logger?.LogError("RegistryWatcher: error in key change handler for {0}: {1}", changedKey, ex.Message);
            }
        }

        /// <summary>
        /// Returns the names and values of the key and of every key beneath it as one string, or
        /// null when the key is missing or cannot be read.
        /// </summary>
        private string TakeSnapshot(string fullKeyPath)
        {
            int split = fullKeyPath.IndexOf('\\');
            RegistryReader.RegHive hive;
            if (split < 0 || !Enum.TryParse(fullKeyPath.Substring(0, split), out hive))
            {
                return null;
            }
            string subKeyPath = fullKeyPath.Substring(split + 1).TrimEnd('\\');

            try
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey((RegistryHive)hive, RegistryView.Default))
                using (RegistryKey key = baseKey.OpenSubKey(subKeyPath))
                {
                    if (key == null)
                    {
                        return null;
                    }
                    StringBuilder snapshot = new StringBuilder();
                    AppendKey(snapshot, key);
                    return snapshot.ToString();
                }
            }
            catch (Exception ex)
            {
                // A key deleted while it is being read ends up here.
                _logger?.LogDebug("RegistryWatcher: could not read {0}: {1}", fullKeyPath, ex.Message);
                return null;
            }
        }

        private static void AppendKey(StringBuilder snapshot, RegistryKey key)
        {
            snapshot.Append('[').Append(key.Name).Append("]\n");
            foreach (string valueName in key.GetValueNames())
            {
                object value = key.GetValue(valueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                snapshot.Append(valueName).Append('=');
                if (value is byte[])
                {
                    snapshot.Append(BitConverter.ToString((byte[])value));
                }
                else if (value is string[])
                {
                    snapshot.Append(String.Join("\0", (string[])value));
                }
                else
                {
                    snapshot.Append(Convert.ToString(value, CultureInfo.InvariantCulture));
                }
                snapshot.Append('\n');
            }
            foreach (string subKeyName in key.GetSubKeyNames())
            {
                using (RegistryKey subKey = key.OpenSubKey(subKeyName))
                {
                    if (subKey != null)
                    {
                        AppendKey(snapshot, subKey);
                    }
                }
            }
        }
    }
}
