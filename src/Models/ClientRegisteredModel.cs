/*
 * Holds the single client identifier of a registration result.
 */
using System;

namespace MELDEVIK.TorreTo.Models
{
	public class ClientRegisteredModel
	{
		public Guid ClientId { get; set; }
	}
}
