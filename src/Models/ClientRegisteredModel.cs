using System.Diagnostics.Eventing.Reader;
using System.Management;

namespace MELDEVIK.TorreTo.Models
{
	using System;
	public class ClientRegisteredModel
	{
		/// <summary>
		/// Identifier the server assigns when a client registers.
		/// </summary>
		public System.Guid ClientId { get; set; }
	}
}
