/*
 * Writes one row to the ErrorLog table of the admin database and reports only whether the write
 * worked. Each row is tagged with the session's customer, company, user, database and device ids.
 * DBHelper calls it on its failure paths before returning the error to the client.
 */
namespace WelteRa.Business
{
    using System;
    using System.Linq;
    using System.Text;
    using System.Data.SqlClient;
    using System.Data;
    using WelteRa;
    using WelteRa.SessionManagement;

    public class ErrorHelper
    {
        /// <summary>
        /// Any exception, including a null activeSession or an unreachable server, is swallowed and
        /// returned as false, so a failed log write never replaces the caller's own error response.
        /// </summary>
        public bool SaveErrorLog(DateTime errorDateTime, String errorTextMessage, ActiveSession activeSession)
        {
            try
            {
                using (SqlConnection cn = new SqlConnection(WebServiceSession.ConnectionString))
                using (SqlCommand cmd = cn.CreateCommand())
                {
                    StringBuilder sb = new StringBuilder();
                    // Always targets AdminDatabase rather than the session's database, so errors
                    // are collected outside the database whose operation failed.
                    sb.Append("USE " + WebServiceSession.AdminDatabase + ";");
                    sb.Append("INSERT INTO ErrorLog (ErrorLogId, DateTime, Message, CustomerId, CompanyId, SCCUserId, SQLDatabaseId, DeviceId) ");
                    sb.Append("VALUES (@ErrorLogId, @DateTime, @Message, @CustomerId, @CompanyId, @SCCUserId, @SQLDatabaseId, @DeviceId);");


                    cmd.CommandText = sb.ToString();
                    cmd.Parameters.Add("@ErrorLogId", SqlDbType.UniqueIdentifier);
                    // Each entry gets a fresh Guid key, so logging the same message twice creates
                    // two rows.
                    cmd.Parameters["@ErrorLogId"].Value = Guid.NewGuid();

                    // SQL Server's DateTime type accepts only years 1753 to 9999. The callers
                    // shown pass DateTime.Now, which falls inside that range.
                    cmd.Parameters.Add("@DateTime", SqlDbType.DateTime);
                    cmd.Parameters["@DateTime"].Value = errorDateTime;

                    cmd.Parameters.Add("@Message", SqlDbType.NVarChar);
                    cmd.Parameters["@Message"].Value = errorTextMessage;

                    cmd.Parameters.Add("@CustomerId", SqlDbType.UniqueIdentifier);
                    cmd.Parameters["@CustomerId"].Value = activeSession.CustomerId;

                    cmd.Parameters.Add("@CompanyId", SqlDbType.UniqueIdentifier);
                    cmd.Parameters["@CompanyId"].Value = activeSession.CompanyId;

                    cmd.Parameters.Add("@SCCUserId", SqlDbType.UniqueIdentifier);
                    cmd.Parameters["@SCCUserId"].Value = activeSession.SCCUserId;

                    cmd.Parameters.Add("@SQLDatabaseId", SqlDbType.UniqueIdentifier);
                    cmd.Parameters["@SQLDatabaseId"].Value = activeSession.SQLDatabaseId;

                    cmd.Parameters.Add("@DeviceId", SqlDbType.UniqueIdentifier);
                    cmd.Parameters["@DeviceId"].Value = activeSession.DeviceId;

                    cn.Open();
                    cmd.ExecuteNonQuery();
                    cmd.Parameters.Clear();
                    cn.Close();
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
