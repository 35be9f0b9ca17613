/*
 * Keeps a process-wide registry of every timer of this type so they can all be paused and resumed
 * together. PauseTimers disables the enabled ones and remembers them, and RestoreTimers re-enables
 * exactly those and then forgets them. A single lock guards both lists.
 */
using System.Collections.Generic;
using System.Timers;

namespace Core
{
    /// <summary>
    /// Each instance joins the static registry when it is constructed and leaves it when disposed.
    /// </summary>
    public class ManagedTimer : Timer
    {
        private static readonly object s_lock = new object();
        private static readonly List<ManagedTimer> s_managedTimers = new List<ManagedTimer>();
        private static readonly List<ManagedTimer> s_toEnable = new List<ManagedTimer>();

        public ManagedTimer()
        {

            lock (s_lock)
            {
                s_managedTimers.Add(this);
            }

        }

        public ManagedTimer(double intervalMillis)
            : base(intervalMillis)
        {
            lock(s_lock)
            {
                s_managedTimers.Add(this);
            }
        }

        // A disposed timer leaves both lists, so they hold only live timers.
        protected override void Dispose(bool disposing)
        {
            lock (s_lock)
            {
                s_managedTimers.Remove(this);
                s_toEnable.Remove(this);
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Only timers that are enabled at the time are recorded. A second pause before a restore
        /// adds nothing, since the earlier pause already disabled them.
        /// </summary>
        public static void PauseTimers()
        {
            lock(s_lock)
            {
                foreach (var timer in s_managedTimers)
                {
                    if (timer.Enabled)
                    {
                        s_toEnable.Add(timer);
                        timer.Enabled = false;
                    }
                }
            }
        }

        /// <summary>
        /// Timers enabled by other code since the pause stay enabled. Clearing the list makes a
        /// second restore do nothing.
        /// </summary>
        public static void RestoreTimers()
        {
            lock(s_lock)
            {
                foreach(var timer in s_toEnable)
                {
                    timer.Enabled = true;
                }

                s_toEnable.Clear();
            }
        }
    }
}
