using System.Diagnostics.Eventing.Reader;
using System.Management;

namespace MELDEVIK.TorreTo.Models
{
	using System;
	public class RegisterClientModel
	{
		/// <summary>
		/// From WMI LastBootUpTime, or the current time if that query returns no rows.
		/// </summary>
		public System.DateTimeOffset BootTime { get; set; }
		public string ClientDomain { get; set; }
		public string ClientName { get; set; }
		public string ClientVersion { get; set; }
		public string OperatingSystem { get; set; }
		public string OperatingSystemRelease { get; set; }
		public string OperatingSystemVersion { get; set; }
		/// <summary>
		/// Identifies the school this client belongs to.
		/// </summary>
		public System.Guid SchoolIdentifier { get; set; }
	}
}
