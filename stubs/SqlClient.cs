// Stand-in for System.Data.SqlClient: SQL Server can't be had on these machines, so these types keep
// the client's names and the members that the project calls, and hand the SQL on to SQLite.
// The connection string is "Data Source=<folder>"; the database that a command names with its leading
// "USE Name;" is the file <folder>/Name.db, made on first use. The given SQL is run as written, but for
// the few T-SQL forms in it that SQLite spells otherwise: SELECT TOP n, scope_identity(), and in the
// schema INT IDENTITY(1,1) PRIMARY KEY and NVARCHAR(MAX). Guid values are stored as text; a filled
// DataTable's columns take their .NET type from the declared column type.
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace System.Data.SqlClient
{
    public class SqlConnection : IDisposable
    {
        static readonly Regex Use = new Regex(@"^\s*USE\s+\[?(\w+)\]?\s*;", RegexOptions.IgnoreCase);

        readonly string folder;
        readonly Dictionary<string, SqliteConnection> databases = new Dictionary<string, SqliteConnection>(StringComparer.OrdinalIgnoreCase);
        string database;

        public SqlConnection(string connectionString)
        {
            folder = new DbConnectionStringBuilder { ConnectionString = connectionString }["Data Source"].ToString();
        }

        public void Open()
        {
            Directory.CreateDirectory(folder);
        }

        public SqlCommand CreateCommand()
        {
            return new SqlCommand { Connection = this };
        }

        public SqlTransaction BeginTransaction()
        {
            return new SqlTransaction();
        }

        public void Close()
        {
            foreach (var connection in databases.Values)
            {
                connection.Dispose();
            }
            databases.Clear();
            database = null;
        }

        public void Dispose()
        {
            Close();
        }

        /// <summary>
        /// As on SQL Server, a leading "USE Name;" switches the connection to Name; returns the SQLite
        /// connection of the current database and the SQL that follows the USE.
        /// </summary>
        internal SqliteConnection Run(string sql, out string rest)
        {
            var use = Use.Match(sql);
            if (use.Success)
            {
                database = use.Groups[1].Value;
            }
            rest = sql.Substring(use.Length);
            if (database == null)
            {
                throw new InvalidOperationException("No database: the command names none with USE.");
            }
            if (!databases.TryGetValue(database, out var connection))
            {
                connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = Path.Combine(folder, database + ".db") }.ToString());
                connection.Open();
                databases[database] = connection;
            }
            return connection;
        }
    }

    public class SqlCommand : IDisposable
    {
        public string CommandText { get; set; }

        public SqlParameterCollection Parameters { get; } = new SqlParameterCollection();

        public SqlTransaction Transaction { get; set; }

        internal SqlConnection Connection { get; set; }

        public int ExecuteNonQuery()
        {
            using (var command = ToSqlite())
            {
                return command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// An integer that fits in an int comes back as an int, as SQL Server's CAST(... AS int) gives it.
        /// </summary>
        public object ExecuteScalar()
        {
            using (var command = ToSqlite())
            {
                var value = command.ExecuteScalar();
                return value is long number && number >= int.MinValue && number <= int.MaxValue ? (int)number : value;
            }
        }

        public void Dispose()
        {
        }

        internal SqliteCommand ToSqlite()
        {
            var connection = Connection.Run(CommandText, out var sql);
            var command = connection.CreateCommand();
            command.CommandText = Translate(sql);
            command.Transaction = Transaction?.On(connection);
            foreach (SqlParameter parameter in Parameters)
            {
                var name = parameter.ParameterName.StartsWith("@") ? parameter.ParameterName : "@" + parameter.ParameterName;
                command.Parameters.AddWithValue(name, parameter.Value is Guid guid ? guid.ToString() : parameter.Value ?? DBNull.Value);
            }
            return command;
        }

        static string Translate(string sql)
        {
            sql = Regex.Replace(sql, @"\bSELECT\s+TOP\s+(\d+)\s+([^;]*)", "SELECT $2 LIMIT $1", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"\bscope_identity\(\)", "last_insert_rowid()", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"\bINT\s+IDENTITY\s*\(\s*1\s*,\s*1\s*\)\s+PRIMARY\s+KEY", "INTEGER PRIMARY KEY AUTOINCREMENT", RegexOptions.IgnoreCase);
            return Regex.Replace(sql, @"\bNVARCHAR\s*\(\s*MAX\s*\)", "NVARCHAR", RegexOptions.IgnoreCase);
        }
    }

    public class SqlParameterCollection : IEnumerable
    {
        readonly List<SqlParameter> parameters = new List<SqlParameter>();

        public SqlParameter this[string parameterName] => parameters.First(p => p.ParameterName == parameterName);

        public SqlParameter Add(string parameterName, SqlDbType sqlDbType)
        {
            var parameter = new SqlParameter { ParameterName = parameterName, SqlDbType = sqlDbType };
            parameters.Add(parameter);
            return parameter;
        }

        public SqlParameter Add(string parameterName, SqlDbType sqlDbType, int size)
        {
            return Add(parameterName, sqlDbType);
        }

        public void Clear()
        {
            parameters.Clear();
        }

        public IEnumerator GetEnumerator()
        {
            return parameters.GetEnumerator();
        }
    }

    public class SqlParameter
    {
        public string ParameterName { get; set; }

        public SqlDbType SqlDbType { get; set; }

        public object Value { get; set; }
    }

    public class SqlDataAdapter : IDisposable
    {
        readonly SqlCommand command;

        public SqlDataAdapter(SqlCommand command)
        {
            this.command = command;
        }

        public int Fill(DataTable table)
        {
            using (var sqlite = command.ToSqlite())
            using (var reader = sqlite.ExecuteReader())
            {
                for (var i = 0; i < reader.FieldCount; i++)
                {
                    table.Columns.Add(reader.GetName(i), ColumnType(reader.GetDataTypeName(i)) ?? reader.GetFieldType(i));
                }
                var count = 0;
                while (reader.Read())
                {
                    var values = new object[reader.FieldCount];
                    for (var i = 0; i < values.Length; i++)
                    {
                        values[i] = reader.IsDBNull(i) ? DBNull.Value : Read(reader, i, table.Columns[i].DataType);
                    }
                    table.Rows.Add(values);
                    count++;
                }
                return count;
            }
        }

        public void Dispose()
        {
        }

        static Type ColumnType(string declared)
        {
            switch (declared.Split('(')[0].Trim().ToUpperInvariant())
            {
                case "UNIQUEIDENTIFIER": return typeof(Guid);
                case "DATETIME": case "DATETIME2": return typeof(DateTime);
                case "BIT": return typeof(bool);
                case "INT": case "INTEGER": return typeof(int);
                case "BIGINT": return typeof(long);
                case "DECIMAL": return typeof(decimal);
                case "NVARCHAR": return typeof(string);
                default: return null;
            }
        }

        static object Read(SqliteDataReader reader, int i, Type type)
        {
            if (type == typeof(Guid)) return reader.GetGuid(i);
            if (type == typeof(DateTime)) return reader.GetDateTime(i);
            if (type == typeof(bool)) return reader.GetBoolean(i);
            if (type == typeof(int)) return reader.GetInt32(i);
            if (type == typeof(long)) return reader.GetInt64(i);
            if (type == typeof(decimal)) return reader.GetDecimal(i);
            return reader.GetValue(i);
        }
    }

    /// <summary>
    /// Begins SQLite's transaction on each database that a command run under it uses.
    /// </summary>
    public class SqlTransaction
    {
        readonly List<SqliteTransaction> begun = new List<SqliteTransaction>();

        internal SqliteTransaction On(SqliteConnection connection)
        {
            var transaction = begun.FirstOrDefault(t => t.Connection == connection);
            if (transaction == null)
            {
                transaction = connection.BeginTransaction();
                begun.Add(transaction);
            }
            return transaction;
        }

        public void Commit()
        {
            begun.ForEach(t => t.Commit());
        }

        public void Rollback()
        {
            begun.ForEach(t => t.Rollback());
        }
    }
}
