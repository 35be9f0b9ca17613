using System.Threading;

namespace Core
{
    /// <summary>
    /// Checks a connected tunnel with ProbeTunnel on a thread of its own, every IpProtection.ProbeInterval, and
    /// calls the owner's TunnelProbeFailed once ProbeTunnel reports the tunnel unusable. A run ends
    /// with that report or with Stop; the owner starts a new run after it reconnects.
    /// </summary>
    public class TunnelProbe
    {
        /// <summary>
        /// The stop flag of one run. Each run has its own, so a run that is still ending cannot be
        /// revived by the next Start.
        /// </summary>
        private class Run
        {
            public bool stopped;
        }

        private readonly ILogging _logger;
        private readonly IpProtection _owner;
        private readonly object _lock = new object();
        private Thread _thread;
        private Run _run;

        public TunnelProbe(ILogging logger, IpProtection owner)
        {
            _logger = logger;
            _owner = owner;
        }

        public bool IsAlive
        {
            get { lock (_lock) return _thread != null && _thread.IsAlive; }
        }

        public void Start()
        {
            lock (_lock)
            {
                if (_thread != null && _thread.IsAlive)
                {
                    return;
                }

                // Failures counted against an earlier tunnel must not count against this one.
                ProbeTunnel.Reset();

                Run run = new Run();
                _run = run;
                _thread = new Thread(() => ThreadProc(run));
                _thread.IsBackground = true;
                _thread.Name = "Tunnel Probe";
                _thread.Start();
            }
        }

        /// <summary>
        /// Ends the current run and waits for its thread, at most the length of one probe. No
        /// failure is reported once Stop has been called.
        /// </summary>
        public void Stop()
        {
            lock (_lock)
            {
                if (_run != null)
                {
                    lock (_run)
                    {
                        _run.stopped = true;
                        Monitor.PulseAll(_run);
                    }
                    _run = null;
                }

                if (_thread != null && _thread != Thread.CurrentThread)
                {
                    _thread.Join();
                }
                _thread = null;
            }
        }

        private void ThreadProc(Run run)
        {
            _logger.LogDebug("tunnel probe started");
            while (true)
            {
                lock (run)
                {
                    if (!run.stopped)
                    {
                        Monitor.Wait(run, (int)IpProtection.ProbeInterval);
                    }
                    if (run.stopped)
                    {
                        break;
                    }
                }

                if (!ProbeTunnel.Probe())
                {
                    // The report is made under the run's lock, so it cannot slip in after Stop
                    // has marked the run stopped. TunnelProbeFailed only queues work.
                    lock (run)
                    {
                        if (!run.stopped)
                        {
                            _logger.LogInfo("tunnel probe failed; notifying owner");
                            _owner.TunnelProbeFailed();
                        }
                    }
                    break;
                }
            }
            _logger.LogDebug("tunnel probe stopped");
        }
    }
}
