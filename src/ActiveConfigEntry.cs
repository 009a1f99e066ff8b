/*
 * Watches one event log query through an EventLogWatcher and buffers each delivered record, with
 * its bookmark, formatted description and XML, in a concurrent queue for a consumer. When the
 * queue is full, new records are dropped and a flag is set; ResetExceededQueueLengthState then
 * rebuilds the watcher from CurrentBookmark so later records are read again. A missing log
 * disables the watcher and schedules a rebuild five minutes later, done by
 * ReinitializeWatcherIfNeeded. Any other read error disables the watcher for good and sets
 * ErrorState.
 */
using MELDEVIK.TorreTo.Models;
using System;
using System.Collections.Concurrent;
using System.Diagnostics.Eventing.Reader;

namespace MELDEVIK.TorreTo
{
	public class ActiveConfigEntry : IDisposable
	{
		public bool CleanUp { get; set; } = false;
		public EventBookmark CurrentBookmark { get; set; }
		/// <summary>
		/// Once set, every later record is dropped, even after the queue drains, until
		/// ResetExceededQueueLengthState clears it.
		/// </summary>
		public bool ExceededQueueLength { get; private set; } = false;
		public bool ErrorState { get; set; } = false;
		public string EventLog { get; private set; }
		public int MaxQueueLength { get; private set; }
		public string Query { get; private set; }
		public ConcurrentQueue<EventRecordQueueEntry> Queue { get; set; }
		public bool ReinitializeWatcher { get; set; } = false;
		public DateTimeOffset ReinitializeWatcherAfter { get; set; } = DateTimeOffset.MinValue;
		public EventLogWatcher Watcher { get; private set; }
		public ActiveConfigEntry(string eventLog, string query, EventBookmark bookmark, int maxQueueLength)
		{
			CurrentBookmark = bookmark;
			EventLog = eventLog;
			UpdateMaxQueueLength(maxQueueLength);
			Query = query;
			Queue = new ConcurrentQueue<EventRecordQueueEntry>();

			// The watcher is created but not enabled here; with readExistingEvents true it
			// delivers records after CurrentBookmark once enabled.
			Watcher = new EventLogWatcher(new EventLogQuery(EventLog, PathType.LogName, Query), CurrentBookmark, true);
			Watcher.EventRecordWritten += HandleEventRecordWritten;
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (Watcher != null)
					Watcher.Dispose();
			}
		}

		private void HandleEventRecordWritten(object sender, EventRecordWrittenEventArgs e)
		{
			// Read the event
			if (e.EventRecord != null)
			{
				// Queue the event (only if we're not supposed to drop because we've hit the queue limit
				if (ExceededQueueLength || Queue.Count >= MaxQueueLength)
				{
					// Don't queue any entry
					ExceededQueueLength = true;
				}
				else
				{
					EventRecordQueueEntry newEntry = new EventRecordQueueEntry();
					newEntry.Bookmark = e.EventRecord.Bookmark;
					newEntry.Entry = new EventEntryModel();
					newEntry.Entry.ClientId = DeviceRegistrar.RegistrationId;
					newEntry.Entry.Description = e.EventRecord.FormatDescription();
					newEntry.Entry.Log = e.EventRecord.ToXml();
					Queue.Enqueue(newEntry);
				}
				return;
			}

			// If we hit here, there's a problem reading the event
			if (e.EventException != null)
			{
				if (e.EventException is EventLogNotFoundException)
				{
					// This guard stops repeated warnings and rescheduling while a retry is already
					// pending.
					if (!ReinitializeWatcher)
					{
						Helper.LogWarning(EventLogMonitor.TemporaryEventLogNotFoundWarning, "The event log could not be found while reading from a watcher. The watcher will be reinitialized in 5 minutes.\r\nEvent log: " + EventLog + "\r\nQuery    : " + Query);
						ReinitializeWatcher = true;
						ReinitializeWatcherAfter = DateTimeOffset.Now.AddMinutes(5);
						Watcher.Enabled = false;
					}
				}
				else
				{
					// Nothing in this class clears ErrorState or re-enables this watcher.
					ErrorState = true;
					Watcher.Enabled = false;
					Helper.LogWarning(EventLogMonitor.BadWatcherWarning, string.Format("There was a problem reading from a watcher. It will be disabled until the next time the service starts.\r\nEvent log: {0}\r\nQuery    : {1}\r\nException: {2}", EventLog, Query, e.EventException));
				}
				return;
			}
		}

		public void ResetExceededQueueLengthState()
		{
			if (ExceededQueueLength)
			{
				// Cleanup and reinitialize the watcher 
				if (Watcher != null) Watcher.Dispose();
				ExceededQueueLength = false;
				// The new watcher starts from CurrentBookmark, so records dropped while the queue
				// was full are delivered again.
				Watcher = new EventLogWatcher(new EventLogQuery(EventLog, PathType.LogName, Query), CurrentBookmark, true);
				Watcher.EventRecordWritten += HandleEventRecordWritten;
				Watcher.Enabled = true;
			}
		}

		public void ReinitializeWatcherIfNeeded()
		{
			if (ReinitializeWatcher && ReinitializeWatcherAfter <= DateTimeOffset.Now)
			{
				// Cleanup and reinitialize the watcher 
				if (Watcher != null) Watcher.Dispose();
				ReinitializeWatcher = false;
				Watcher = new EventLogWatcher(new EventLogQuery(EventLog, PathType.LogName, Query), CurrentBookmark, true);
				Watcher.EventRecordWritten += HandleEventRecordWritten;
				try
				{
					// Enabling is where a log that is still missing raises
					// EventLogNotFoundException.
					Watcher.Enabled = true;
				}
				catch (EventLogNotFoundException)
				{
					// The log is still missing, so another five-minute retry is scheduled.
					ReinitializeWatcher = true;
					ReinitializeWatcherAfter = DateTimeOffset.Now.AddMinutes(5);
				}
			}
		}

		public void UpdateMaxQueueLength(int maxQueueLength)
		{
			// Values below 10, including zero and negatives, fall back to 10000; for example 5
			// gives 10000, while 10 stays 10.
			MaxQueueLength = (maxQueueLength >= 10 ? maxQueueLength : 10000);
		}
	}
}
