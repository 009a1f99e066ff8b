/*
 * Carries the client id, the known configuration version if any, machine details and IP addresses.
 */
using System;
using System.Collections.Generic;

namespace MELDEVIK.TorreTo.Models
{
	public class ClientConfigRequestModel
	{
		public Guid ClientId { get; set; }
		public long? ConfigVersion { get; set; }
		public RegisterClientModel ClientDetails { get; set; }
		public List<string> IPAddresses { get; set; }
	}
}
