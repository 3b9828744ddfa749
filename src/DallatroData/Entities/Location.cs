/*
 * A device position: latitude, longitude and a time held as ticks.
 */
namespace DallatroData.Entities
{
	public class Location
	{
		public decimal Lattitude { get; set; }

		public decimal Longitude { get; set; }

		public long DateTime { get; set; }
	}
}
