/*
 * Serialized to JSON and posted as one uploaded event entry.
 */
using System;

namespace MELDEVIK.TorreTo.Models
{
	public class EventEntryModel
	{
		public Guid ClientId { get; set; }
		public string Description { get; set; }
		public string Log { get; set; }
	}
}
