using System.Diagnostics.Eventing.Reader;
using System.Management;

namespace MELDEVIK.TorreTo.Models
{
	using System;
	public class EventEntryModel
	{
		/// <summary>
		/// Identifies the sending client to the server.
		/// </summary>
		public System.Guid ClientId { get; set; }
		public string Description { get; set; }
		public string Log { get; set; }
	}
}
