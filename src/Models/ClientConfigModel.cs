/*
 * Holds the agent settings; event watchers are rebuilt only when Version differs from the version
 * last applied.
 */
using System.Collections.Generic;

namespace MELDEVIK.TorreTo.Models
{
	public class ClientConfigModel
	{
		public string ClientVersion { get; set; }
		public bool ClearRegistrationOnNameChange { get; set; }
		public List<EventLogQueryModel> EventQueries { get; set; }
		public int MinutesBetweenConfigChecks { get; set; }
		/// <summary>
		/// Kept only if above the regular upload interval and at most 86400; otherwise 180 is used.
		/// </summary>
		public int SecondsBetweenEventBacklogUploads { get; set; }
		public int SecondsBetweenEventUploads { get; set; }
		public long Version { get; set; }
	}
}
