using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using DallatroData.Entities;
using WelteRa.SessionManagement;
using Xunit;

// WebServiceSession's settings are process-wide: the tests share them and run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WelteRa.Tests
{
    /// <summary>
    /// Sets WebServiceSession's settings once, on a fresh data folder, and makes the admin database
    /// from sql/; runs the tests' own parameterized SQL.
    /// </summary>
    static class TestDatabase
    {
        public const string Admin = "AdminDB";

        [ModuleInitializer]
        internal static void SetUp()
        {
            WebServiceSession.ConnectionString = "Data Source=" + Path.Combine(Path.GetTempPath(), "WelteRa.Tests", Guid.NewGuid().ToString("N"));
            WebServiceSession.AdminDatabase = Admin;
            WebServiceSession.WebServiceAdminToken = "admin-token";
            WebServiceSession.ForceSyncCommandString = "FORCESYNCCOMMAND";
            WebServiceSession.SuperAdminUserName = "super";
            WebServiceSession.SuperAdminPassword = "super-password";
            Create(Admin, "AdminDatabase.sql");
        }

        public static void Create(string database, string script)
        {
            Execute(database, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "sql", script)), new { });
        }

        /// <summary>
        /// Inserts a row whose columns and values are the properties of an anonymous object.
        /// </summary>
        public static void Insert<T>(string database, string table, T row)
        {
            var columns = typeof(T).GetProperties().Select(p => p.Name).ToList();
            Execute(database, "INSERT INTO [" + table + "] (" + string.Join(", ", columns) + ") VALUES (@" + string.Join(", @", columns) + ")", row);
        }

        public static void Execute<T>(string database, string sql, T parameters)
        {
            using (var conn = new SqlConnection(WebServiceSession.ConnectionString))
            using (var command = Command(conn, database, sql, parameters))
            {
                command.ExecuteNonQuery();
            }
        }

        public static DataTable Query<T>(string database, string sql, T parameters)
        {
            var table = new DataTable();
            using (var conn = new SqlConnection(WebServiceSession.ConnectionString))
            using (var adapter = new SqlDataAdapter(Command(conn, database, sql, parameters)))
            {
                adapter.Fill(table);
            }
            return table;
        }

        static SqlCommand Command<T>(SqlConnection conn, string database, string sql, T parameters)
        {
            conn.Open();
            var command = conn.CreateCommand();
            command.CommandText = "USE " + database + ";" + sql;
            WebServiceSession.SQLServerQueryHelper.FillParameters(parameters, command);
            return command;
        }
    }

    /// <summary>
    /// A customer database's entity, with its table made by Seed.
    /// </summary>
    public class Widget
    {
        public Guid WidgetId { get; set; }

        public string Name { get; set; }

        public int Quantity { get; set; }
    }

    /// <summary>
    /// New rows for each test: an application, an active customer, a company, a server, a customer
    /// database made from sql/ with a Widget table, and an admin user linked to that database.
    /// </summary>
    class Seed
    {
        public readonly Guid ApplicationId = Guid.NewGuid(), CustomerId = Guid.NewGuid(), CompanyId = Guid.NewGuid(),
            ServerId = Guid.NewGuid(), DatabaseId = Guid.NewGuid(), UserId = Guid.NewGuid();
        public readonly string CustomerName = "Customer " + Guid.NewGuid(), DatabaseName = "Customer" + Guid.NewGuid().ToString("N");

        public Seed()
        {
            TestDatabase.Insert(TestDatabase.Admin, "Application", new { ApplicationId });
            TestDatabase.Insert(TestDatabase.Admin, "Customer", new { CustomerId, ApplicationId, Name = CustomerName, IsActive = true });
            TestDatabase.Insert(TestDatabase.Admin, "Company", new { CompanyId, Name = "Acme" });
            TestDatabase.Insert(TestDatabase.Admin, "Server", new { ServerId, Url = "https://db.example" });
            TestDatabase.Insert(TestDatabase.Admin, "SQLDatabase", new { SQLDatabaseId = DatabaseId, Name = DatabaseName, CompanyId, ServerId });
            TestDatabase.Insert(TestDatabase.Admin, "SCCUser", new { SCCUserId = UserId, CustomerId, UserName = "anna", Password = "secret", FirstName = "Anna", LastName = "Berg", UserType = (int)DallatroWebSrvUserTypes.Admin, IsActive = true });
            TestDatabase.Insert(TestDatabase.Admin, "SCCUserSQLDatabase", new { SCCUserId = UserId, SQLDatabaseId = DatabaseId });
            TestDatabase.Create(DatabaseName, "CustomerDatabase.sql");
            TestDatabase.Execute(DatabaseName, "CREATE TABLE Widget (WidgetId UNIQUEIDENTIFIER PRIMARY KEY, Name NVARCHAR(64), Quantity INT)", new { });
        }

        /// <summary>
        /// Opens a session for the user, as the web service does after a login, and sets its database.
        /// </summary>
        public ActiveSession OpenSession()
        {
            var session = WebServiceSession.SessionHelper.AddUser(new ActiveSession
            {
                SessionId = Guid.NewGuid(), SCCUserId = UserId, CustomerName = CustomerName, UserName = "anna",
                DeviceId = Guid.NewGuid(), DeviceType = "phone", ApplicationId = ApplicationId, CustomerId = CustomerId, SessionStart = DateTime.Now
            });
            Assert.True(WebServiceSession.SessionHelper.SetDatabase(session, DatabaseId));
            return session;
        }
    }
}
