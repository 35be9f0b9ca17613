/*
 * Checks WorkThread task order, its Stop, Join and Start racing each other, and the logging of
 * background tasks that throw, then ManagedTimer removal on Dispose and SimpleAES output checked
 * by Validate.RoamingProfileSecret. The race test sets its timing with HookLogger, which runs a
 * callback from inside the logger when a chosen message is written, so the test can act at an
 * exact point in the work thread's run. Several tests schedule an empty waiting task just before
 * Stop, and their assertions count on the earlier tasks having run by then.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Xunit;

namespace Core.Tests
{
    public class QueueAndSecretTests
    {
        [Fact]
        public void WorkThreadBlockedOnItsQueueRunsTasksInOrder()
        {
            WorkThread thread = new WorkThread(new TestLogger(), "queue test");
            List<int> ran = new List<int>();
            thread.Start();
            // Gives the new thread time to reach its wait on the empty queue, so the tasks below
            // reach a thread that is blocked rather than one still starting.
            Thread.Sleep(200);

            for (int i = 1; i <= 5; i++)
            {
                // The for variable is shared by all iterations; without this copy a lambda run
                // after the loop would read its final value, 6, instead of 1 to 5.
                int n = i;
                thread.ScheduleTask(() => ran.Add(n), "task " + n);
            }
            // The third argument true makes this a waiting task, the kind the race test logs as
            // 'waiting for task'; the assertion after Stop counts on the five earlier tasks having
            // run by then.
            thread.ScheduleTask(() => { }, "last", true);
            thread.Stop();

            Assert.Equal(new[] { 1, 2, 3, 4, 5 }, ran);
        }

        /// <summary>
        /// Runs Hook once, on the first trace or verbose line that holds HookOn.
        /// </summary>
        private class HookLogger : TestLogger, ILogging
        {
            /// <summary>
            /// Set this before Hook: once Hook is non-null, Run passes HookOn to Contains.
            /// </summary>
            public string HookOn;
            public Action Hook;

            private void Run(string format, object[] data)
            {
                // Copying Hook and clearing the field before the call makes the hook run once
                // only, and a trace or verbose line that the hook itself causes does not start it
                // again.
                Action hook = Hook;
                if (hook != null && string.Format(format, data).Contains(HookOn))
                {
                    Hook = null;
                    hook();
                }
            }

            /// <summary>
            /// Listing ILogging again in the base list lets these explicit implementations replace
            /// TestLogger's for calls made through the interface. The inner LogTrace and LogVerbose
            /// calls go to TestLogger's public methods, so the line is recorded only after the hook
            /// returns.
            /// </summary>
            void ILogging.LogTrace(string format, params object[] data) { Run(format, data); LogTrace(format, data); }
            void ILogging.LogVerbose(string format, params object[] data) { Run(format, data); LogVerbose(format, data); }

            public int Count(string text)
            {
                // Locked because the work thread adds lines while the test polls.
                lock (Lines) return Lines.Count(l => l.Contains(text));
            }
        }

        [Fact]
        public void WorkThreadStopRacingJoinRestartOrAWaitingTaskEndsEachOnce()
        {
            // Stop from one thread while another joins.
            WorkThread thread = new WorkThread(new TestLogger(), "join test");
            thread.Start();
            // Join runs on its own thread so the test can start Stop alongside it; each thread
            // must end within 5 seconds.
            Thread joiner = new Thread(thread.Join) { IsBackground = true };
            joiner.Start();
            // Lets the joiner enter Join before Stop begins.
            Thread.Sleep(100);
            Thread stopper = new Thread(thread.Stop) { IsBackground = true };
            stopper.Start();
            Assert.True(stopper.Join(5000) && joiner.Join(5000));

            // Start right after Stop returns, while the old thread still walks its last batch.
            HookLogger log = new HookLogger();
            thread = new WorkThread(log, "restart test");
            // gate keeps the 'busy' task running, so the old thread is still busy when Stop is
            // called; restarted marks that Stop and Start have both returned on the stopper
            // thread.
            ManualResetEvent gate = new ManualResetEvent(false);
            ManualResetEvent restarted = new ManualResetEvent(false);
            thread.Start();
            thread.ScheduleTask(() => gate.WaitOne(), "busy");
            // Stop is expected to wait for its 'cleanup' task, which is queued behind 'busy', so
            // this thread stays in Stop until gate is set below.
            stopper = new Thread(() => { thread.Stop(); thread.Start(); restarted.Set(); }) { IsBackground = true };
            stopper.Start();
            // Goes on only once Stop has logged that it waits for 'cleanup', so 'late' is queued
            // after it, in the old thread's last batch.
            Assert.True(PluginRun.WaitFor(() => log.Count("waiting for task 'cleanup'") == 1, 5));
            thread.ScheduleTask(() => { }, "late");
            // When the old thread logs that it skips a task, the hook holds it there for up to 2
            // seconds until the restart is done, so the new Start runs while the old thread is
            // still in its batch.
            log.HookOn = "skipping execution";
            log.Hook = () => restarted.WaitOne(2000);
            gate.Set();
            stopper.Join();
            thread.Stop();
            // The stopped thread and the restarted one must each log their end, two lines in all.
            Assert.True(PluginRun.WaitFor(() => log.Count("background thread done") == 2, 5));

            // A waiting task scheduled while the stop task runs.
            log = new HookLogger();
            thread = new WorkThread(log, "late waiter test");
            thread.Start();
            log.HookOn = "waiting for task 'late'";
            // The hook runs inside the logging call for 'waiting for task', so Stop and Join run
            // just as the waiter reports its wait; the waiter must still return within 5 seconds.
            log.Hook = () => { thread.Stop(); thread.Join(); };
            Thread waiter = new Thread(() => thread.ScheduleTask(() => { }, "late", true)) { IsBackground = true };
            waiter.Start();
            Assert.True(waiter.Join(5000));
        }

        [Fact]
        public void ThrowingBackgroundTasksAreLoggedAndTheWorkThreadGoesOn()
        {
            TestLogger log = new TestLogger();
            WorkThread thread = new WorkThread(log, "background test");
            bool called = false;
            thread.Start();
            thread.ScheduleBackgroundTask(() => { throw new InvalidOperationException("action failed"); }, "action", 0);
            // The result callback sets called; the last assertion expects it not to run when the
            // function throws.
            thread.ScheduleBackgroundTask<int>(() => { throw new InvalidOperationException("func failed"); }, r => called = true, "func", 0);
            // Both failures must appear as ERROR lines whose text holds ' failed', matching the
            // two exception messages.
            Assert.True(PluginRun.WaitFor(() => { lock (log.Lines) return log.Lines.Count(l => l.StartsWith("ERROR") && l.Contains(" failed")) == 2; }, 5));
            // A waiting task after the failures shows that the work thread still takes and runs
            // tasks.
            thread.ScheduleTask(() => { }, "last", true);
            thread.Stop();
            Assert.False(called);
        }

        [Fact]
        public void DisposedTimerLeavesTheManagedTimers()
        {
            ManagedTimer disposed = new ManagedTimer(60000) { Enabled = true };
            ManagedTimer kept = new ManagedTimer(60000) { Enabled = true };
            // One timer is disposed while timers are paused; restoring must still bring back the
            // kept timer, which Enabled shows.
            ManagedTimer.PauseTimers();
            disposed.Dispose();
            ManagedTimer.RestoreTimers();
            Assert.True(kept.Enabled);
            kept.Dispose();

            // The timer is built in a separate method that is not inlined, so no local on this
            // frame keeps it reachable; if something static still held the disposed timer, it
            // would survive the collections.
            WeakReference weak = DisposedTimer();
            // Collect, run finalizers, collect again, so objects freed by finalizers are also
            // reclaimed before IsAlive is read.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
            Assert.False(weak.IsAlive);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static WeakReference DisposedTimer()
        {
            ManagedTimer timer = new ManagedTimer(60000);
            timer.Dispose();
            return new WeakReference(timer);
        }

        [Fact]
        public void StoredSecretIsReadBackOnlyFromWhatSimpleAESMade()
        {
            string stored;
            using (SimpleAES aes = new SimpleAES())
            {
                stored = aes.EncryptToString("s3cret");
                Assert.Equal("s3cret", aes.DecryptString(stored));
            }
            // The stored string must pass validation after the SimpleAES instance is disposed.
            Assert.True(Validate.RoamingProfileSecret(stored));

            char[] tampered = stored.ToCharArray();
            // Swapping between 'A' and 'B' always changes the character: an 'A' becomes 'B', and
            // anything else becomes 'A'.
            tampered[10] = tampered[10] == 'A' ? 'B' : 'A';
            Assert.False(Validate.RoamingProfileSecret(new string(tampered)));
            // Well-formed Base64 that SimpleAES did not produce must fail, and so must the plain
            // secret below.
            Assert.False(Validate.RoamingProfileSecret(Convert.ToBase64String(new byte[64])));
            Assert.False(Validate.RoamingProfileSecret("s3cret"));
        }
    }
}
