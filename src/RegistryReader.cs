using Microsoft.Win32;
using System;
using System.Collections.Generic;

namespace Core
{
    /// <summary>
    /// Reads the local registry. An opened key is handed out as a handle number that stands for
    /// the key until RegCloseKey; UIntPtr.Zero means the key could not be opened.
    /// </summary>
    public static class RegistryReader
    {
        public enum RegHive
        {
            HKEY_LOCAL_MACHINE = (int)RegistryHive.LocalMachine
        }

        private static readonly object s_lock = new object();
        private static readonly Dictionary<uint, RegistryKey> s_openKeys = new Dictionary<uint, RegistryKey>();
        private static uint s_lastHandle = 0;

        /// <summary>
        /// Returns null when the key or the value is missing, or when the value is not a string.
        /// </summary>
        public static string GetRegString(RegHive hive, string subKeyPath, string valueName)
        {
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey((RegistryHive)hive, RegistryView.Default))
            using (RegistryKey key = baseKey.OpenSubKey(subKeyPath.TrimEnd('\\')))
            {
                if (key == null)
                {
                    return null;
                }
                return key.GetValue(valueName) as string;
            }
        }

        public static UIntPtr OpenRegKey32(RegHive hive, string subKey, bool writable)
        {
            return OpenRegKey(hive, subKey, writable, RegistryView.Registry32);
        }

        public static UIntPtr OpenRegKey64(RegHive hive, string subKey, bool writable)
        {
            return OpenRegKey(hive, subKey, writable, RegistryView.Registry64);
        }

        public static void RegCloseKey(UIntPtr handle)
        {
            RegistryKey key;
            lock (s_lock)
            {
                if (!s_openKeys.TryGetValue((uint)handle, out key))
                {
                    return;
                }
                s_openKeys.Remove((uint)handle);
            }
            key.Close();
        }

        private static UIntPtr OpenRegKey(RegHive hive, string subKey, bool writable, RegistryView view)
        {
            RegistryKey key;
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey((RegistryHive)hive, view))
            {
                key = baseKey.OpenSubKey(subKey.TrimEnd('\\'), writable);
            }
            if (key == null)
            {
                return UIntPtr.Zero;
            }
            lock (s_lock)
            {
                s_lastHandle++;
                s_openKeys.Add(s_lastHandle, key);
                return new UIntPtr(s_lastHandle);
            }
        }
    }
}
