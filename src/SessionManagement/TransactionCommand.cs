/*
 * Ties one SqlCommand to a transaction through TransactionId, with the command's own id and date.
 */
using System;
using System.Data.SqlClient;

namespace WelteRa.SessionManagement
{
	public class TransactionCommand
	{
		public Guid TransactionCommandId { get; set; }

		public Guid TransactionId { get; set; }

		public SqlCommand Command { get; set; }

		public DateTime CommandDate { get; set; }
	}
}
