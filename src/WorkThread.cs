/*
 * Runs queued actions one batch at a time on a single dedicated thread, with optional delays
 * through timers and optional off-thread work whose results come back as queued tasks. Callers can
 * schedule from any thread, and ScheduleTask can block the caller until its item has run, using a
 * per-item monitor that the loop pulses after execution or during shutdown. Start creates the
 * thread. Stop queues a cleanup item that sets _stop, after which the loop finishes its current
 * batch, releases every remaining waiter and exits. The _stop flag, the queue and _lock are shared
 * between callers, timer handlers, background threads and the loop.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Timers;
using Debug = System.Diagnostics.Debug;

namespace Core
{
    public class WorkThread
    {
        public WorkThread(ILogging logger, string name)
        {
            _name = name;
            _logger = logger;
            // The queue is created once per instance and reused across restarts; Start clears it
            // rather than replacing it.
            _taskQueue = new BlockingQueue<WorkItem>(10, logger);
        }

        public bool IsAlive
        {
            // Read under _lock because Start replaces _thread; false before the first Start and
            // after the loop has exited.
            get { lock (_lock) return _thread != null && _thread.IsAlive; }
        }

        public int WorkThreadId
        {
            // Returns -1 before the first Start; ScheduleTask compares this with the caller's id
            // to refuse waiting on the work thread itself.
            get { lock (_lock) return _thread == null ? -1 : _thread.ManagedThreadId; }
        }

        public string Name
        {
            get { return _name; }
        }

        public void Join()
        {
            // The thread is joined outside _lock, which IsAlive and Start need meanwhile.
            Thread thread;
            lock (_lock) thread = _thread;
            if (thread != null)
            {
                thread.Join();
            }
        }

        public void Start()
        {
            Start(null);
        }

        /// <summary>
        /// Only allowed while _stop is true, which holds for a new instance and once a Stop cleanup
        /// item has run; calling Start on a running thread throws.
        /// </summary>
        public void Start(Action initialTask)
        {
            if (!_stop)
            {
                throw new InvalidOperationException("This thread has already been started.");
            }

            // The old thread must leave its loop before _stop is cleared, or it would keep running.
            Join();
            // Drops any items left over from an earlier run.
            _taskQueue.Clear();
            _stop = false;

            lock (_lock)
            {
                _thread = new Thread(ThreadProc);
                if (initialTask != null)
                {
                    if (_logger != null)
                    {
                        _logger.LogTrace("{0}: scheduling task 'initial task'", _name);
                    }
                    var initialTaskWorkItem = new WorkItem
                    {
                        action = initialTask,
                        objectLock = null,
                        name = "initial task"
                    };
                    // Queued before the thread is started, so it is already waiting when the loop
                    // first dequeues.
                    _taskQueue.BlockingEnqueue(initialTaskWorkItem);
                }

                _thread.Start();
            }
        }

        /// <summary>
        /// Blocks the caller until the cleanup item has run on the work thread, and throws if
        /// called from the work thread itself. If the thread is already stopped, the call returns
        /// at once and cleanupTask is not run.
        /// </summary>
        public void Stop(Action cleanupTask)
        {
            Action boundStop = () =>
                {
                    if (cleanupTask != null)
                    {
                        cleanupTask.Invoke();
                    }
                    // _stop is set before joining the background threads. Completion callbacks
                    // they schedule from now on are dropped by ScheduleTask's _stop check, and the
                    // loop skips the rest of the current batch.
                    _stop = true;
                    // The join runs on the work thread, which is the only thread that adds to or
                    // removes from _backgroundThreads.
                    foreach (Thread backgroundThread in _backgroundThreads)
                    {
                        backgroundThread.Join();
                    }
                };

            ScheduleTask(boundStop, "cleanup", true);
        }

        public void Stop()
        {
            Stop(null);
        }

        public void ScheduleTask(Action task, String taskName)
        {
            ScheduleTask(task, taskName, false);
        }

        public void ScheduleTask(Action task, String taskName, Boolean waitForCompletion)
        {
            // Before the first Start, or once stopped, every new item is discarded silently.
            if (_stop) { return; }
            Object objectLock = null;
            if (waitForCompletion)
            {
                objectLock = new Object();
            }

            var workItem = new WorkItem();
            {
                workItem.action = task;
                workItem.objectLock = objectLock;
                workItem.name = taskName;
            }

            if (waitForCompletion)
            {
                // Waiting on the work thread would block the only thread that can run the item, so
                // the item would never complete.
                if (IsAlive && WorkThreadId == Thread.CurrentThread.ManagedThreadId)
                {
                    throw new InvalidOperationException("It is not possible to wait for completion on the work thread.");
                }
                // objectLock is held from before the enqueue until Monitor.Wait releases it. The
                // work thread therefore cannot pulse it before this caller is waiting, and the
                // pulse is not lost.
                lock (objectLock)
                {
                    if (_logger != null)
                    {
                        _logger.LogTrace("{0}: scheduling and waiting for task '{1}' to complete; id: '{2}', created ts: '{3}",
                            _name, taskName, workItem.guid, workItem.timestamp);
                    }
                    // _stop is checked again under _lock, which the final drain in ThreadProc also
                    // takes, so the item is either drained and pulsed there or not queued at all.
                    lock (_lock)
                    {
                        // Returning here also releases objectLock without waiting, since the item
                        // was never queued.
                        if (_stop) { return; }
                        _taskQueue.BlockingEnqueue(workItem);
                    }
                    Monitor.Wait(objectLock);
                }
            }
            else
            {
                if (_logger != null)
                {
                    Int32 count = _taskQueue.BlockingCount;
                    _logger.LogTrace("{0}: scheduling task '{1}' ({2} queued task(s)); id '{3}', created ts: {4}",
                        _name, taskName, count, workItem.guid, workItem.timestamp);
                }
                _taskQueue.BlockingEnqueue(workItem);
            }
        }

        /// <summary>
        /// Runs taskWithReturn on a new thread after delayMillis, then hands its result to
        /// taskCompleteCallback on the work thread. Thread creation and the _backgroundThreads
        /// updates both happen inside work-thread tasks, so only that thread touches the set. The
        /// Int32 delay binds to the double overload of ScheduleTask: 0 queues the launch
        /// immediately, and 500 queues it about half a second later.
        /// </summary>
        public void ScheduleBackgroundTask<T>(Func<T> taskWithReturn, Action<T> taskCompleteCallback, String taskName, Int32 delayMillis)
        {
            Action boundBackgroundTask = () =>
                {
                    var backgroundThread = new Thread(() =>
                        {
                            T result = default(T);
                            bool completed = false;
                            try
                            {
                                result = taskWithReturn();
                                completed = true;
                            }
                            catch (Exception ex)
                            {
                                // Logged and swallowed as on the work thread; the completion
                                // callback then does not run.
                                if (_logger != null)
                                {
                                    _logger.LogError("{0}: Exception while executing background task '{1}': '{2}'", _name, taskName, ex);
                                }
                            }

                            // Captured here because the completion lambda runs on the work thread,
                            // where Thread.CurrentThread would be the work thread.
                            Thread currentThread = Thread.CurrentThread;
                            ScheduleTask(() =>
                                {
                                    if (_backgroundThreads.Contains(currentThread))
                                    {
                                        _backgroundThreads.Remove(currentThread);
                                    }
                                    if (completed && taskCompleteCallback != null)
                                    {
                                        taskCompleteCallback.Invoke(result);
                                    }
                                }, taskName + " completion callback", false);
                        }
                    );
                    _backgroundThreads.Add(backgroundThread);
                    backgroundThread.Start();
                };

            ScheduleTask(boundBackgroundTask, taskName, delayMillis);
        }

        /// <summary>
        /// Follows the same flow as the generic overload but without a result: an exception is
        /// logged, and only the bookkeeping callback is queued.
        /// </summary>
        public void ScheduleBackgroundTask(Action task, String taskName, Int32 delayMillis)
        {
            Action boundBackgroundTask = () =>
            {
                var backgroundThread = new Thread(() =>
                {
                    try
                    {
                        task();
                    }
                    catch (Exception ex)
                    {
                        if (_logger != null)
                        {
                            _logger.LogError("{0}: Exception while executing background task '{1}': '{2}'", _name, taskName, ex);
                        }
                    }

                    Thread currentThread = Thread.CurrentThread;
                    ScheduleTask(() =>
                    {
                        if (_backgroundThreads.Contains(currentThread))
                        {
                            _backgroundThreads.Remove(currentThread);
                        }
                    }, taskName + " completion callback", false);
                }
                    );
                _backgroundThreads.Add(backgroundThread);
                backgroundThread.Start();
            };

            ScheduleTask(boundBackgroundTask, taskName, delayMillis);
        }

        /// <summary>
        /// A delay of exactly 0.0 queues the task directly. Any other value arms a timer that
        /// queues the task when it elapses, so the task then waits behind whatever is already
        /// queued. For example, 2000 queues it about two seconds later rather than running it then.
        /// </summary>
        public void ScheduleTask(Action task, String taskName, double delayMillis)
        {
            if (0.0 == delayMillis)
            {
                ScheduleTask(task, taskName, false);
            }
            else
            {
                var delayTimer = new DelayTaskTimer(delayMillis);
                {
                    delayTimer.Task = task;
                    delayTimer.AutoReset = false;
                    delayTimer.TaskName = taskName;
                }
                if (_logger != null)
                {
                    _logger.LogTrace("{0}: scheduling task '{1}' to execute in '{2}' milliseconds, id: '{3}', created ts: '{4}'",
                        _name, taskName, delayMillis, delayTimer.guid, delayTimer.timestamp);
                }
                delayTimer.Elapsed += (sender, arguments) => DelayedTaskTimerElapsed(sender, arguments);

                // Locked because DelayedTaskTimerElapsed also edits the set; the set holds a
                // reference to each pending timer until it fires.
                lock (_delayedTasks)
                {
                    _delayedTasks.Add(delayTimer);
                }
                delayTimer.Start();
            }
        }

        /// <summary>
        /// Queues the stored task, then removes the timer from the set and disposes it. A timer
        /// still pending after Stop still fires, but ScheduleTask's _stop check drops its task.
        /// </summary>
        private void DelayedTaskTimerElapsed(Object sender, ElapsedEventArgs e)
        {
            DelayTaskTimer delayTimer = sender as DelayTaskTimer;
            if (delayTimer != null)
            {
                ScheduleTask(delayTimer.Task, delayTimer.TaskName, false);

                lock (_delayedTasks)
                {
                    _delayedTasks.Remove(delayTimer);
                }
                delayTimer.Dispose();
            }
        }

        /// <summary>
        /// Each pass takes the whole queue as one batch and runs it in order; an exception from an
        /// item is logged and the loop moves on.
        /// </summary>
        private void ThreadProc(Object data)
        {
            if (_logger != null) { _logger.LogDebug("{0}: starting background thread", _name); }
            bool pulsedMonitor = false;
            while (!_stop)
            {
                if (_logger != null) { _logger.LogVerbose("{0}: waiting for task to be queued...", _name); }
                WorkItem[] taskList = _taskQueue.BlockingDequeueAll();
                // A null or empty result means the blocking dequeue returned without work. The
                // loop then polls every 250 ms, logging the error only once until a non-empty
                // batch resets pulsedMonitor.
                if (taskList != null && taskList.Count() > 0)
                {
                    if (_logger != null) { _logger.LogVerbose("{0}: dequeued {1} task(s)", _name, taskList.Count()); }
                    pulsedMonitor = false;
                    foreach (var task in taskList)
                    {
                        try
                        {
                            // _stop is checked per item because a cleanup item earlier in the same
                            // batch may have set it; the later items are then skipped.
                            if (!_stop)
                            {
                                if (_logger != null)
                                {
                                    _logger.LogVerbose("{0}: executing task '{1}', id: '{2}', created ts: '{3}'", 
                                        _name, task.name, task.guid, task.timestamp);
                                }
                                task.action();
                            }
                            else
                            {
                                if (_logger != null)
                                {
                                    _logger.LogVerbose("{0}: stopping; skipping execution of task '{1}', id: '{2}', created ts: '{3}''",
                                        _name, task.name, task.guid, task.timestamp);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            if (_logger != null)
                            {
                                _logger.LogError("{0}: Exception while executing Action: '{1}', id: '{2}', created ts: '{3}'",
                                    _name, ex, task.guid, task.timestamp);
                            }
                        }
                        finally
                        {
                            // The finally pulses waiters whether the item ran, threw or was
                            // skipped, so no ScheduleTask caller is left blocked.
                            if (task.objectLock != null)
                            {
                                lock (task.objectLock)
                                {
                                    if (_logger != null)
                                    {
                                        _logger.LogVerbose("{0}: pulsing lock for task '{1}', id: '{2}', created ts: '{3}'",
                                            _name, task.name, task.guid, task.timestamp);
                                    }
                                    Monitor.Pulse(task.objectLock);
                                }
                            }
                        }
                    }
                }
                else
                {
                    if (!pulsedMonitor)
                    {
                        if (_logger != null)
                        {
                            _logger.LogError("{0}: Something seems to have gone wrong with the blocking queue locking; devolving to polling the queue.", _name);
                        }
                        pulsedMonitor = true;
                    }
                    Thread.Sleep(250);
                }
            }
            IEnumerable<WorkItem> remaining;
            // Items still queued at exit are never run; the loop only wakes their waiters, and
            // items without waiters are discarded.
            lock (_lock) remaining = _taskQueue.NonBlockingDequeueAll();
            foreach (var task in remaining)
            {
                if (task.objectLock != null)
                {
                    lock (task.objectLock)
                    {
                        if (_logger != null)
                        {
                            _logger.LogVerbose("{0}: shutting down; pulsing lock for task '{1}', id: '{2}', created ts: '{3}'",
                                _name, task.name, task.guid, task.timestamp);
                        }
                        Monitor.Pulse(task.objectLock);
                    }
                }
            }
            if (_logger != null) { _logger.LogDebug("{0}: background thread done", _name); }
        }

        /// <summary>
        /// Carries the task and its name to the elapsed handler, plus a guid and creation time for
        /// log lines.
        /// </summary>
        private class DelayTaskTimer : ManagedTimer
        {
            public Guid guid;
            public DateTime timestamp;
            public DelayTaskTimer() : base() 
            {
                guid = System.Guid.NewGuid();
                timestamp = DateTime.Now;
            }

            public DelayTaskTimer(double delayMillis) : base(delayMillis) 
            {
                guid = System.Guid.NewGuid();
                timestamp = DateTime.Now;
            }

            public Action Task { get; set; }
            public string TaskName { get; set; }
        }

        /// <summary>
        /// A null objectLock means nobody waits for this item; otherwise it is the monitor its
        /// scheduler waits on.
        /// </summary>
        private class WorkItem
        {
            public WorkItem(Action _action, Object _objectLock, String _name)
            {
                action = _action;
                objectLock = _objectLock;
                name = _name;
                guid = Guid.NewGuid();
                timestamp = DateTime.Now;
            }
            public WorkItem()
            {
                guid = Guid.NewGuid();
                timestamp = DateTime.Now;
            }
            public Action action;
            public Object objectLock;
            public String name;
            public Guid guid;
            public DateTime timestamp;
        }

        private readonly ILogging _logger;
        private readonly string _name;
        private readonly BlockingQueue<WorkItem> _taskQueue;
        /// <summary>
        /// A true value means the thread is not running, so new instances start stopped. It is
        /// volatile so that callers, timer handlers and background threads see the loop's change
        /// without a lock.
        /// </summary>
        private volatile bool _stop = true;
        private readonly HashSet<Thread> _backgroundThreads = new HashSet<Thread>();
        private readonly HashSet<DelayTaskTimer> _delayedTasks = new HashSet<DelayTaskTimer>();
        /// <summary>
        /// Guards _thread and keeps the final drain from overlapping the checked enqueue in the
        /// waiting path of ScheduleTask.
        /// </summary>
        private readonly object _lock = new object();
        private Thread _thread;
    }
}
