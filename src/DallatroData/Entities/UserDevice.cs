/*
 * A user's device: its stored id, the identifier it sends, type and number.
 */
using System;

namespace DallatroData.Entities
{
	public class UserDevice
	{
		public Guid DeviceId { get; set; }

		public Guid DeviceIdentifierGuid { get; set; }

		public string Type { get; set; }

		public int No { get; set; }
	}
}
