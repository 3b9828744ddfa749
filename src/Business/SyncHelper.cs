/*
 * SaveSync, GetSync and GetServerVersion forward to DBHelper, while SaveForceSyncToDatabase writes
 * a force-sync marker row directly.
 */
namespace WelteRa.Business
{
    using WelteRa;
    using WelteRa.SessionManagement;
    using DallatroData.Entities;
    using System;
    using System.Collections.Generic;
    using System.Data.SqlClient;

    public class SyncHelper
    {
        public ServiceResponse SaveSync(ActiveSession activeSession, Sync sync)
        {
            // Queues rather than writes, because DBHelper.SaveSync needs an open session
            // transaction.
            return WebServiceSession.DBHelper.SaveSync(activeSession, sync);
        }

        /// <summary>
        /// Inserts a Sync row whose only set field is ActionTable = ForceSyncCommandString. It runs
        /// at once on the named database without a session transaction, and any exception yields
        /// false.
        /// </summary>
        public bool SaveForceSyncToDatabase(String databaseName)
        {
            try
            {
                using (SqlConnection cn = new SqlConnection(WebServiceSession.ConnectionString))
                using (SqlCommand cmd = cn.CreateCommand())
                {
                    Sync forceSyncEntity = new Sync() { ActionTable = WebServiceSession.ForceSyncCommandString, };
                    cmd.CommandText = "USE " + databaseName + ";" + WebServiceSession.SQLServerQueryHelper.CreateInsertQueryStringForEntity<Sync>(forceSyncEntity);
                    WebServiceSession.SQLServerQueryHelper.FillParameters<Sync>(forceSyncEntity, cmd);

                    cn.Open();
                    cmd.ExecuteNonQuery();
                    cn.Close();

                    return true;
                }
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        public List<Sync> GetSync(ActiveSession activeSession, int version)
        {            
            // Example: version 12 gives ' WHERE Version > 12', returning only the changes after
            // the caller's version. GetServerVersion gives the current highest.
            return WebServiceSession.DBHelper.GetSyncWithEntities(activeSession, " WHERE Version > " + version);
        }
        public int GetServerVersion(ActiveSession activeSession)
        {
            return WebServiceSession.DBHelper.GetServerVersion(activeSession);
        }
    }
}
