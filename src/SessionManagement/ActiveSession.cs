/*
 * Holds one row of the ActiveSession table: who is logged in, on which device, with which token,
 * and which database, company and server the session is bound to. NotMapped marks Password as
 * having no matching column.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace WelteRa.SessionManagement
{
	public class ActiveSession
	{
		public Guid SessionId { get; set; }

		public Guid SCCUserId { get; set; }

		public string CustomerName { get; set; }

		public string UserName { get; set; }

		[NotMapped]
		public string Password { get; set; }

		public string DatabaseName { get; set; }

		public Guid DeviceId { get; set; }

		public string DeviceType { get; set; }

		public string UserToken { get; set; }
		
		public Guid ApplicationId { get; set; }

		public Guid CustomerId { get; set; }

		public Guid CompanyId { get; set; }

		public Guid SQLDatabaseId { get; set; }

		public Guid ServerId { get; set; }

		public DateTime SessionStart { get; set; }

		public bool IsTransactionInProgress { get; set; }
	}
}
