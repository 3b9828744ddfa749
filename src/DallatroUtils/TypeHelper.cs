namespace DallatroUtils
{
	public class TypeHelper
	{
		/// <summary>
		/// The number that the text holds, or 0 where it holds none.
		/// </summary>
		public int TryIntParse(string text)
		{
			int number;
			return int.TryParse(text, out number) ? number : 0;
		}
	}
}
