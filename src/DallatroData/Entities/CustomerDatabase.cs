/*
 * A customer database a user may pick, with its server and company.
 */
using System;

namespace DallatroData.Entities
{
	public class CustomerDatabase
	{
		public Guid DatabaseId { get; set; }

		public string Name { get; set; }

		public Server Server { get; set; }

		public Company Company { get; set; }
	}
}
