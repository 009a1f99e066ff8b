// Stand-in for System.Diagnostics.Eventing.Reader, which Mono lacks: reads the records of Mono's own
// System.Diagnostics.EventLog (MONO_EVENTLOG_TYPE=local:DIR). A record is one EventLogEntry, known by
// its Index. Only the members that the agent calls are here.
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading;
using System.Xml.Linq;
using System.Xml.XPath;

namespace System.Diagnostics.Eventing.Reader
{
	public enum PathType
	{
		LogName = 1
	}

	public class EventLogException : Exception
	{
		public EventLogException(string message) : base(message) { }
	}

	public class EventLogNotFoundException : EventLogException
	{
		public EventLogNotFoundException(string message) : base(message) { }
	}

	public class EventLogQuery
	{
		/// <summary>
		/// This stub ignores pathType and always opens Path as a log name. The real EventLogQuery
		/// can also be given a path to a saved log file.
		/// </summary>
		public EventLogQuery(string path, PathType pathType, string query)
		{
			Path = path;
			Query = query;
		}

		internal string Path { get; }
		internal string Query { get; }
	}

	/// <summary>
	/// Position in a log, kept as the bookmark XML that Windows uses; serializable like the real one.
	/// </summary>
	[Serializable]
	public class EventBookmark : ISerializable
	{
		private readonly string bookmarkText;

		internal EventBookmark(string channel, int recordId)
		{
			bookmarkText = new XElement("BookmarkList", new XElement("Bookmark", new XAttribute("Channel", channel),
				new XAttribute("RecordId", recordId), new XAttribute("IsCurrent", "true"))).ToString(SaveOptions.DisableFormatting);
		}

		protected EventBookmark(SerializationInfo info, StreamingContext context)
		{
			bookmarkText = info.GetString("BookmarkText");
		}

		internal int RecordId => (int)XElement.Parse(bookmarkText).Element("Bookmark").Attribute("RecordId");

		public void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			info.AddValue("BookmarkText", bookmarkText);
		}
	}

	public class EventRecord
	{
		private static readonly XNamespace EventNamespace = "http://schemas.microsoft.com/win/2004/08/events/event";
		private readonly EventLogEntry entry;
		private readonly string logName;

		internal EventRecord(EventLogEntry entry, string logName)
		{
			this.entry = entry;
			this.logName = logName;
		}

		public EventBookmark Bookmark => new EventBookmark(logName, entry.Index);

		/// <summary>
		/// This stub returns the entry's stored message as is, while the real method renders the
		/// description from the provider's message resources.
		/// </summary>
		public string FormatDescription() => entry.Message;

		/// <summary>
		/// Only these System fields are produced, with the message as a single Data element. Real
		/// records carry the provider's full System block and named event data.
		/// </summary>
		public string ToXml() => ToElement(EventNamespace).ToString(SaveOptions.DisableFormatting);

		// Windows matches a query against the event without namespace prefixes.
		internal bool Matches(string query) => ToElement(XNamespace.None).XPathSelectElements("self::" + query.Trim()).Any();

		private XElement ToElement(XNamespace ns)
		{
			var level = entry.EntryType == EventLogEntryType.Error ? 2 : entry.EntryType == EventLogEntryType.Warning ? 3 : 4;
			return new XElement(ns + "Event",
				new XElement(ns + "System",
					new XElement(ns + "Provider", new XAttribute("Name", entry.Source)),
					new XElement(ns + "EventID", entry.InstanceId & 0xFFFF),
					new XElement(ns + "Level", level),
					new XElement(ns + "TimeCreated", new XAttribute("SystemTime", entry.TimeGenerated.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffffffZ"))),
					new XElement(ns + "EventRecordID", entry.Index),
					new XElement(ns + "Channel", logName),
					new XElement(ns + "Computer", entry.MachineName)),
				new XElement(ns + "EventData", new XElement(ns + "Data", entry.Message)));
		}
	}

	public class EventRecordWrittenEventArgs : EventArgs
	{
		internal EventRecordWrittenEventArgs(EventRecord record, Exception exception)
		{
			EventRecord = record;
			EventException = exception;
		}

		public EventRecord EventRecord { get; }
		public Exception EventException { get; }
	}

	/// <summary>
	/// Polls the log twice a second and raises EventRecordWritten, in Index order, for each entry after
	/// the last one seen that the query selects.
	/// </summary>
	public class EventLogWatcher : IDisposable
	{
		private readonly EventLogQuery query;
		private readonly EventBookmark bookmark;
		private readonly bool readExistingEvents;
		private Timer timer;
		private int lastIndex;

		public EventLogWatcher(EventLogQuery eventQuery, EventBookmark bookmark, bool readExistingEvents)
		{
			query = eventQuery;
			this.bookmark = bookmark;
			this.readExistingEvents = readExistingEvents;
		}

		public event EventHandler<EventRecordWrittenEventArgs> EventRecordWritten;

		public bool Enabled
		{
			get { return timer != null; }
			set
			{
				if (value == Enabled)
				{
					return;
				}
				if (!value)
				{
					timer.Dispose();
					timer = null;
					return;
				}
				if (!EventLog.Exists(query.Path))
				{
					throw new EventLogNotFoundException("The specified channel could not be found: " + query.Path);
				}
				using (var log = new EventLog(query.Path))
				{
					var entries = log.Entries;
					lastIndex = bookmark != null ? bookmark.RecordId : readExistingEvents || entries.Count == 0 ? 0 : entries[entries.Count - 1].Index;
				}
				timer = new Timer(Poll, null, 0, 500);
			}
		}

		public void Dispose() => Enabled = false;

		private void Poll(object state)
		{
			if (!Monitor.TryEnter(this))
			{
				return;
			}
			// In this stub any read error is dropped, while the real watcher hands errors to
			// handlers through EventException.
			try
			{
				if (!EventLog.Exists(query.Path))
				{
					Enabled = false;
					EventRecordWritten?.Invoke(this, new EventRecordWrittenEventArgs(null, new EventLogNotFoundException("The specified channel could not be found: " + query.Path)));
					return;
				}
				using (var log = new EventLog(query.Path))
				{
					var entries = log.Entries;
					var first = entries.Count;
					while (first > 0 && entries[first - 1].Index > lastIndex)
					{
						first--;
					}
					for (var i = first; i < entries.Count && Enabled; i++)
					{
						var record = new EventRecord(entries[i], query.Path);
						var matches = record.Matches(query.Query);
						lastIndex = entries[i].Index;
						if (matches)
						{
							EventRecordWritten?.Invoke(this, new EventRecordWrittenEventArgs(record, null));
						}
					}
				}
			}
			catch (Exception)
			{
				// An entry still being written cannot be read yet; the next poll reads it again.
			}
			finally
			{
				Monitor.Exit(this);
			}
		}
	}
}
