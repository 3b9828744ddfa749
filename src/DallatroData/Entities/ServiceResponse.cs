/*
 * Outcome of a service call: a success flag and an error message.
 */
namespace DallatroData.Entities
{
	public class ServiceResponse
	{
		public bool Success { get; set; }

		public string ErrorMessage { get; set; }
	}
}
