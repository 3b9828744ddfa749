/*
 * Customer record, identified only by its id in shown code.
 */
using System;

namespace DallatroData.Entities
{
	public class Customer
	{
		public Guid CustomerId { get; set; }
	}
}
