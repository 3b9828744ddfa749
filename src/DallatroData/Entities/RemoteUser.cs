/*
 * The user as the login sees them: credentials go in, and the ids, names, customer, application,
 * available databases and device are read by later calls.
 */
using System;
using System.Collections.Generic;

namespace DallatroData.Entities
{
	public class RemoteUser
	{
		public string CustomerName { get; set; }

		public string UserName { get; set; }

		public string Password { get; set; }

		public int UserType { get; set; }

		public Guid UserId { get; set; }

		public string FirstName { get; set; }

		public string LastName { get; set; }

		public Customer Customer { get; set; }

		public Application Application { get; set; }

		public List<CustomerDatabase> AvailableDatabases { get; set; }

		public UserDevice Device { get; set; }
	}
}
