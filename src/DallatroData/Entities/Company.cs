/*
 * Company record with its id and name, named by SQL databases.
 */
using System;

namespace DallatroData.Entities
{
	public class Company
	{
		public Guid CompanyId { get; set; }

		public string Name { get; set; }
	}
}
