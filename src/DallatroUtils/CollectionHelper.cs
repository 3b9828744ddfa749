using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace DallatroUtils
{
	public class CollectionHelper
	{
		/// <summary>
		/// One T for each row: each column goes into the writable property of the same name;
		/// DBNull leaves the property at its default.
		/// </summary>
		public List<T> ConvertTo<T>(DataTable table)
		{
			var list = new List<T>();
			foreach (DataRow row in table.Rows)
			{
				var item = Activator.CreateInstance<T>();
				foreach (DataColumn column in table.Columns)
				{
					var property = typeof(T).GetProperty(column.ColumnName);
					if (property != null && property.CanWrite && row[column] != DBNull.Value)
					{
						property.SetValue(item, row[column], null);
					}
				}
				list.Add(item);
			}
			return list;
		}

		/// <summary>
		/// The first row as a T, or null where the table has no row.
		/// </summary>
		public T ConvertDataTableToEntity<T>(DataTable table)
		{
			return ConvertTo<T>(table).FirstOrDefault();
		}
	}
}
