/*
 * Application record, identified only by its id in shown code.
 */
using System;

namespace DallatroData.Entities
{
	public class Application
	{
		public Guid ApplicationId { get; set; }
	}
}
