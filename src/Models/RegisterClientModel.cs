/*
 * Describes this machine: boot time, domain, name, agent version, operating system details and a
 * school identifier.
 */
using System;

namespace MELDEVIK.TorreTo.Models
{
	public class RegisterClientModel
	{
		public DateTimeOffset BootTime { get; set; }
		public string ClientDomain { get; set; }
		public string ClientName { get; set; }
		public string ClientVersion { get; set; }
		public string OperatingSystem { get; set; }
		public string OperatingSystemRelease { get; set; }
		public string OperatingSystemVersion { get; set; }
		public Guid SchoolIdentifier { get; set; }
	}
}
