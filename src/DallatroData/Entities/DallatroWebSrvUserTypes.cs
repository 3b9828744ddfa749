/*
 * User kinds; stored as ints, so Superuser is 0 and Admin 1.
 */
namespace DallatroData.Entities
{
	public enum DallatroWebSrvUserTypes
	{
		Superuser,
		Admin
	}
}
