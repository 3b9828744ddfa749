using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;

namespace DallatroUtils
{
	/// <summary>
	/// Builds the SQL for an entity of type T: the table is [T], with a column and an @parameter for
	/// each public property, less those the database fills (DatabaseGenerated) or that are no column
	/// (NotMapped).
	/// </summary>
	public class SQLServerQueryHelper
	{
		static readonly Dictionary<Type, SqlDbType> SqlTypes = new Dictionary<Type, SqlDbType>
		{
			{ typeof(Guid), SqlDbType.UniqueIdentifier },
			{ typeof(string), SqlDbType.NVarChar },
			{ typeof(int), SqlDbType.Int },
			{ typeof(long), SqlDbType.BigInt },
			{ typeof(bool), SqlDbType.Bit },
			// DateTime2, since a new transaction's EndDate is DateTime.MaxValue.
			{ typeof(DateTime), SqlDbType.DateTime2 },
			{ typeof(decimal), SqlDbType.Decimal },
			{ typeof(double), SqlDbType.Float }
		};

		public string CreateInsertQueryStringForEntity<T>(T entity)
		{
			var columns = Columns<T>();
			return "INSERT INTO [" + typeof(T).Name + "] (" + string.Join(", ", columns.Select(c => "[" + c + "]")) +
				") VALUES (" + string.Join(", ", columns.Select(c => "@" + c)) + ")";
		}

		/// <summary>
		/// Updates the row whose key matches, and inserts the entity where no row has that key.
		/// </summary>
		public string CreateSaveQueryStringForEntity<T>(T entity, string keyColumn)
		{
			var columns = Columns<T>();
			var table = "[" + typeof(T).Name + "]";
			var where = " WHERE [" + keyColumn + "] = @" + keyColumn;
			return "UPDATE " + table + " SET " +
				string.Join(", ", columns.Where(c => c != keyColumn).Select(c => "[" + c + "] = @" + c)) + where + "; " +
				"INSERT INTO " + table + " (" + string.Join(", ", columns.Select(c => "[" + c + "]")) + ") SELECT " +
				string.Join(", ", columns.Select(c => "@" + c)) + " WHERE NOT EXISTS (SELECT 1 FROM " + table + where + ")";
		}

		/// <summary>
		/// The caller adds the key's parameter.
		/// </summary>
		public string CreateDeleteQueryStringForEntity<T>(T entity, string keyColumn)
		{
			return "DELETE FROM [" + typeof(T).Name + "] WHERE [" + keyColumn + "] = @" + keyColumn;
		}

		public void FillParameters<T>(T entity, SqlCommand cmd)
		{
			foreach (var property in Properties<T>())
			{
				cmd.Parameters.Add("@" + property.Name, SqlTypes[property.PropertyType]);
				cmd.Parameters["@" + property.Name].Value = property.GetValue(entity, null) ?? DBNull.Value;
			}
		}

		static IEnumerable<PropertyInfo> Properties<T>()
		{
			return typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p =>
				p.GetCustomAttribute<DatabaseGeneratedAttribute>() == null && p.GetCustomAttribute<NotMappedAttribute>() == null);
		}

		static List<string> Columns<T>()
		{
			return Properties<T>().Select(p => p.Name).ToList();
		}
	}
}
