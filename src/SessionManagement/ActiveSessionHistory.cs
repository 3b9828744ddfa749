/*
 * Holds one logged activity of a session. SaveActiveSessionHistory fills it by copying the
 * same-named properties of an ActiveSession and then adding a new id, a description, a time and
 * data counts.
 */
using System;

namespace WelteRa.SessionManagement
{
	public class ActiveSessionHistory
	{
		public Guid ActiveSessionHistoryId { get; set; }

		public Guid SessionId { get; set; }

		public Guid SCCUserId { get; set; }

		public Guid DeviceId { get; set; }

		public string UserToken { get; set; }

		public Guid ApplicationId { get; set; }

		public Guid CustomerId { get; set; }

		public Guid CompanyId { get; set; }

		public Guid SQLDatabaseId { get; set; }
		public Guid ServerId { get; set; }

		public string ActivityDescription { get; set; }

		public DateTime ActivityTime { get; set; }

		public long DownloadedData { get; set; }

		public long UploadedData { get; set; }
	}
}
