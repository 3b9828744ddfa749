/*
 * Records one transaction of a session, with its own id and start and end times.
 */
using System;

namespace WelteRa.SessionManagement
{
	public class Transaction
	{
		public Guid TransactionId { get; set; }

		public Guid SessionId { get; set; }

		public DateTime StartDate { get; set; }

		public DateTime EndDate { get; set; }
	}
}
