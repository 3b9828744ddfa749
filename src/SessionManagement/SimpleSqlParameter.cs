/*
 * Carries the name, value and SQL type of one query parameter.
 */
using System.Data;

namespace WelteRa.SessionManagement
{
	public class SimpleSqlParameter
	{
		public string Name { get; set; }

		public object Value { get; set; }

		public SqlDbType DbType { get; set; }
	}
}
