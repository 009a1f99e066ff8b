/*
 * One configured query; EventLog and Query together identify its watcher.
 */
namespace MELDEVIK.TorreTo.Models
{
	public class EventLogQueryModel
	{
		public string EventLog { get; set; }
		public int MaxQueueLength { get; set; }

		public string Query { get; set; }
	}
}
