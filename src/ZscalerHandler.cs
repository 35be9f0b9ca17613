/*
 * Tracks the pid of the zsatunnel process and reports it through the callback. Start starts a
 * 10-second auto-reset timer and reads the pid once. Each tick rereads it, passes it to
 * SetKnownZsaPid, and calls IgnoreZScalerPIDImmediately only when the pid differs from the
 * previous value. Stop clears the stored pid and stops the timer.
 */
using System.Diagnostics;
using System.Linq;
using Core.Helpers;

namespace Core
{
    public class ZscalerHandler
    {
        private readonly Logging _logger;
        private readonly ManagedTimer _monitorTimer;
        private readonly IAnyConnectAPICallback _callback;
        private readonly DnsProtection _dnsProtection;
        
        private readonly string zscalerProcessName = "zsatunnel";
        /// <summary>
        /// Zero means no zsatunnel process was found.
        /// </summary>
        private uint _zsaPid = 0;

        public ZscalerHandler(Logging logger, DnsProtection dnsProtection, IAnyConnectAPICallback callback)
        {
            _logger = logger;
            _dnsProtection = dnsProtection;
            _callback = callback;
            _monitorTimer = new ManagedTimer
            {
                AutoReset = true,
                Interval = 10000d /* ms */
            };
            _monitorTimer.Elapsed += _monitorTimer_Elapsed;
        }

        /// <summary>
        /// Detaches the tick handler when the instance is finalized.
        /// </summary>
        ~ZscalerHandler()
        {
            _monitorTimer.Elapsed -= _monitorTimer_Elapsed;
        }

        public void Start()
        {
            _monitorTimer.Start();
            UpdatePid();
            _logger.LogDebug("Ignoring traffic coming from zsa tunnel process. {0}", _zsaPid);
        }
        
        public void Stop()
        {
            // SetKnownZsaPid is not called here, so the callback keeps the last pid it was given.
            _zsaPid = 0;
            _monitorTimer.Stop();
            _logger.LogDebug("Stopping zsa process monitor");
        }

        private void _monitorTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // A restart that changes the pid from 4120 to 5388 triggers the ignore call, and so
            // does the process exiting (4120 to 0).
            var startingPid = _zsaPid;
            UpdatePid();
            var endingPid = _zsaPid;

            if (startingPid != endingPid)
            {
                _logger.LogDebug("zsatunnel.exe pid changed from {0} => {1} , updating kdf ignore_pids list.", startingPid, endingPid);
                _callback.IgnoreZScalerPIDImmediately();
            }
        }

        private void UpdatePid()
        {
            // The name is matched without the .exe extension, and the first of several matches is
            // used.
            var zscalerProcess = Process.GetProcessesByName(zscalerProcessName);
            var zscalerFound = zscalerProcess.Length > 0;
            if (zscalerFound)
            {
                var process = zscalerProcess.FirstOrDefault();
                _zsaPid = (uint) process.Id;
            }
            else
            {
                _zsaPid = 0;
            }
            
            _logger.LogTrace("zsatunnel.exe pid has been updated to : {0}", _zsaPid);
            // Called on every update, even when the pid is unchanged or 0.
            _callback.SetKnownZsaPid(_zsaPid);
        }
    }
}
