using System.Diagnostics;

namespace Core
{
    /// <summary>
    /// Starts helper programs with no window and does not wait for them to finish.
    /// </summary>
    public static class ProcessManager
    {
        public static void LaunchProcess(string exePath, string arguments)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo(exePath, arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true
            };
            // Disposing releases only this process's handle to it; the program keeps running.
            Process.Start(startInfo).Dispose();
        }
    }
}
