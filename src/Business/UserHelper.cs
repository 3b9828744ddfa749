/*
 * Logs a remote user in against the admin database and fills the RemoteUser object in place with
 * user, customer, application, database and device details. It can also list the users linked to
 * one database. DoLogin opens one connection and reuses one SqlCommand for every query. It passes
 * that command to GetAdminUserInfoForSuperAdminLogin or GetUserInfoForLogin first. It then runs
 * its own customer, application, database and device queries in that order, because each later
 * step reads values the earlier ones set on remoteUser. Any exception ends the login with false.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using DallatroData.Entities;
using DallatroUtils;
using WelteRa.SessionManagement;

namespace WelteRa.Business
{
	public class UserHelper
	{
		/// <summary>
		/// Returns true only when a user row was found and every follow-up query ran. On entry
		/// remoteUser must carry CustomerName, UserName, Password and a non-null Device. Its
		/// properties are overwritten along the way, so a false result can leave it partly filled.
		/// </summary>
		public bool DoLogin(RemoteUser remoteUser)
		{
			try {
				using (var conn = new SqlConnection(WebServiceSession.ConnectionString))
				{
					using (var command = conn.CreateCommand())
					{
						conn.Open();
													
						var userData = new DataTable();
					
						// Either configured super admin name and password pair, matched exactly
						// and case-sensitively, bypasses the SQL password check. The session then
						// takes on an Admin user of the named customer but is marked Superuser.
						if((remoteUser.UserName.Equals(WebServiceSession.SuperAdminUserName) && remoteUser.Password.Equals(WebServiceSession.SuperAdminPassword)) || 
							(remoteUser.UserName.Equals(WebServiceSession.ZalverioSuperAdminUserName) && remoteUser.Password.Equals(WebServiceSession.ZalverioSuperAdminPassword)))
						{
							userData = GetAdminUserInfoForSuperAdminLogin(remoteUser, command);
							remoteUser.UserType = (int)DallatroWebSrvUserTypes.Superuser;
						}
						else
						{
							userData = GetUserInfoForLogin(remoteUser, command);
							// The type comes from the matched row. If no row matched, Rows[0]
							// throws and the catch returns false.
							remoteUser.UserType = WebServiceSession.TypeHelper.TryIntParse(userData.Rows[0]["UserType"].ToString());
						}

						if(userData != null && userData.Rows.Count > 0)
						{
							remoteUser.UserId = new Guid(userData.Rows[0]["SCCUserId"].ToString());
							remoteUser.FirstName = userData.Rows[0]["FirstName"].ToString();
							remoteUser.LastName = userData.Rows[0]["LastName"].ToString();

							#region Customer fill
							// Every batch begins with USE so that it runs in the admin database,
							// whatever database the connection opened on. Parameters are cleared
							// before each query because one command serves all of them.
							command.CommandText = "USE " + WebServiceSession.AdminDatabase + ";SELECT * FROM Customer Where CustomerId = @CustomerId";
							command.Parameters.Clear();
							command.Parameters.Add("@CustomerId", SqlDbType.UniqueIdentifier);
							command.Parameters["@CustomerId"].Value = (Guid)userData.Rows[0]["CustomerId"];

							var customerTable = new DataTable();

							using(SqlDataAdapter dataAdapter = new SqlDataAdapter(command))
							{
								dataAdapter.Fill(customerTable);
							}

							remoteUser.Customer = WebServiceSession.CollectionHelper.ConvertTo<Customer>(customerTable).FirstOrDefault();
							#endregion

							#region Application fill
							command.CommandText = "USE " + WebServiceSession.AdminDatabase + ";SELECT A.* FROM Application A INNER JOIN Customer C ON C.ApplicationId = A.ApplicationId Where C.CustomerId = @CustomerId";
							command.Parameters.Clear();
							command.Parameters.Add("@CustomerId", SqlDbType.UniqueIdentifier);
							// Reads the CustomerId that the previous query loaded. If no customer
							// row came back, Customer is null, and the exception here ends the
							// login with false.
							command.Parameters["@CustomerId"].Value = remoteUser.Customer.CustomerId;

							var extraInfos = new DataTable();

							using(SqlDataAdapter dataAdapter = new SqlDataAdapter(command))
							{
								dataAdapter.Fill(extraInfos);
							}

							remoteUser.Application = WebServiceSession.CollectionHelper.ConvertTo<Application>(extraInfos).FirstOrDefault();
							#endregion
													
							#region user databases

							var commandText = new StringBuilder();
							commandText.Append("USE " + WebServiceSession.AdminDatabase + ";");
							// D's own Name column is the database name read below, so the joined
							// company and server columns are aliased CompanyName and ServerUrl to
							// keep them apart.
							commandText.Append("SELECT D.*, S.Url AS ServerUrl, C.Name AS CompanyName FROM SCCUserSQLDatabase UD INNER JOIN SQLDatabase D ON UD.SQLDatabaseId = D.SQLDatabaseId INNER JOIN Company C ON D.CompanyId = C.CompanyId INNER JOIN Server S ON S.ServerId = D.ServerId  WHERE UD.SCCUserId = @SCCUserId ");
							command.CommandText = commandText.ToString();
							command.Parameters.Clear();
							command.Parameters.Add("@SCCUserId", SqlDbType.UniqueIdentifier);
							command.Parameters["@SCCUserId"].Value = remoteUser.UserId;

							var databases = new DataTable();

							using (var adapter = new SqlDataAdapter(command))
							{
								adapter.Fill(databases);
							}

							command.Parameters.Clear();

							// The list is rebuilt on each login, so a user with no linked
							// databases gets an empty list rather than null.
							remoteUser.AvailableDatabases = new List<CustomerDatabase>();
							foreach (DataRow row in databases.Rows)
							{
								remoteUser.AvailableDatabases.Add(new CustomerDatabase
								                                  	{
								                                  		DatabaseId = (Guid) row["SQLDatabaseId"],
								                                  		Name = row["Name"].ToString(),
								                                  		Server = new Server{ServerId = (Guid)row["ServerId"], Url = row["ServerUrl"].ToString()},
								                                  		Company = new Company{CompanyId = (Guid)row["CompanyId"], Name = row["CompanyName"].ToString()}
								                                  	});
							}

							#endregion

							#region device
							var commandTextForDevice = new StringBuilder();
							commandTextForDevice.Append("USE " + WebServiceSession.AdminDatabase + ";");
							commandTextForDevice.Append("SELECT * FROM Device WHERE SCCUserId = @SCCUserId AND DeviceIdentifierGuid = @DeviceIdentifierGuid");
							command.CommandText = commandTextForDevice.ToString();
							command.Parameters.Clear();
							command.Parameters.Add("@SCCUserId", SqlDbType.UniqueIdentifier);
							command.Parameters["@SCCUserId"].Value = remoteUser.UserId;
							command.Parameters.Add("@DeviceIdentifierGuid", SqlDbType.UniqueIdentifier);
							// Device must already hold the identifier sent by the caller; a null
							// Device throws here.
							command.Parameters["@DeviceIdentifierGuid"].Value = remoteUser.Device.DeviceIdentifierGuid;

							var userDevice = new DataTable();
							using (var adapter = new SqlDataAdapter(command))
							{
								adapter.Fill(userDevice);
							}
							command.Parameters.Clear();

							// No stored device exists for this user and identifier, so one is
							// registered under a new DeviceId.
							if(userDevice.Rows.Count == 0 || userDevice == null)
							{
								// The trailing SELECT makes ExecuteScalar return the identity
								// value that this INSERT created, and that value becomes
								// Device.No.
								command.CommandText = "USE " + WebServiceSession.AdminDatabase + ";INSERT INTO Device (DeviceId, DeviceIdentifierGuid, Type, SCCUserId) VALUES (@DeviceId, @DeviceIdentifierGuid, @Type, @SCCUserId);SELECT CAST(scope_identity() AS int);";
								command.Parameters.Clear();
								command.Parameters.Add("@SCCUserId", SqlDbType.UniqueIdentifier);
								command.Parameters["@SCCUserId"].Value = remoteUser.UserId;
								command.Parameters.Add("@DeviceId", SqlDbType.UniqueIdentifier);
								var deviceId = Guid.NewGuid();
								command.Parameters["@DeviceId"].Value = deviceId;
								command.Parameters.Add("@DeviceIdentifierGuid", SqlDbType.UniqueIdentifier);
								command.Parameters["@DeviceIdentifierGuid"].Value = remoteUser.Device.DeviceIdentifierGuid;
								command.Parameters.Add("@Type", SqlDbType.NVarChar);
								command.Parameters["@Type"].Value = remoteUser.Device.Type;

								remoteUser.Device.No = (int)command.ExecuteScalar();
								remoteUser.Device.DeviceId = deviceId;
								command.Parameters.Clear();
							}
							else
							{
								// For a known device, the incoming Device object is replaced by
								// the first stored row converted to UserDevice.
								remoteUser.Device = WebServiceSession.CollectionHelper.ConvertTo<UserDevice>(userDevice).First();
								command.Parameters.Clear();
							}
							#endregion
						}
						else
						{
							return false;
						}

						conn.Close();
					}
				}
			}
			catch (Exception ex)
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// Lists every user linked to the given database through SCCUserSQLDatabase; an unknown id
		/// yields an empty list. Any exception returns the users added so far. For example, if the
		/// third row's UserType is not a number, the list holds the first two users.
		/// </summary>
		public List<RemoteUser> GetDatabaseUsers(Guid databaseId)
		{
			var usersList = new List<RemoteUser>();
         try {
				using (var conn = new SqlConnection(WebServiceSession.ConnectionString)) {
					using (var command = conn.CreateCommand()) {
						conn.Open();
					
						var commandText = new StringBuilder();
						commandText.Append("USE " + WebServiceSession.AdminDatabase + ";");
						commandText.Append("SELECT U.* FROM SCCUser U JOIN SCCUserSQLDatabase UD ON U.SCCUserId = UD.SCCUserId WHERE UD.SQLDatabaseId = @SQLDatabaseId");
						command.CommandText = commandText.ToString();
						command.Parameters.Clear();
						command.Parameters.Add("@SQLDatabaseId", SqlDbType.UniqueIdentifier);
						command.Parameters["@SQLDatabaseId"].Value = databaseId;
					
						var usersData = new DataTable();

						using (SqlDataAdapter dataAdapter = new SqlDataAdapter(command)) {
							dataAdapter.Fill(usersData);
						}

						command.Parameters.Clear();
					
						foreach (DataRow row in usersData.Rows) {
							usersList.Add(new RemoteUser {
								UserId = new Guid(row["SCCUserId"].ToString()),
								FirstName = row["FirstName"].ToString(),
								LastName = row["LastName"].ToString(),
								UserType = Convert.ToInt32(row["UserType"].ToString())
							});
						}
					
						conn.Close();
					}
				}			                
			} catch (Exception ex) {
				return usersList;
			}

			return usersList;
		}

		/// <summary>
		/// Runs on the caller's command, so it shares DoLogin's connection. It overwrites
		/// CommandText and clears the parameters afterwards, so the next query on that command
		/// starts empty. TOP 1 has no ORDER BY, so when a customer has several Admin users, SQL
		/// Server picks the row. No IsActive filter applies here.
		/// </summary>
		public DataTable GetAdminUserInfoForSuperAdminLogin(RemoteUser remoteUser, SqlCommand cmd)
		{
			var userInfo = new DataTable();

			#region sql query
			var commandText = new StringBuilder();
			commandText.Append("USE " + WebServiceSession.AdminDatabase + ";");
			commandText.Append("SELECT TOP 1 U.* FROM SCCUser U INNER JOIN Customer C ON U.CustomerId = C.CustomerId WHERE C.Name = @CustomerName AND U.UserType = @UserType");
			cmd.CommandText = commandText.ToString();
			#endregion
			cmd.Parameters.Add("@CustomerName", SqlDbType.NVarChar, 64);
			cmd.Parameters["@CustomerName"].Value = remoteUser.CustomerName;
			cmd.Parameters.Add("@UserType", SqlDbType.Int, 32);
			cmd.Parameters["@UserType"].Value = (int)DallatroWebSrvUserTypes.Admin;
				
			using(var dataAdapter = new SqlDataAdapter(cmd))
			{
				dataAdapter.Fill(userInfo);
			}

			cmd.Parameters.Clear();

			return userInfo;
		}

		/// <summary>
		/// Returns the matching user rows, or an empty table. A row matches only when customer
		/// name, user name and password all match and both the customer and the user are active.
		/// Like the super admin lookup, it reuses and then clears the caller's command.
		/// </summary>
		public DataTable GetUserInfoForLogin(RemoteUser remoteUser, SqlCommand cmd)
		{
			var userInfo = new DataTable();

			#region sql query
			var commandText = new StringBuilder();
			commandText.Append("USE " + WebServiceSession.AdminDatabase + ";");
			commandText.Append("SELECT U.* FROM SCCUser U INNER JOIN Customer C ON U.CustomerId = C.CustomerId WHERE C.Name = @CustomerName AND U.UserName = @UserName AND U.Password = @Password AND C.IsActive = 1 AND U.IsActive = 1");
			cmd.CommandText = commandText.ToString();
			#endregion
			cmd.Parameters.Add("@CustomerName", SqlDbType.NVarChar, 64);
			cmd.Parameters["@CustomerName"].Value = remoteUser.CustomerName;
			cmd.Parameters.Add("@UserName", SqlDbType.NVarChar, 64);
			cmd.Parameters["@UserName"].Value = remoteUser.UserName;
			cmd.Parameters.Add("@Password", SqlDbType.NVarChar, 64);
			cmd.Parameters["@Password"].Value = remoteUser.Password;
				
			using(SqlDataAdapter dataAdapter = new SqlDataAdapter(cmd))
			{
				dataAdapter.Fill(userInfo);
			}

			cmd.Parameters.Clear();
	
			return userInfo;
		}
	}
}
