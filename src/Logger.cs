using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;

namespace Core
{	
	// this logger class is intended to mimic the functionality of the c++ logger,
	// and was built for a specific purpose -- if this logger is used for purposes
	// other than that, a custom overload to .Log(<all params>) can be added.
	public class Logger : IDisposable
	{
		// the appender set is replaced as a whole whenever it changes, so callers
		// can iterate a snapshot without holding the lock.
		private ReadOnlyCollection<ILogAppender> _appenders;
		private bool _disposed;
		/// <summary>
		/// Volatile so LevelIsEnabled reads a current value without taking the lock.
		/// </summary>
		private volatile LogType _level;
		private static readonly int s_pid = Process.GetCurrentProcess().Id;
		private static readonly DateTimeFormatInfo s_invariantDateFormat = CultureInfo.InvariantCulture.DateTimeFormat;
		
		// Set up some namings
		private static string LevelName(LogType level)
		{
			switch (level)
			{
				case LogType.FATAL:
					return "FATAL";
				case LogType.ERROR:
					return "ERROR";
				case LogType.WARN:
					// Shorter names are padded to five characters so columns stay aligned; six-
					// and seven-letter names are not trimmed.
					return "WARN ";
				case LogType.NOTICE:
					return "NOTICE";
				case LogType.INFO:
					return "INFO ";
				case LogType.DEBUG:
					return "DEBUG";
				case LogType.TRACE:
					return "TRACE";
				case LogType.VERBOSE:
					return "VERBOSE";
				case LogType.ALL:
					return "ALL  ";
				case LogType.OFF:
					return "OFF  ";
				case LogType.ALWAYS:
					return "ALWAYS";
				default:
					return level.ToString();
			}
		}

		private readonly object _lock = new Object();

		private readonly string _timeFormat = @"yyyy-MM-dd HH:mm:ss.fff";

		/// <summary>
		/// {3,3} right-aligns the managed thread id in three characters, e.g. "&lt;  7&gt;".
		/// </summary>
		private readonly string _headerFormatWithString = @"{0} [{1}] [{2}] <{3,3}> {4}";

		private readonly string _headerFormatNoString = @"{0} [{1}] [{2}] <{3,3}> <no log message>";
		
		// setup
		public Logger()
		{
			_appenders = new ReadOnlyCollection<ILogAppender>(new List<ILogAppender>());
		}

		/// <summary>
		/// _appenders is set to null inside the lock. That makes Log and AddAppender stop before
		/// the appenders are disposed outside the lock.
		/// </summary>
		public void Dispose()
		{
			ReadOnlyCollection<ILogAppender> appenders;
			lock (_lock)
			{
				if (_disposed)
				{
					return;
				}

				_disposed = true;
				appenders = _appenders;
				_appenders = null;
			}
			// clear the appender set to prevent late-return logging
			// and get the actual appender collection so we can actually dispose.

			if (appenders != null)
			{
				// shut down and dispose appenders
				foreach (ILogAppender appender in appenders)
				{
					try
					{
						appender.Dispose();
					}
					catch (Exception) { }
				}
			}
		}

		// add appender. will only add the appender if it isn't already in the appender set.
		public void AddAppender(ILogAppender appender)
		{
			lock (_lock)
			{
				if (_disposed)
				{
					return;
				}

				// The set is copied on write, so readers holding an earlier snapshot never see it
				// change.
				List<ILogAppender> newSet = null;

				if (_appenders == null)
				{
					// there were no appenders in the existing
					// collection, so initialize a new list.
					newSet = new List<ILogAppender>();
				}
				else
				{
					foreach (ILogAppender existing in _appenders)
					{
						// Duplicates are matched by reference.
						if (existing == appender)
						{
							// only add if it's not already in there
							return;
						}
					}

					newSet = new List<ILogAppender>(_appenders);
				}

				newSet.Add(appender);
				_appenders = new ReadOnlyCollection<ILogAppender>(newSet);
			}
		}

		public void RemoveAppender(ILogAppender appender)
		{
			lock (_lock)
			{
				// if disposed, no-op
				if (_disposed || _appenders == null)
				{
					return;
				}

				if (_appenders.Contains(appender))
				{
					List<ILogAppender> newSet = new List<ILogAppender>(_appenders);
					newSet.Remove(appender);
					_appenders = new ReadOnlyCollection<ILogAppender>(newSet);
				}
			}
		}

		// get a reference to the appender set
		public ReadOnlyCollection<ILogAppender> GetAppenders()
		{
			// This returns the live snapshot, which is read-only and replaced rather than mutated.
			// After Dispose it returns null.
			lock (_lock)
			{
				return _appenders;
			}
		}

		public LogType LogLevel
		{
			get
			{
				return _level;
			}

			set
			{
				_level = value;
			}
		}

		/// <summary>
		/// Lower enum values are more severe: a level passes when it is at or below the configured
		/// level. OFF blocks everything, including ALWAYS.
		/// </summary>
		public bool LevelIsEnabled(LogType level)
		{
			LogType logLevel = _level;
			return logLevel != LogType.OFF && (level <= logLevel || level == LogType.ALWAYS);
		}
		
		/// <summary>
		/// Every exception is swallowed, so logging never throws into the caller. That includes a
		/// bad format string and a throwing appender, and the appenders after it are then skipped.
		/// </summary>
		public void Log(LogType level, string formatString, params object[] args)
		{
			try
			{
				// return early if the level is too low to log
				if (!LevelIsEnabled(level))
				{
					return;
				}

				// get the appender set; if no appenders, return early without further
				// processing
				ReadOnlyCollection<ILogAppender> appenders;
				string text;

				lock (_lock)
				{
					appenders = _appenders;
				}

				if (appenders == null || appenders.Count == 0)
				{
					return;
				}

				// construct the log line
				// use invariant date formatting, for consistency in logs.
				text = DateTime.Now.ToString(_timeFormat, s_invariantDateFormat);

				if (string.IsNullOrEmpty(formatString))
				{
					// no formatstring; we got null or "".
					// we don't care about the args param.
					text = string.Format(_headerFormatNoString, text, s_pid, LevelName(level), Thread.CurrentThread.ManagedThreadId);
				}
				else
				{
					// if there's at least one element in args, use it as the args to format.
					// otherwise, use the formatstring with no arguments
					string formattedText = (args != null && args.Length != 0) ?
										string.Format(formatString, args) :
										formatString;

					text = string.Format(_headerFormatWithString, text, s_pid, LevelName(level), Thread.CurrentThread.ManagedThreadId, formattedText);
				}

				foreach (ILogAppender appender in appenders)
				{
					appender.Log(level, text);
				}
			}
			catch (Exception) { }
		}
	}

	// simple logging facility that rotates logs after a period of time, or after
	// the file hits or exceeds a specified number of bytes. it can be configured
	// to both, neither, or just one. if configured for neither, it will never rotate the log,
	// just log lines to the file.
	// log rotation occurs when new log data arrives after the size or time thresholds, not when
	// the threshold is hit exactly.
	// concrete formatting and other functionality should be done by the caller, and then
	// passed in. this class appends CRLF to each line but does not set timestamps, etc.
	// log rotation takes place by scanning the working directory for files named
	// [base name].[number string]. the current log is [base name]; on rotation it is moved to
	// [base name].0, the existing [base name].0 file is moved to [base name].1, [base name].1 to
	// [base name].2, and so on, until a configured maximum is reached. files at or beyond the
	// maximum are deleted. this way it is obvious and
	// unambigiuous which file is the current log ([base name]) and which are the older ones.
	// files rotation uses .Net's File.Move for rotation, which uses CopyFile and DeleteFile as appropriate.
	// these should be atomic operations on NTFS. other file systems are unsupported.
	public class RotatingFileLogAppender : ILogAppender
	{
		public bool Enabled
		{
			get
			{
				return _enabled;
			}

			set
			{
				string rawLog = null;
				bool previous = _enabled;
				_enabled = value;
				if (previous != value)
				{
					rawLog = string.Format
					(
						"beacon logging {0} at {1}", (value ? "enabled" : "disabled"), DateTime.Now
					);
				}

				// This runs even when the value is unchanged; rawLog is then null, and InnerLog
				// drops null lines.
				InnerLog(LogType.ALWAYS, true, rawLog);
			}
		}

		public string LoggingDirectory
		{
			get
			{
				return _workingDirectory;
			}
		}

		/// <summary>
		/// Uses the open stream's length when there is one. The pattern base + ".*" counts any file
		/// with that prefix, not only numbered rotations.
		/// </summary>
		public ulong GetLogSize(bool includeRotatedFiles)
		{
			ulong size = 0;

			if (_stream != null)
			{
				// get size from the logfile stream when it's available
				try
				{
					size += (ulong)_stream.Length;
				}
				catch (Exception) { }
			}
			else if (File.Exists(_outputPath))
			{
				// fallback for getting the size of the live log file.
				try
				{
					size += (ulong)new FileInfo(_outputPath).Length;
				}
				catch (Exception) {}
			}

			if (includeRotatedFiles)
			{
				try
				{
					foreach (string look in Directory.GetFiles(_workingDirectory, _baseFileName + ".*"))
					{
						try
						{
							size += (ulong)new FileInfo(look).Length;
						}
						catch (Exception) { }
					}
				}
				catch (Exception) { }
			}

			return size;
		}

		// queue bounds; need a size threshold where dropping lines is determined to be necessary
		private const int QueueCapacity = 100;

		// lines waiting to be written
		private readonly Queue<byte[]> _logLines;
		private FileStream _stream;

		// log config
		private readonly ulong _rotateAfterMillis;

		// maximum log file size. rotation will start when this size is reached,
		// or when the time limit is hit (if it's set).
		private readonly uint _maxFileSize;

		// maximum number of rotated files kept. when this number is exceeded, file deletion begins
		// (and continues until there's at most this many logs).
		private readonly int _maxRotatedFileNumber;

		private readonly string _workingDirectory;

		// this is the base log file; rotated files are _baseFileName.0 and greater numbers.
		private readonly string _baseFileName;

		// output path on disk
		private readonly string _outputPath;

		// file name for the first rotated file. this is not realistically configurable,
		// so we just use number '0'.
		private readonly string _firstRotatedFile;

		// crlf as a preinitialized byte array
		private readonly byte[] _crlf;

		private DateTime _lastRotationTime;

		// total lines dropped; useful for log writers to know there's a coverage gap.
		private volatile int _linesDropped;

		// user-configurable; default = enabled
		private volatile bool _enabled;

		// lines in the current log file
		private volatile int _linesWritten;

		// tracks the value of _linesDropped at the time of the last in-band report, so we only emit a report when the count has changed since the last one.
		private int _lastDroppedReported;

		// delay before a retried flush when the write lock was busy.
		private const int FlushDebounceMs = 1000;

		// timer that drives the retried flush.
		private readonly System.Threading.Timer _flushTimer;

		private volatile bool _pendingForcedRotation;

		private volatile bool _disposed;

		// locks for the three paths that do heavy work: enqueue (just touches the queue and
		// destructively removes from the queue), write (appends bytes to the current log file),
		// and rotation (renames existing files). the lock order is
		// rotation -> write -> queue. queue lock is
		// innermost and is only held around the small enqueue/drain operations, never throughout
		// file I/O.
		private readonly object _queueLock = new object();
		private readonly object _writeLock = new object();
		private readonly object _rotationLock = new object();

		private AssetSync _assetSync;

		// callback when the appender gets all the way to a log file rotation.
		// should implement logic in a very defensive way.
		public delegate bool FileRotationOccurred(RotatingFileLogAppender appender, string[] rotatedFiles, bool rotationWasForced);

		public event FileRotationOccurred FileRotationOccurredEvent;

		public RotatingFileLogAppender
		(
				string directory,			// directory (created as needed) to create a logfile in
				string filename,			// file name
				uint maxFileSize,			// max size log size before the log file should be rotated. if zero, size based rotation is disabled.
				uint rotateAfterSec,		// number of seconds before the log file should be rotated. if zero, time based rotation is disabled.
				uint maxRotatedFiles		// number of total files to keep, including the current log file.
		)
		{
			// leave space for rotation so rotation never happens during
			// a line write. include space for lines being written that push
			// past the size setting, so we don't have a file that's perpetually
			// too small by some amount that's less than a full log line.
			// the amount reserved is 10% of the total configured amount, up to 512 bytes.
			uint logLineFudge = maxFileSize / 10;
			if (logLineFudge > 512)
			{
				logLineFudge = 512;
			}

			// 64 bytes or less is a practical size expected for a single log line.
			if (logLineFudge < 64)
			{
				logLineFudge = 0;
			}

			maxFileSize -= logLineFudge;

			_maxFileSize = maxFileSize;
			// Zero maxRotatedFiles gives -1, which turns off size and time rotation in
			// DrainAndMaybeRotate.
			_maxRotatedFileNumber = (int)(maxRotatedFiles - 1);
			_rotateAfterMillis = ((ulong)rotateAfterSec * 1000);
			_workingDirectory = directory;
			_baseFileName = filename;
			_logLines = new Queue<byte[]>(QueueCapacity);

			_outputPath = Path.Combine(_workingDirectory, _baseFileName);
			_firstRotatedFile = _outputPath + ".0";

			_crlf = System.Text.Encoding.UTF8.GetBytes("\r\n");

			_lastRotationTime = DateTime.Now;
			_linesWritten = 0;
			_linesDropped = 0;
			_enabled = true;
			_pendingForcedRotation = false;

			// flush timer; created disarmed.
			_flushTimer = new System.Threading.Timer(FlushTimerCallback, null, System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);

			if (!Directory.Exists(directory))
			{
				// ensure the log directory exists
				Directory.CreateDirectory(directory);
			}
		}

		/// <summary>
		/// Taking _writeLock stops a drain or rotation from writing while the stream closes.
		/// _queueLock is then taken inside it, following the lock order.
		/// </summary>
		public void Dispose()
		{
			// disable further logging
			// flush all data to disk
			lock (_writeLock)
			{
				if (_disposed)
				{
					return;
				}

				_disposed = true;

				_enabled = false;
				try { _flushTimer.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite); } catch (Exception) { }
				try { _flushTimer.Dispose(); } catch (Exception) { }

				// final best-effort flush. snapshot the queue under _queueLock and drain
				// into the file outside the lock so we don't hold _queueLock through file
				// I/O.
				byte[][] drained = null;
				try
				{
					lock (_queueLock)
					{
						if (_logLines.Count > 0)
						{
							drained = _logLines.ToArray();
							_logLines.Clear();
						}
					}
				}
				catch (Exception) { }

				if (drained != null && drained.Length > 0)
				{
					try
					{
						if (_stream == null)
						{
							try
							{
								_stream = new FileStream(_outputPath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
							}
							catch (Exception)
							{
								_stream = null;
							}
						}
						if (_stream != null)
						{
							foreach (byte[] line in drained)
							{
								// After the first failed write the rest of the batch is abandoned,
								// which keeps lines in order.
								try { _stream.Write(line, 0, line.Length); } catch (Exception) { break; }
							}
							try { _stream.Flush(); } catch (Exception) { }
						}
					}
					catch (Exception) { }
				}

				if (_stream != null)
				{
					try
					{
						_stream.Close();
					}
					catch (Exception) { }

					_stream = null;
				}
			}
		}

		public string BaseLogFile
		{
			get
			{
				return _outputPath;
			}
		}

		/// <summary>
		/// Rotate runs even if no lines were written. Because _linesWritten is 0 then, only the
		/// rotation time and the callback happen; no files move.
		/// </summary>
		public void ForceFileRotation()
		{
			// this function ignores the _maxRotatedFileNumber setting, allowing the final file to be deleted during rotation.
			// if the final file is deleted, the rotation callback should fail to operate on it, so we're not going to bother
			// callers with an exception.
			_pendingForcedRotation = true;
			Rotate(_pendingForcedRotation);
		}

		// moves files along from .0 -> .1 etc., removing the final file
		// when it gets over the file limit.
		private void Rotate(bool forced)
		{
			// lock file writes during log rotation.

			if (_disposed) { return; }

			// non-blocking acquire on _rotationLock. if another rotation is in flight, bail rather than queuing up behind. the next check will re-evaluate the conditions and retry.
			if (!Monitor.TryEnter(_rotationLock))
			{
				return;
			}

			string[] rotatedFiles = null;
			FileRotationOccurred evt = null;
			try
			{
				List<string> rotatedFileList = new List<string>();
				// lock against log writes only; queueing still works while rotation is occurring.
				lock (_writeLock)
				{
					if (_disposed)
					{
						return;
					}

					if ( _linesWritten == 0 && !forced)
					{
						return;
					}

					// Files are only moved when a stream is open with lines written, since the
					// live file must be closed before it can be renamed.
					if (0 < _linesWritten && _stream != null)
					{
						// flush out the stream and clear structures

						try
						{
							string writtenMessage = System.String.Format("Log lines written: {0}, Log lines dropped: {1}\r\n", this._linesWritten, this._linesDropped);
							byte[] writtenBytes = System.Text.Encoding.UTF8.GetBytes(writtenMessage);
							_stream.Write(writtenBytes, 0, writtenBytes.Length);
							_stream.Write(_crlf, 0, _crlf.Length);
						}
						catch (Exception) { }

						// close it so we can rotate files
						_stream.Close();
						_stream = null;

						// reset these values
						_linesWritten = 0;
						_linesDropped = 0;
						_lastDroppedReported = 0;

						// delete files that exceed max limit
						foreach (string looking in Directory.GetFiles(_workingDirectory, _baseFileName + ".*"))
						{
							string[] looking_split = looking.Split('.');

							int existingVersion;
							if (int.TryParse(looking_split[looking_split.Length - 1], out existingVersion))
							{
								if (existingVersion >= _maxRotatedFileNumber)
								{
									// this file is beyond the rotation limit; delete it
									try
									{
										File.Delete(looking);
									}
									catch (Exception) { }
								}
							}
						}

						// rotate log files

						for (int i = _maxRotatedFileNumber - 1; i > 0; i--)
						{
							// for each rotated file, move it up by one until the rotation limit is reached
							try
							{
								string olderFile = String.Format("{0}.{1}", _outputPath, i - 1);
								if (File.Exists(olderFile))
								{
									string newerFile = String.Format("{0}.{1}", _outputPath, i);
									if (File.Exists(newerFile))
									{
										// on particular situations, Windows 10 will fail 
										// with 'File already exists' when trying to move
										// if the trg file already exists
										try
										{
											File.Delete(newerFile);
										}
										catch (Exception) { }
									}
									File.Move(olderFile, newerFile);
								}
							}
							catch (Exception) { }

						}

						try
						{
							// rotate the current file out, so it's clear to programs reading these log files
							// which one is the current log
							if (File.Exists(_outputPath))
							{
								// on particular situations, Windows 10 will fail with 'File already exists' when trying to move if the trg file already exists
								if (File.Exists(_firstRotatedFile))
								{
									try
									{
										File.Delete(_firstRotatedFile);
									}
									catch (Exception) { }
								}

								File.Move(_outputPath, _firstRotatedFile);
							}
						}
						catch (Exception) { }
					}

					// reset rotation time
					_lastRotationTime = DateTime.Now;

					// enumerate rotated files for callback
					foreach (string looking in Directory.GetFiles(_workingDirectory, _baseFileName + ".*"))
					{
						string[] looking_split = looking.Split('.');

						int existingVersion;
						if (int.TryParse(looking_split[looking_split.Length - 1], out existingVersion))
						{
							rotatedFileList.Add(looking);
						}
					}
				}

				rotatedFiles = rotatedFileList.ToArray();
				// capture the event delegate reference while still holding _rotationLock; the captured delegate lives until this method returns.
				evt = FileRotationOccurredEvent;
			}
			finally
			{
				// clear only if we're the flow that consumed it
				if (forced)
				{
					_pendingForcedRotation = false;
				}
				// always release the rotation slot so the next caller can proceed, even on exceptions out of the inner section.
				Monitor.Exit(_rotationLock);
			}

			// notify subscribers of the rotated files
			if (evt != null)
			{
				bool notificationOfWrittenLog = false;
				// invoke each subscriber separately so one failure doesn't stop the rest.
				foreach (FileRotationOccurred notifyFacilities in evt.GetInvocationList())
				{
					try
					{
						if (notifyFacilities(this, rotatedFiles, forced))
						{
							notificationOfWrittenLog = true;
						}
					}
					catch (Exception) { }
				}

				if (notificationOfWrittenLog)
				{
					try
					{
						AssetSync assetSync = _assetSync;
						if (assetSync != null)
						{
							assetSync.SetLastBeaconFileUpdate(DateTime.Now);
						}
					}
					catch (Exception) { }
				}
			}
		}

		public void SetAssetSync(AssetSync assetSync)
		{
			this._assetSync = assetSync;
		}

		public void Log(LogType level, string line)
		{
			InnerLog(level, false, line);
		}

		/// <summary>
		/// forceLog bypasses only the enabled flag. Disposed appenders and empty lines are still
		/// dropped.
		/// </summary>
		private void InnerLog(LogType level, bool forceLog, string line)
		{
			if (_disposed)
			{
				return;
			}

			if (!_enabled && !forceLog)
			{
				return;
			}

			if (string.IsNullOrEmpty(line))
			{
				return;
			}

			// pre-encode and CRLF the line in the caller thread. an exception here means
			// the encoding failed for the line; we drop the line silently and return.
			byte[] encoded;
			try
			{
				int bytes = System.Text.Encoding.UTF8.GetByteCount(line);
				encoded = new byte[bytes + 2];

				System.Text.Encoding.UTF8.GetBytes(line, 0, line.Length, encoded, 0);
				encoded[bytes] = 13;
				encoded[bytes + 1] = 10;
			}
			catch (Exception) { return; }
			// drop the log line rather than allow memory consumption to be
			// a constraint

			lock (_queueLock)
			{
				// A full queue drops the new line and only counts it; the count is reported later
				// in the file.
				if (_logLines.Count == QueueCapacity)
				{
					// Keep a running tally so we can report it when the appender
					// catches up.
					_linesDropped++;
					return;
				}

				_logLines.Enqueue(encoded);
			}

			// write out the queued lines now; if the write lock is busy, the flush timer retries later.
			DrainAndMaybeRotate();
		}

		// (re)arm the flush timer so a flush fires FlushDebounceMs ms from now.
		private void ArmFlushTimer()
		{
			if (_disposed) { return; }
			try
			{
				_flushTimer.Change(FlushDebounceMs, System.Threading.Timeout.Infinite);
			}
			catch (ObjectDisposedException) { }
		}
		// cancel the pending flush timer because nothing remains to flush.
		private void DisarmFlushTimer()
		{
			if (_disposed) { return; }
			try
			{
				_flushTimer.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
			}
			catch (ObjectDisposedException) { }
		}

		// fires on a threadpool thread when the flush timer elapses.
		private void FlushTimerCallback(object state)
		{
			if (_disposed) { return; }
			DrainAndMaybeRotate();
		}

		// drains the pending-lines queue into the live log file (when it can get the write lock to do so) and then checks
		// whether the log needs rotating.
		private void DrainAndMaybeRotate()
		{
			if (_disposed) { return; }
			bool doRotate = false;

			// use a non-blocking acquire on _writeLock. if another thread (e.g. a long
			// Rotate moving rotated files, or another drain in flight) holds it, don't
			// queue behind. try again soon.
			bool acquired = Monitor.TryEnter(_writeLock);
			if (acquired)
			{
				try
				{
					// separate queue lock held only around the destructive removal. writes then happen outside of the queue lock.
					byte[][] drainedLines;
					lock (_queueLock)
					{
						if (_logLines.Count == 0)
						{
							// Returning here still reaches the finally, so the lock is released.
							return;
						}
						drainedLines = _logLines.ToArray();
						_logLines.Clear();

						// we've consumed everything; stop the timer so it doesn't fire again with an empty queue.
						DisarmFlushTimer();
					}

					// I/O ONLY work after this point.
					foreach (byte[] line in drainedLines)
					{
						// re-check disposed before each line write in case a Dispose was racing.
						if (_disposed) { break; }
						try
						{
							if (_stream == null)
							{
								_stream = new FileStream(_outputPath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
							}
							_stream.Write(line, 0, line.Length);
							// _linesWritten tells Rotate whether there is a live file worth
							// moving.
							_linesWritten++;
						}
						catch (Exception)
						{
							// don't lose the whole batch when one write fails
						   if (_stream != null)
							{
								try { _stream.Close(); } catch (Exception) { }
							}
							_stream = null;
						}
					}

					if (_stream != null)
					{
						// emit the dropped-lines notice from inside the write lock, so it lands in the
						// file the dropped lines belonged to.

						// check for lines dropped since the last report
						int dropped = _linesDropped;
						if (dropped != _lastDroppedReported)
						{
							try
							{
								string notice = System.String.Format("*** RotatingFileLogAppender dropped {0} log line(s) due to queue saturation (total dropped: {1}) ***\r\n",
									dropped - _lastDroppedReported, dropped);
								byte[] noticeBytes = System.Text.Encoding.UTF8.GetBytes(notice);
								_stream.Write(noticeBytes, 0, noticeBytes.Length);
								_lastDroppedReported = dropped;
							}
							catch (Exception) { }
						}

						try
						{
							_stream.Flush();
						}
						catch (Exception)
						{
							// as for a failed write: drop the stream, the next drain reopens the file
							try { _stream.Close(); } catch (Exception) { }
							_stream = null;
							return;
						}

						// now check rotation conditions

						DateTime now = DateTime.Now;

						if (_maxRotatedFileNumber >= 0)
						{
							// check thresholds
							doRotate = (
								(
									(_maxFileSize != 0)
									&&
									(_stream.Length >= (long)_maxFileSize)
								)
								||
								(
									(_rotateAfterMillis != 0)
									&&
									(now.Subtract(_lastRotationTime).TotalMilliseconds >= _rotateAfterMillis)
								)
							);
						}
					}
				}
				finally
				{
					Monitor.Exit(_writeLock);
				}
			}
			else
			{
				// couldn't get the write lock; data remains in the queue.
				// the timer will retry the flush.
				ArmFlushTimer();
				return;
			}

			if (doRotate)
			{
				// Rotate runs after _writeLock is released, keeping the rotation-before-write lock
				// order.
				Rotate(_pendingForcedRotation);
			}
		}
	}

	// some debugging stuff

	// log appender that discards everything it receives.
	public class DebugConsoleAppender : ILogAppender
	{
		public void Log(LogType level, string line)
		{
		}

		public void Dispose()
		{
		}
	}

}
