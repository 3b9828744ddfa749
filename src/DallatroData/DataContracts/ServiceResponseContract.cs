/*
 * Outcome of a service call: a success flag and an error message.
 */
namespace DallatroData.DataContracts
{
	public class ServiceResponseContract
	{
		public bool Success { get; set; }

		public string ErrorMessage { get; set; }
	}
}
