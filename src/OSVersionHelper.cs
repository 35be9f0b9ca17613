/*
 * Returns the OS version string, and when the runtime reports Windows 6.2 asks the shell's ver
 * command instead, using its answer only when it names some other version.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace Core
{
    public static class OSVersionHelper
    {
        public static string GetVersion()
        {
            string ver = Environment.OSVersion.ToString();

            if (Environment.OSVersion.Version.Major == 6 && Environment.OSVersion.Version.Minor == 2)
            {
                string subVer = GetVer();
                // An empty answer, or one that still shows 6.2, keeps the runtime string.
                if (!string.IsNullOrEmpty(subVer) && !subVer.Contains(" 6.2."))
                {
                    ver = subVer;
                }
            }

            return ver;
        }

        private static string GetVer()
        {
            string cmd = Path.Combine(Environment.SystemDirectory, "cmd.exe");
            if (!File.Exists(cmd))
            {
                // Without cmd.exe no command is run, and the caller keeps the runtime string.
                return string.Empty;
            }

            ProcessStartInfo psi = new ProcessStartInfo
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                FileName = cmd,
                Arguments = "/c ver"
            };


            Process p = new Process { StartInfo = psi };
            p.Start();

            // Output is read to the end before waiting, because waiting first can stall a child
            // whose redirected output fills its pipe.
            string o = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            p.Dispose();

            string[] lines = o.Split('\n');
            foreach (string line in lines)
            {
                string l = line.Trim();
                if (l.Length > 0)
                {
                    return l;
                }
            }
            return string.Empty;
        }
    }
}
