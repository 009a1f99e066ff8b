using System.Diagnostics.Eventing.Reader;
using System.Management;

namespace MELDEVIK.TorreTo.Models
{
	public class EventBookmarkModel
	{
		/// <summary>
		/// Serialized by Json.NET with the rest of the bookmark file; it identifies the last
		/// uploaded record.
		/// </summary>
		public System.Diagnostics.Eventing.Reader.EventBookmark Bookmark { get; set; }
		public string EventLog { get; set; }
		/// <summary>
		/// Log and query together form the key matched against configured queries.
		/// </summary>
		public string Query { get; set; }
	}
}
