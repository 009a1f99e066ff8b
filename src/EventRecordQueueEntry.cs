/*
 * Holds an EventEntryModel and an EventBookmark together in one object with two settable
 * properties.
 */
using MELDEVIK.TorreTo.Models;
using System.Diagnostics.Eventing.Reader;

namespace MELDEVIK.TorreTo
{
	public class EventRecordQueueEntry
	{
		#region Public Properties

		public EventBookmark Bookmark { get; set; }
		public EventEntryModel Entry { get; set; }

		#endregion Public Properties
	}
}
