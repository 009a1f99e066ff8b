using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Management;

namespace MELDEVIK.TorreTo.Models
{
	using System;
	public class ClientConfigRequestModel
	{
		public System.Guid ClientId { get; set; }
		/// <summary>
		/// Nullable, so a request can carry no configuration version.
		/// </summary>
		public Nullable<long> ConfigVersion { get; set; }
		public MELDEVIK.TorreTo.Models.RegisterClientModel ClientDetails { get; set; }
		/// <summary>
		/// Non-loopback IPv4 and IPv6 addresses as strings.
		/// </summary>
		public List<string> IPAddresses { get; set; }
	}
}
