/*
 * Pairs an event bookmark with its log and query; saved as JSON in bookmarks.json.
 */
using System.Diagnostics.Eventing.Reader;

namespace MELDEVIK.TorreTo.Models
{
	public class EventBookmarkModel
	{
		public EventBookmark Bookmark { get; set; }
		public string EventLog { get; set; }
		public string Query { get; set; }
	}
}
