/*
 * Manages session rows in the admin database's ActiveSession table and logs session activity to a
 * history table. AddUser stores a new session under a freshly generated token.
 * GetActiveSessionWithToken and RemoveUser later use that token as the key. SetDatabase fills in
 * the chosen database, company and server for a session already stored. Each method opens its own
 * connection and prefixes each statement with USE for the admin database.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using DallatroUtils;
using AutoMapper;
using Newtonsoft.Json;

namespace WelteRa.SessionManagement
{
	public class SessionHelper
	{
		/// <summary>
		/// Builds the INSERT statement and its parameters for AddUser and SaveActiveSessionHistory.
		/// CollectionHelper turns the fetched session table into objects.
		/// </summary>
		SQLServerQueryHelper SQLServerQueryHelper = new SQLServerQueryHelper();
		CollectionHelper CollectionHelper = new CollectionHelper();

		public ActiveSession AddUser(ActiveSession activeSession)
		{
			// The token is set before the insert, so the stored row and the returned object carry
			// the same one. SessionId and the other ids must already be set by the caller. There
			// is no try block here, so database errors reach the caller.
			activeSession.UserToken = GenerateToken();

			using (var conn = new SqlConnection(WebServiceSession.ConnectionString))
			{
				using (var command = conn.CreateCommand())
				{
					conn.Open();
					command.CommandText = "USE " + WebServiceSession.AdminDatabase + ";" + SQLServerQueryHelper.CreateInsertQueryStringForEntity(activeSession);
					SQLServerQueryHelper.FillParameters(activeSession, command);
					command.ExecuteNonQuery();
					command.Parameters.Clear();
                    conn.Close();
				}
			}

			return activeSession;
		}

		/// <summary>
		/// Copies the database's id, company, server and name into the session and then updates the
		/// stored row matched by SessionId. An unknown databaseId makes Rows[0] throw before
		/// anything is copied, which returns false. If only the UPDATE fails, the object is already
		/// changed but the row is not.
		/// </summary>
		public bool SetDatabase(ActiveSession activeSession, Guid databaseId)
		{
			try{
				using (var conn = new SqlConnection(WebServiceSession.ConnectionString)) {
					using (var command = conn.CreateCommand()) {
						command.CommandText = "USE " + WebServiceSession.AdminDatabase + ";SELECT * FROM SQLDatabase WHERE SQLDatabaseId = @DatabaseId";
						command.Parameters.Add("@DatabaseId", SqlDbType.UniqueIdentifier);
						command.Parameters["@DatabaseId"].Value = databaseId;
					
						var databases = new DataTable();
						conn.Open();
					
						using (var dataAdapter = new SqlDataAdapter(command)) {
							dataAdapter.Fill(databases);
						}

						command.Parameters.Clear();

						activeSession.SQLDatabaseId = (Guid) databases.Rows[0]["SQLDatabaseId"];
						activeSession.CompanyId = (Guid) databases.Rows[0]["CompanyId"];
						activeSession.ServerId = (Guid) databases.Rows[0]["ServerId"];
						activeSession.DatabaseName = databases.Rows[0]["Name"].ToString();

						command.CommandText = "USE " + WebServiceSession.AdminDatabase + ";UPDATE ActiveSession SET SQLDatabaseId = @DatabaseId, CompanyId = @CompanyId, DatabaseName = @DatabaseName, ServerId = @ServerId WHERE SessionId = @SessionId";
						command.Parameters.Add("@DatabaseId", SqlDbType.UniqueIdentifier);
						command.Parameters["@DatabaseId"].Value = activeSession.SQLDatabaseId;
						command.Parameters.Add("@CompanyId", SqlDbType.UniqueIdentifier);
						command.Parameters["@CompanyId"].Value = activeSession.CompanyId;
						command.Parameters.Add("@DatabaseName", SqlDbType.NVarChar);
						command.Parameters["@DatabaseName"].Value = activeSession.DatabaseName;
						command.Parameters.Add("@ServerId", SqlDbType.UniqueIdentifier);
						command.Parameters["@ServerId"].Value = activeSession.ServerId;
						command.Parameters.Add("@SessionId", SqlDbType.UniqueIdentifier);
						command.Parameters["@SessionId"].Value = activeSession.SessionId;
						command.ExecuteNonQuery();
						command.Parameters.Clear();
                        conn.Close();
					}
				}
			}
			catch (Exception ex) {
				return false;
			}

			return true;
		}

		public ActiveSession GetActiveSessionWithToken(string token)
		{
			using (var conn = new SqlConnection(WebServiceSession.ConnectionString))
			{
				using (var command = conn.CreateCommand())
				{
					command.CommandText = "USE " + WebServiceSession.AdminDatabase + ";SELECT * FROM ActiveSession WHERE UserToken = @UserToken";
					command.Parameters.Add("@UserToken", SqlDbType.NVarChar);
					command.Parameters["@UserToken"].Value = token;

					var activeSessions = new DataTable();
					conn.Open();

					using (var dataAdapter = new SqlDataAdapter(command))
					{
						dataAdapter.Fill(activeSessions);
					}

					command.Parameters.Clear();
					conn.Close();

					// Returns null when no session has this token.
					return CollectionHelper.ConvertTo<ActiveSession>(activeSessions).FirstOrDefault();
				}
			}
		}

		/// <summary>
		/// Looks the token up first, so an unknown token returns false without running a DELETE.
		/// </summary>
		public bool RemoveUser(string token)
		{
			var activeSession = GetActiveSessionWithToken(token);
			if (activeSession != null && activeSession.SessionId != Guid.Empty)
			{
				using (var conn = new SqlConnection(WebServiceSession.ConnectionString))
				{
					using (var command = conn.CreateCommand())
					{
						conn.Open();
						command.CommandText = "USE " + WebServiceSession.AdminDatabase + ";DELETE FROM ActiveSession WHERE UserToken = @UserToken";
						command.Parameters.Add("@UserToken", SqlDbType.NVarChar);
						command.Parameters["@UserToken"].Value = token;
						command.ExecuteNonQuery();
						command.Parameters.Clear();
                        conn.Close();
					}
				}

				return true;
			}

			return false;
		}

		public string GenerateToken()
		{
			// Encodes a new GUID's 16 bytes as Base64, which always gives 24 characters ending in
			// "==".
			return Convert.ToBase64String(Guid.NewGuid().ToByteArray());
		}

		public bool VerifyAdminToken(string adminToken)
		{
			// Compares against the configured admin token exactly and case-sensitively; a null
			// argument gives false.
			return WebServiceSession.WebServiceAdminToken.Equals(adminToken);
		}

		public bool SaveActiveSessionHistory(ActiveSession activeSession, string activityDescription, long downloadedData = 0, long uploadedData = 0)
		{
			try {
				// Copies the properties whose names match, such as SessionId, UserToken and the
				// ids, from the session. The activity fields below are then set by hand.
				// ActivityTime is local time, and both data counts default to 0.
				Mapper.CreateMap<ActiveSession, ActiveSessionHistory>();
				var activeSessionHistory = Mapper.Map<ActiveSession, ActiveSessionHistory>(activeSession);
				activeSessionHistory.ActiveSessionHistoryId = Guid.NewGuid();
				activeSessionHistory.ActivityDescription = activityDescription;
				activeSessionHistory.ActivityTime = DateTime.Now;
				activeSessionHistory.DownloadedData = downloadedData;
				activeSessionHistory.UploadedData = uploadedData;

				using (var conn = new SqlConnection(WebServiceSession.ConnectionString))
				{
					using (var command = conn.CreateCommand())
					{
						conn.Open();
						command.CommandText = "USE " + WebServiceSession.AdminDatabase + ";" + SQLServerQueryHelper.CreateInsertQueryStringForEntity(activeSessionHistory);
						SQLServerQueryHelper.FillParameters(activeSessionHistory, command);
						command.ExecuteNonQuery();
						command.Parameters.Clear();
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
	}
}
