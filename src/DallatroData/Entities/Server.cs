/*
 * Server record with its id and URL, named by SQL databases.
 */
using System;

namespace DallatroData.Entities
{
	public class Server
	{
		public Guid ServerId { get; set; }

		public string Url { get; set; }
	}
}
