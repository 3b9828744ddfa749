/*
 * One change in a customer database: the table, key column and row, when, by whom, from which
 * device, and the action.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace DallatroData.Entities
{
	public class Sync
	{
		public string ActionTable { get; set; }

		public string ActionColumn { get; set; }

		public Guid ActionValue { get; set; }

		public long ActionTime { get; set; }

		public Guid ActionUserId { get; set; }

		public Guid ActionUserDeviceId { get; set; }

		public int Action { get; set; }

		/// <summary>
		/// The database numbers each row; GetSync returns the changes above a given version.
		/// </summary>
		[DatabaseGenerated(DatabaseGeneratedOption.Identity)]
		public int Version { get; set; }

		[NotMapped]
		public string SerializedEntityToSync { get; set; }
	}
}
