/*
 * Runs the back end end to end against throwaway databases, as a device's session would. It first
 * sets WebServiceSession's static settings, builds the admin and customer databases from SQL
 * scripts and seeds admin rows that tie one user to the customer database. It then logs in, opens
 * a session, picks the database, saves two notes in a transaction, saves a location, reads the
 * sync changes and logs out. Every step passes its outcome to Step, which stops the process with
 * exit code 1 at the first failure, so each later step can rely on the earlier ones. The same
 * ActiveSession object is carried from step to step and is reread by its token once the
 * transaction has begun.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using DallatroData.Entities;
using WelteRa.SessionManagement;

namespace WelteRa.Example
{
    /// <summary>
    /// The example's own entity, kept in the customer database's Note table.
    /// </summary>
    public class Note
    {
        /// <summary>
        /// Named as the key column in the SaveEntity calls below; the Note table makes it the
        /// primary key.
        /// </summary>
        public Guid NoteId { get; set; }

        public string Text { get; set; }
    }

    /// <summary>
    /// Does the web service's part: sets the settings, makes and seeds the databases, then calls the
    /// back end in the order that a device's session does, one line a step.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// The admin name is also handed to WebServiceSession, so the back end's own queries reach
        /// the database that this program seeds.
        /// </summary>
        const string AdminDatabase = "AdminDB", CustomerDatabase = "CustomerDB";

        static int Main()
        {
            // A new GUID-named folder is used on each run, so runs never share data; SqlConnection
            // reads Data Source as this folder and keeps each database named by USE there as
            // Name.db.
            var folder = Path.Combine(Path.GetTempPath(), "WelteRa.Example", Guid.NewGuid().ToString("N"));
            WebServiceSession.ConnectionString = "Data Source=" + folder;
            WebServiceSession.AdminDatabase = AdminDatabase;
            // The admin token and super admin password are fresh random GUIDs, known only inside
            // this run.
            WebServiceSession.WebServiceAdminToken = Guid.NewGuid().ToString();
            // GetSync reports a forced sync with this text as the change's ActionTable, as
            // SyncTests checks.
            WebServiceSession.ForceSyncCommandString = "FORCESYNCCOMMAND";
            WebServiceSession.SuperAdminUserName = "superadmin";
            WebServiceSession.SuperAdminPassword = Guid.NewGuid().ToString();
            Console.WriteLine("data folder: " + folder);

            // The scripts run before any seeding so the tables exist; the empty anonymous object
            // adds no parameters.
            Execute(AdminDatabase, Script("AdminDatabase.sql"), new { });
            Execute(CustomerDatabase, Script("CustomerDatabase.sql"), new { });
            // SQLServerQueryHelper builds its SQL with the table [Note] and Note's property names
            // as columns, so these names must match the class.
            Execute(CustomerDatabase, "CREATE TABLE Note (NoteId UNIQUEIDENTIFIER PRIMARY KEY, Text NVARCHAR(MAX))", new { });
            // The ids are made here so the rows below can name one another and the login can be
            // checked against userId.
            Guid applicationId = Guid.NewGuid(), customerId = Guid.NewGuid(), companyId = Guid.NewGuid(), serverId = Guid.NewGuid(), databaseId = Guid.NewGuid(), userId = Guid.NewGuid();
            // Each row goes in after the rows whose ids it names; Insert always writes to the
            // admin database.
            Insert("Application", new { ApplicationId = applicationId });
            Insert("Customer", new { CustomerId = customerId, ApplicationId = applicationId, Name = "Example Customer", IsActive = true });
            Insert("Company", new { CompanyId = companyId, Name = "Example Company" });
            Insert("Server", new { ServerId = serverId, Url = "https://localhost" });
            // This row's Name is the customer database, and SetDatabase later puts it on the
            // session as DatabaseName.
            Insert("SQLDatabase", new { SQLDatabaseId = databaseId, Name = CustomerDatabase, CompanyId = companyId, ServerId = serverId });
            // The user type is stored as the enum's int value, here Admin, which is 1.
            Insert("SCCUser", new { SCCUserId = userId, CustomerId = customerId, UserName = "field.worker", Password = "example", FirstName = "Field", LastName = "Worker", UserType = (int)DallatroWebSrvUserTypes.Admin, IsActive = true });
            Insert("SCCUserSQLDatabase", new { SCCUserId = userId, SQLDatabaseId = databaseId });
            Console.WriteLine("databases made and seeded");

            // Later lines read UserId, Customer, Application, AvailableDatabases and
            // Device.DeviceId from this object, so they depend on DoLogin having filled them.
            var user = new RemoteUser
            {
                CustomerName = "Example Customer", UserName = "field.worker", Password = "example",
                Device = new UserDevice { DeviceIdentifierGuid = Guid.NewGuid(), Type = "phone" }
            };
            // The message is built before Step runs, even when login fails, so ?. and ?? keep a
            // null device or database list from throwing first.
            Step("log in", WebServiceSession.UserHelper.DoLogin(user) && user.UserId == userId,
                user.FirstName + " " + user.LastName + ", device " + user.Device?.No + ", databases: " + string.Join(", ", user.AvailableDatabases?.Select(d => d.Name) ?? new string[0]));

            // The returned session carries the UserToken that every later call uses to find it.
            var session = WebServiceSession.SessionHelper.AddUser(new ActiveSession
            {
                SessionId = Guid.NewGuid(), SCCUserId = user.UserId, CustomerName = user.CustomerName, UserName = user.UserName,
                DeviceId = user.Device.DeviceId, DeviceType = user.Device.Type, ApplicationId = user.Application.ApplicationId,
                CustomerId = user.Customer.CustomerId, SessionStart = DateTime.Now
            });
            // Reading the session back by its token checks that AddUser stored it.
            Step("open session", WebServiceSession.SessionHelper.GetActiveSessionWithToken(session.UserToken) != null, "token " + session.UserToken);
            // SetDatabase changes the session in place, which is why its DatabaseName can be
            // printed straight after.
            Step("set database", WebServiceSession.SessionHelper.SetDatabase(session, user.AvailableDatabases[0].DatabaseId), session.DatabaseName);
            Step("save activity", WebServiceSession.SessionHelper.SaveActiveSessionHistory(session, "login", 0, 0), "login");

            // With &&, the transaction state is set only if creating the transaction succeeded.
            Step("begin transaction", WebServiceSession.TransactionHelper.CreateTransaction(session) && WebServiceSession.TransactionHelper.SetTransactionState(session, true), "");
            // Reread so that the session passed to SaveEntity is the stored one, including
            // whatever the two transaction calls wrote to it.
            session = WebServiceSession.SessionHelper.GetActiveSessionWithToken(session.UserToken);
            foreach (var text in new[] { "first note", "second note" })
            {
                var response = WebServiceSession.DBHelper.SaveEntity(session, new Note { NoteId = Guid.NewGuid(), Text = text }, "NoteId");
                // On failure the printed result is the error message and not the note text.
                Step("save note", response.Success, response.Success ? text : response.ErrorMessage);
            }
            // The commit comes after both saves so they land together.
            var commit = WebServiceSession.DBHelper.CommitTransaction(session);
            Step("commit", commit.Success, commit.ErrorMessage);

            // Location.DateTime is a long, so the time goes in as ticks.
            var location = WebServiceSession.LocationHelper.SaveLocation(new Location { Lattitude = 59.3293m, Longitude = 18.0686m, DateTime = DateTime.Now.Ticks }, session);
            Step("save location", location.Success, location.ErrorMessage);

            // Version 0 asks for every change; the step fails unless at least one comes back.
            var changes = WebServiceSession.SyncHelper.GetSync(session, 0);
            Step("get sync from version 0", changes.Count > 0, changes.Count + " changes");
            foreach (var change in changes)
            {
                Console.WriteLine("  version " + change.Version + ": " + change.ActionTable + " " + change.ActionValue + " action " + change.Action + " " + change.SerializedEntityToSync);
            }
            var version = WebServiceSession.SyncHelper.GetServerVersion(session);
            Step("server version", version > 0, version.ToString());
            Step("log out", WebServiceSession.SessionHelper.RemoveUser(session.UserToken), "");
            // Reached only when every step passed, since Step ends the process otherwise.
            return 0;
        }

        /// <summary>
        /// Step("commit", true, null) prints "commit: ok", and a non-empty result is added in
        /// parentheses; Environment.Exit ends the process at once without returning to Main.
        /// </summary>
        static void Step(string name, bool succeeded, string result)
        {
            Console.WriteLine(name + ": " + (succeeded ? "ok" : "FAILED") + (string.IsNullOrEmpty(result) ? "" : " (" + result + ")"));
            if (!succeeded)
            {
                Environment.Exit(1);
            }
        }

        static string Script(string name)
        {
            // The scripts are read from a sql folder beside the program's binaries; a missing file
            // throws.
            return File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "sql", name));
        }

        static void Insert<T>(string table, T row)
        {
            // The anonymous object's property names give both columns and parameters: new {
            // ServerId, Url } on Server gives "INSERT INTO [Server] (ServerId, Url) VALUES
            // (@ServerId, @Url)".
            var columns = typeof(T).GetProperties().Select(p => p.Name).ToList();
            Execute(AdminDatabase, "INSERT INTO [" + table + "] (" + string.Join(", ", columns) + ") VALUES (@" + string.Join(", @", columns) + ")", row);
        }

        static void Execute<T>(string database, string sql, T parameters)
        {
            using (var conn = new SqlConnection(WebServiceSession.ConnectionString))
            using (var command = conn.CreateCommand())
            {
                conn.Open();
                // The leading USE is what makes SqlConnection switch to the named database.
                command.CommandText = "USE " + database + ";" + sql;
                // Adds one typed parameter for each property; a property type missing from
                // SqlTypes throws.
                WebServiceSession.SQLServerQueryHelper.FillParameters(parameters, command);
                command.ExecuteNonQuery();
            }
        }
    }
}
