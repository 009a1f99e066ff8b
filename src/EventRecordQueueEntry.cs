using System.Collections.Concurrent;
using System.Diagnostics.Eventing.Reader;
using System.Security.Principal;

namespace MELDEVIK.TorreTo
{
	/// <summary>
	/// Pairs an event entry with the bookmark to resume reading from once that entry is handled.
	/// </summary>
	public class EventRecordQueueEntry
	{
		#region Public Properties

		public System.Diagnostics.Eventing.Reader.EventBookmark Bookmark { get; set; }
		public MELDEVIK.TorreTo.Models.EventEntryModel Entry { get; set; }

		#endregion Public Properties
	}
}
