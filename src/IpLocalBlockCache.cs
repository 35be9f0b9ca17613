/*
 * Records locally blocked addresses both in memory, for GetEvents, and in a text log that rotates
 * by size, with all writing done on a work thread. RecordBlock stamps the time on the caller's
 * thread and queues ScheduleAddEvent. That task adds the event to the list under a lock and writes
 * a line, checking the file size every configured number of lines and rotating into numbered
 * files. EnableLocalBlocking starts or stops the thread, and stopping closes the writer.
 * AggregateBlockEvents is a static helper that merges same-address events within growing time
 * spans until the count fits a limit, and truncates if even the longest span is not enough.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;

namespace Core
{
    public class IpLocalBlockCache : ILocalIpBlockEventsProvider, IDisposable
    {
        private readonly List<IPLELocalBlockEvent> _blockEvents = new List<IPLELocalBlockEvent>();
        private readonly string _workingdir;
        private readonly string _dateTimeFormat = "yyyy-MM-dd HH:mm:ss.ff";
        private readonly string IPLEBlockEventDataDateFormat = "yyyy-MM-ddTHH:mm:ss";
        private readonly WorkThread _workThread;
        private readonly string _logFileName;
        private readonly long _maxFileSize;
        private readonly uint _maxRotatedFiles;
        private bool _enabled;
        /// <summary>
        /// Lines written since the last size check. It is reset at each check and only used on the
        /// work thread.
        /// </summary>
        private int _wrapCheckLineCounter;
        private readonly uint _lineCountBeforeWrapCheck;
        /// <summary>
        /// Opened lazily by ScheduleAddEvent and closed on rotation or stop. Only the work thread's
        /// tasks and its stop callback touch it.
        /// </summary>
        private StreamWriter _writer;


        public IpLocalBlockCache(ILogging logger, string workingdir, string logFileName, uint maxFileSize, uint maxRotatedFiles, uint linesToWriteBetweenSizeChecks)
        {
            _workingdir = workingdir;
            _workThread = new WorkThread(logger, "IpLocalBlockCache workthread");
            _logFileName = Path.Combine(workingdir, logFileName);
            _enabled = false;

            _maxFileSize = maxFileSize;
            _maxRotatedFiles = maxRotatedFiles;
            _lineCountBeforeWrapCheck = linesToWriteBetweenSizeChecks;
        }

        public void EnableLocalBlocking(bool enable)
        {
            _enabled = enable;
            if (enable)
            {
                if (!_workThread.IsAlive)
                {
                    _workThread.Start();
                }
            }
            else
            {
                if (_workThread.IsAlive)
                {
                    _workThread.Stop(() => { ScheduledCleanup(); });
                }
            }
        }

        public void Dispose()
        {
            if (_workThread.IsAlive)
            {
                _enabled = false;
                _workThread.Stop(() => { ScheduledCleanup(); });
            }
        }

        public void RecordBlock(String cidr)
        {
            // Blocks reported while the thread is not running are dropped, not buffered.
            if (!_workThread.IsAlive)
            {
                return;
            }

            // The time is taken at the call, so queueing delay does not shift the recorded
            // timestamp.
            var eventTime = DateTime.Now;
            _workThread.ScheduleTask(() => { ScheduleAddEvent(eventTime, cidr); }, "record block event", false);
        }

        /// <summary>
        /// Returns a copy of the events if there are any. With no events it returns an empty array
        /// while enabled and null while disabled, which lets callers tell "off" from "nothing
        /// blocked".
        /// </summary>
        public IPLELocalBlockEvent[] GetEvents()
        {
            IPLELocalBlockEvent[] retval = null;
            lock (_blockEvents)
            {

                if (0 < _blockEvents.Count)
                {
                    retval = _blockEvents.ToArray();
                }
                else if (_enabled)
                {
                    retval = new IPLELocalBlockEvent[] { };
                }
            }
            return retval;
        }

        public void ClearEvents()
        {
            lock (_blockEvents)
            {
                _blockEvents.Clear();
            }
        }

        private void ScheduledCleanup() 
        {
            if (null != _writer)
            {
                _writer.Close();
                _writer = null;
            }
        }

        private void ScheduleAddEvent(DateTime timestamp, String line)
        {
            lock (_blockEvents)
            {
                _blockEvents.Add(new IPLELocalBlockEvent()
                {
                    Address = line,
                    TimeStamp = timestamp,
                    TimestampUTC = timestamp.ToUniversalTime().ToString(IPLEBlockEventDataDateFormat, CultureInfo.InvariantCulture),
                    Count = 1
                });
            }

            try
            {
                // File size is checked only every configured number of lines, or on every write
                // when that number is 0. The flush makes sure the length read covers everything
                // written.
                if ((null != _writer) && (_lineCountBeforeWrapCheck <= _wrapCheckLineCounter))
                {
                    _wrapCheckLineCounter = 0;
                    _writer.Flush();
                    var fi = new FileInfo(_logFileName);
                    if (_maxFileSize <= fi.Length)
                    {
                        ScheduledRotate();
                    }
                }
                // The writer is null on the first write, after a rotation and after a stop. An
                // existing file under the size limit is appended to; otherwise a new file starts
                // with a line giving local and UTC time.
                if (null == _writer)
                {
                    var fileNameExists = File.Exists(_logFileName);
                    if (fileNameExists && _maxFileSize <= new FileInfo(_logFileName).Length)
                    {
                        ScheduledRotate();
                        fileNameExists = false;
                    }
                    if (fileNameExists)
                    {
                        _writer = File.AppendText(_logFileName);
                        _writer.AutoFlush = true;
                    }
                    else
                    {
                        var now = DateTime.Now;
                        var utcnow = now.ToUniversalTime();
                        _writer = File.CreateText(_logFileName);
                        _writer.AutoFlush = true;
                        _writer.WriteLine("Local time is {0}, UTC time is {1}", now.ToString(_dateTimeFormat, CultureInfo.InvariantCulture), utcnow.ToString(_dateTimeFormat, CultureInfo.InvariantCulture));
                    }
                }
                // Write and rotation errors are swallowed. The event is already in the memory list
                // either way.
                _writer.WriteLine("{0} {1}", timestamp.ToString(_dateTimeFormat, CultureInfo.InvariantCulture), line);
                ++_wrapCheckLineCounter;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Shifts the numbered files up by one. With a maximum of 3, .3 is deleted, .2 moves to .3
        /// and .1 to .2, then the current log becomes .1. With a maximum of 1 or 0 the loop does
        /// not run and only .1 is replaced.
        /// </summary>
        private void ScheduledRotate()
        {
            if (null != _writer)
            {
                _writer.Close();
                _writer = null;
            }

            for (uint count = _maxRotatedFiles; 1 < count; --count)
            {
                var p2 = _logFileName + "." + count;
                var p1 = _logFileName + "." + (count - 1);
                if (File.Exists(p2))
                {
                    File.Delete(p2);
                }
                if (File.Exists(p1))
                {
                    File.Move(p1, p2);
                }
            }
            if (File.Exists(_logFileName + ".1"))
            {
                File.Delete(_logFileName + ".1");
            }
            if (File.Exists(_logFileName))
            {
                File.Move(_logFileName, _logFileName + ".1");
            }
        }

        // use a range timespans to attempt to aggregate events to be as close to the specified limit as possible
        // we don't want to do just the biggest span first, because that could result in a huge number of events
        // getting aggregated together, resulting in a small number of events; that would lose granularity.
        // if the first span doesn't aggregate enough, we try the next smallest span, and keep going until
        // we're under the limit with the longest span we can achieve 
        // if we need to use the longest span and we still don't end up with less than the max, we will drop 
        // events on the floor because there are too many outgoing blocks in a 60 second period. As such we 
        // should only ever return maxEvent number of events to prevent overflowing the POST limit on the server
        private static TimeSpan[] AggregationSpans = {
            new TimeSpan(0,0,5),
            new TimeSpan(0,0,10),
            new TimeSpan(0,0,15),
            new TimeSpan(0,0,30),
            new TimeSpan(0,1,0) // don't make this one longer than a minute unless you also alter the logic below
        };

        /// <summary>
        /// Returns null for null or empty input, and the source array itself when it already fits.
        /// Otherwise each span rebuilds the output from the input, and the interval reports the
        /// span of the last pass.
        /// </summary>
        public static IPLELocalBlockEvent[] AggregateBlockEvents(int maxEvents, IPLELocalBlockEvent[] source, out uint aggregationIntervalSeconds)
        {
            aggregationIntervalSeconds = 0;  // default of no aggregation
            if ((source == null) || (source.Length == 0))
            {
                return null;
            }

            if (source.Length <= maxEvents)
            {
                return source;
            }

            var input = new List<IPLELocalBlockEvent>(source);
            var output = new List<IPLELocalBlockEvent>();

            // loop through our spans, aggregating events until we're at or under the max count
            foreach (var span in AggregationSpans)
            {
                output.Clear();
                var searchStart = 0;
                for (var in_counter = 0; in_counter < input.Count; ++in_counter)
                {
                    var current = input[in_counter];
                    var eventMatched = false;
                    var outputMatched = false;

                    // searchStart moves past output events more than one span older than the
                    // current event. A match needs an output event with the same address at or
                    // after the first one within the span. Merged entries keep their first
                    // timestamp, so with a 5 s span, A at 0 s, B at 2 s and A at 4 s give A×2 and
                    // B, while A at 9 s starts a new entry.
                    for (var out_counter = searchStart; out_counter < output.Count; ++out_counter)
                    {
                        var compareTo = output[out_counter];
                        var diff = current.TimeStamp.Subtract(compareTo.TimeStamp);
                        if (diff.Subtract(span).TotalSeconds > 0)
                        {
                            searchStart = out_counter;
                        } 
                        else if (!eventMatched)
                        {
                            eventMatched = true;
                            searchStart = out_counter;
                        }
                        if (eventMatched && compareTo.Address == current.Address)
                        {
                            // Adds one per merged event, so the output count is the number of
                            // input events folded into that entry.
                            compareTo.Count = compareTo.Count + 1;
                            outputMatched = true;
                            break;
                        }
                    }
                    if (!outputMatched)
                    {
                        output.Add(new IPLELocalBlockEvent(current));
                    }
                }
                if (span.TotalSeconds >= 0)
                {
                    aggregationIntervalSeconds = (uint)span.TotalSeconds;
                }
                if (output.Count <= maxEvents) {
                    break;
                }
            }
            var retval = output.ToArray();
            var last = retval;
            // Keeps only the earliest maxEvents entries. For example, 150 entries after the
            // one-minute span with a limit of 100 keep the first 100.
            if (output.Count > maxEvents)
            {
                retval = new IPLELocalBlockEvent[maxEvents];
                Array.Copy(last, retval, maxEvents);
            }
            return retval;
        }

    }
}
