/*
 * Routes entity saves and deletes for the session's database through a per-session pending
 * transaction, reads sync records and entities back, and commits the pending work. SaveEntity and
 * DeleteEntity build a SQL command, queue it with TransactionHelper, then queue a Sync row through
 * SyncHelper.SaveSync, which calls back into SaveSync here. Nothing is written until
 * CommitTransaction replays the queued commands on one connection inside a SqlTransaction. The
 * write methods refuse to run when the session has no transaction in progress. The read methods
 * run at once, and each query starts with a USE of the session's database name.
 */
namespace WelteRa.Business
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Data.SqlClient;
    using System.Data;
    using WelteRa;
    using WelteRa.SessionManagement;
    using DallatroData.Entities;
    using System.Reflection;
    using Newtonsoft.Json;

    public class DBHelper
    {
        /// <summary>
        /// Queues an insert-or-update for entity, keyed by the Guid property named keyColumn, plus
        /// a Sync row with Action 1. Failures inside the try, such as a missing key property or a
        /// key that is not a Guid, are logged through ErrorHelper and returned as a failed
        /// response. The early no-transaction return is not logged.
        /// </summary>
        public ServiceResponse SaveEntity<T>(ActiveSession activeSession, T entity, String keyColumn)
        {
            try
            {
                using (SqlConnection cn = new SqlConnection(WebServiceSession.ConnectionString))
                using (SqlCommand cmd = cn.CreateCommand())
                {
                    String entityName = entity.GetType().Name;
                    // Reflection on the runtime type: keyColumn must name a public property
                    // holding a Guid, or GetProperty returns null or the cast throws, and the
                    // catch turns that into a failure.
                    Guid entityKeyValue = (Guid)entity.GetType().GetProperty(keyColumn).GetValue(entity, null);

                        cn.Open();
                    // The USE prefix travels with the queued text, so when CommitTransaction
                    // replays it the statement runs against this session's database on the shared
                    // commit connection.
                    cmd.CommandText = "USE " + activeSession.DatabaseName + ";" + WebServiceSession.SQLServerQueryHelper.CreateSaveQueryStringForEntity<T>(entity, keyColumn);
                    WebServiceSession.SQLServerQueryHelper.FillParameters<T>(entity, cmd);         

                    // Commands are only queued here, never executed. Without an open session
                    // transaction the method returns failure before any Sync row is queued.
                    if (activeSession.IsTransactionInProgress == true)
                    {
                        var addCommandResponse = WebServiceSession.TransactionHelper.AddCommandToTransaction(WebServiceSession.TransactionHelper.GetTransaction(activeSession), cmd);

                        if (addCommandResponse.Success == false)
                        {
                            return WebServiceSession.ServiceHelper.CreateResponse(false, addCommandResponse.ErrorMessage);
                        }
                    }
                    else
                    {
                        return new ServiceResponse() { Success = false, ErrorMessage = "Command without transaction is not allowed." };
                    }
                    cmd.Parameters.Clear();

                    //HANDLE SYNC
                    Sync sync = new Sync();
                    // The Sync row records which table, key column and key value changed, so
                    // GetSyncWithEntities can later re-read the current row by that key.
                    sync.ActionTable = entityName;
                    sync.ActionColumn = keyColumn;
                    sync.ActionValue = entityKeyValue;
                    // ActionTime is local time as a tick count of 100-nanosecond units.
                    sync.ActionTime = DateTime.Now.Ticks;
                    sync.ActionUserId = activeSession.SCCUserId;
                    sync.ActionUserDeviceId = activeSession.DeviceId;
                    // Action 1 marks a save; DeleteEntity writes the same kind of row with -1.
                    sync.Action = 1;

                    // Queued after the entity command, through SyncHelper into DBHelper.SaveSync,
                    // so the change record joins the same pending transaction. Its returned
                    // response is not inspected here, and the method goes on to report success.
                    WebServiceSession.SyncHelper.SaveSync(activeSession, sync);

                    cn.Close();
                }
            }
            catch (Exception ex)
            {
                WebServiceSession.ErrorHelper.SaveErrorLog(DateTime.Now, ex.Message, activeSession);
                return WebServiceSession.ServiceHelper.CreateResponse(false, ex.Message);
            }
            return WebServiceSession.ServiceHelper.CreateResponse(true);
        }

        /// <summary>
        /// Queues a delete for entity by its Guid key and a Sync row with Action -1, following the
        /// same rules as SaveEntity. It never opens its own connection, since the command is only
        /// stored for CommitTransaction.
        /// </summary>
        public ServiceResponse DeleteEntity<T>(ActiveSession activeSession, T entity, String keyColumn)
        {
            try
            {
                using (SqlConnection cn = new SqlConnection(WebServiceSession.ConnectionString))
                using (SqlCommand cmd = cn.CreateCommand())
                {
                    String entityName = entity.GetType().Name;
                    Guid entityKeyValue = (Guid)entity.GetType().GetProperty(keyColumn).GetValue(entity, null);

                    //HANDLE SYNC
                    Sync sync = new Sync();
                    sync.ActionTable = entityName;
                    sync.ActionColumn = keyColumn;
                    sync.ActionValue = entityKeyValue;
                    sync.ActionTime = DateTime.Now.Ticks;
                    sync.ActionUserId = activeSession.SCCUserId;
                    sync.ActionUserDeviceId = activeSession.DeviceId;
                    sync.Action = -1;


                    cmd.CommandText = "USE " + activeSession.DatabaseName + ";" + WebServiceSession.SQLServerQueryHelper.CreateDeleteQueryStringForEntity<T>(entity, keyColumn);


                    // The key value is bound as a UniqueIdentifier parameter under the name
                    // keyColumn rather than through FillParameters, so only the key travels with
                    // the delete.
                    cmd.Parameters.Add(keyColumn, SqlDbType.UniqueIdentifier);
                    cmd.Parameters[keyColumn].Value = entityKeyValue;

                    if (activeSession.IsTransactionInProgress == true)
                    {
                        var addCommandResponse = WebServiceSession.TransactionHelper.AddCommandToTransaction(WebServiceSession.TransactionHelper.GetTransaction(activeSession), cmd);

                        if (addCommandResponse.Success == false)
                        {
                            return WebServiceSession.ServiceHelper.CreateResponse(false, addCommandResponse.ErrorMessage);
                        }
                    }
                    else
                    {
                        return new ServiceResponse() { Success = false, ErrorMessage = "Command without transaction is not allowed." };
                    }
                    cmd.Parameters.Clear();

                    //SAVE SYNC TO DATABASE
                    WebServiceSession.SyncHelper.SaveSync(activeSession, sync);
                    cn.Close();
                }
            }
            catch (Exception ex)
            {
                WebServiceSession.ErrorHelper.SaveErrorLog(DateTime.Now, ex.Message, activeSession);
                return WebServiceSession.ServiceHelper.CreateResponse(false, ex.Message);
            }
            return WebServiceSession.ServiceHelper.CreateResponse(true);
        }
        /// <summary>
        /// Queues an insert of sync into the session's pending transaction. It is reached via
        /// SyncHelper from SaveEntity and DeleteEntity, and it returns a failure response without
        /// logging when no transaction is open.
        /// </summary>
        public ServiceResponse SaveSync(ActiveSession activeSession, Sync sync)
        {
            try
            {
                using (SqlConnection cn = new SqlConnection(WebServiceSession.ConnectionString))
                using (SqlCommand cmd = cn.CreateCommand())
                {
                    cn.Open();

                    cmd.CommandText = "USE " + activeSession.DatabaseName + ";" + WebServiceSession.SQLServerQueryHelper.CreateInsertQueryStringForEntity<Sync>(sync);
                    WebServiceSession.SQLServerQueryHelper.FillParameters<Sync>(sync, cmd);
                    if (activeSession.IsTransactionInProgress == true)
                    {
                        var addCommandResponse = WebServiceSession.TransactionHelper.AddCommandToTransaction(WebServiceSession.TransactionHelper.GetTransaction(activeSession), cmd);

                        if (addCommandResponse.Success == false)
                        {
                            return WebServiceSession.ServiceHelper.CreateResponse(false, addCommandResponse.ErrorMessage);
                        }
                    }
                    else
                    {
                        return new ServiceResponse() { Success = false, ErrorMessage = "Command without transaction is not allowed." };
                    }
                    cmd.Parameters.Clear();
                    cn.Close();
                }
            }
            catch (Exception ex)
            {
                WebServiceSession.ErrorHelper.SaveErrorLog(DateTime.Now, ex.Message, activeSession);
                return WebServiceSession.ServiceHelper.CreateResponse(false, ex.Message);
            }
            return WebServiceSession.ServiceHelper.CreateResponse(true);
        }        
        /// <summary>
        /// Returns the Sync rows matching where, each carrying its entity's current data as JSON.
        /// If any row has ActionTable 'FORCESYNCCOMMAND', only the first such row is returned, with
        /// no entity attached. Runs immediately, outside any session transaction.
        /// </summary>
        public List<Sync> GetSyncWithEntities(ActiveSession activeSession, String where)
        {
            List<Sync> list;

            using (SqlConnection cn = new SqlConnection(WebServiceSession.ConnectionString))
            using (SqlCommand cmd = cn.CreateCommand())
            {
                // where is appended verbatim after the table name, so it must be empty or a full
                // clause such as ' WHERE Version > 5'.
                cmd.CommandText = "USE " + activeSession.DatabaseName + ";" + "SELECT * FROM " + typeof(Sync).Name +
                    " " + where;
                DataTable dt = new DataTable();

                cn.Open();
                using (SqlDataAdapter da = new SqlDataAdapter(cmd))
                {
                    da.Fill(dt);
                }

                list = new List<Sync>();
                // DataTable.Select filters the rows already loaded in memory and issues no further
                // query.
                DataRow[] rows = dt.Select("ActionTable = 'FORCESYNCCOMMAND'");
                if (rows != null && rows.Length > 0)
                {
                    // The Guid columns must be non-NULL: a DBNull turns into an empty string, new
                    // Guid throws, and this method does not catch it.
                    Sync forceSyncEntity = new Sync()
                    {
                        ActionTable = rows[0]["ActionTable"].ToString(),
                        Action = Convert.ToInt32(rows[0]["Action"]),
                        ActionColumn = rows[0]["ActionColumn"].ToString(),
                        ActionTime = Convert.ToInt64(rows[0]["ActionTime"]),
                        ActionUserDeviceId = new Guid(rows[0]["ActionUserDeviceId"].ToString()),
                        ActionUserId = new Guid(rows[0]["ActionUserId"].ToString()),
                        ActionValue = new Guid(rows[0]["ActionValue"].ToString()),
                        Version = Convert.ToInt32(rows[0]["Version"])
                       
                    };

                    list.Add(forceSyncEntity);
                }
                else
                {
                    // Example: with one row for Customer and one for Order, the result holds two
                    // Sync objects, and each costs one extra SELECT against its own table on the
                    // same open connection.
                    foreach (DataRow row in dt.Rows)
                    {
                        Sync syncEntity = new Sync()
                        {
                            ActionTable = row["ActionTable"].ToString(),
                            Action = Convert.ToInt32(row["Action"]),
                            ActionColumn = row["ActionColumn"].ToString(),
                            ActionTime = Convert.ToInt64(row["ActionTime"]),
                            ActionUserDeviceId = new Guid(row["ActionUserDeviceId"].ToString()),
                            ActionUserId = new Guid(row["ActionUserId"].ToString()),
                            ActionValue = new Guid(row["ActionValue"].ToString()),
                            Version = Convert.ToInt32(row["Version"])
                        };

                        // Rows whose ActionTable equals ForceSyncCommandString get no entity
                        // lookup, so their SerializedEntityToSync stays unset.
                        if (!row["ActionTable"].ToString().Equals(WelteRa.WebServiceSession.ForceSyncCommandString))
                        {
                            DataTable dtEntityToSync = new DataTable();
                            // Re-reads the entity's current state by its key. A row deleted since
                            // the Sync entry was written yields an empty table.
                            cmd.CommandText = "USE " + activeSession.DatabaseName + ";" + "SELECT * FROM [" + row["ActionTable"].ToString() + "] WHERE " + row["ActionColumn"].ToString() + "= @ActionValue";
                            // The same cmd is reused for every row, so the previous row's
                            // parameters are cleared before this row's key is bound.
                            cmd.Parameters.Clear();
                            cmd.Parameters.Add("@ActionValue", SqlDbType.UniqueIdentifier);
                            cmd.Parameters["@ActionValue"].Value = syncEntity.ActionValue;

                            using (SqlDataAdapter da = new SqlDataAdapter(cmd))
                            {
                                da.Fill(dtEntityToSync);
                            }
                            // The whole DataTable is serialized with Newtonsoft's DataTable
                            // converter, giving a JSON array of row objects, or [] when nothing
                            // matched.
                            syncEntity.SerializedEntityToSync = JsonConvert.SerializeObject(dtEntityToSync);
                        }

                        list.Add(syncEntity);
                    }
                }

                
                cmd.Parameters.Clear();
                cn.Close();

                return list;
            }
        }

        /// <summary>
        /// Loads rows from the table named after T and maps them with CollectionHelper.ConvertTo;
        /// for example, Select&lt;Location&gt; reads table Location. An empty where returns every
        /// row, and the query runs at once, not through the session transaction.
        /// </summary>
        public List<T> Select<T>(ActiveSession activeSession, String where)
        {
            List<T> list;

            using (SqlConnection cn = new SqlConnection(WebServiceSession.ConnectionString))
            using (SqlCommand cmd = cn.CreateCommand())
            {
                cmd.CommandText = "USE " + activeSession.DatabaseName + ";" + "SELECT * FROM " + typeof(T).Name +
                    " " + where;
                DataTable dt = new DataTable();

                cn.Open();
                using (SqlDataAdapter da = new SqlDataAdapter(cmd))
                {

                    da.Fill(dt);

                }

                cmd.Parameters.Clear();
                cn.Close();
                list = WebServiceSession.CollectionHelper.ConvertTo<T>(dt);

                return list;
            }
        }
        /// <summary>
        /// Reads the highest Version in the session's Sync table. On an empty table ExecuteScalar
        /// returns null, which Convert.ToInt32 maps to 0.
        /// </summary>
        public int GetServerVersion(ActiveSession activeSession)
        {
            using (SqlConnection cn = new SqlConnection(WebServiceSession.ConnectionString))
            using (SqlCommand cmd = cn.CreateCommand())
            {
                cmd.CommandText = "USE " + activeSession.DatabaseName + ";" + "SELECT TOP 1 Version FROM Sync ORDER BY Version Desc";
                cn.Open();
                int version = Convert.ToInt32(cmd.ExecuteScalar());
                cn.Close();

                return version;
            }
        }
        /// <summary>
        /// Replays every command queued for the session as one SqlTransaction. It calls
        /// CompleteTransaction on each outcome: commit, rollback, an empty queue, or no transaction
        /// at all. Each failure is logged with ErrorHelper and returned with its message.
        /// </summary>
        public ServiceResponse CommitTransaction(ActiveSession activeSession)
        {
            var transaction = WebServiceSession.TransactionHelper.GetTransaction(activeSession);

            if (transaction != null)
            {
                var transactionCommandsList = WebServiceSession.TransactionHelper.GetTransactionCommands(transaction);
                // An empty queue is reported as a failure rather than as a no-op success.
                if (transactionCommandsList.Count > 0)
                {
                    using (var cn = new SqlConnection(WebServiceSession.ConnectionString))
                    using (var cmd = cn.CreateCommand())
                    {
                        cn.Open();
                      
                        // One connection and one reused SqlCommand serve the whole batch, and each
                        // queued command's own USE prefix selects the database it runs against.
                        SqlTransaction tr = cn.BeginTransaction();
                        try
                        {
                            foreach (var transactionCommand in transactionCommandsList)
                            {

                                // Text and parameters are copied from each queued command into
                                // cmd, so the stored commands are only read here and never
                                // executed themselves.
                                cmd.CommandText = transactionCommand.Command.CommandText;

                                foreach (SqlParameter parameter in transactionCommand.Command.Parameters)
                                {
                                    cmd.Parameters.Add(parameter.ParameterName, parameter.SqlDbType);
                                    // Guid values are rebuilt from their string form, so a
                                    // parameter holding either a Guid or its text binds the same
                                    // way. A null Value throws here and rolls back the batch.
                                    if (parameter.SqlDbType.Equals(SqlDbType.UniqueIdentifier))
                                    {                                    
                                        cmd.Parameters[parameter.ParameterName].Value = new Guid(parameter.Value.ToString());                                        
                                    }
                                    else
                                    {
                                        cmd.Parameters[parameter.ParameterName].Value = parameter.Value;
                                    }
                                }





                                cmd.Transaction = tr;
                                cmd.ExecuteNonQuery();
                                // Clearing after each execute keeps one command's parameters from
                                // carrying into the next.
                                cmd.Parameters.Clear();                           
                            }
                            // Commit happens only after every command succeeded. The first
                            // exception skips the rest and rolls back all earlier ones.
                            cmd.Transaction.Commit();

                        }
                        catch (Exception e)
                        {
                            tr.Rollback();

                            cn.Close();
                            // The session's transaction is completed on this path too, not only
                            // after a successful commit.
                            WebServiceSession.TransactionHelper.CompleteTransaction(activeSession, transaction);
                            WebServiceSession.ErrorHelper.SaveErrorLog(DateTime.Now, e.Message, activeSession);
                            return WebServiceSession.ServiceHelper.CreateResponse(false, e.Message);
                        }
                        WebServiceSession.TransactionHelper.CompleteTransaction(activeSession, transaction);
                        cn.Close();
                        return WebServiceSession.ServiceHelper.CreateResponse(true);
                    }
                }
                else
                {
                    WebServiceSession.TransactionHelper.CompleteTransaction(activeSession, transaction);
                    String errorMsg = "No transaction command to commit.";
                    WebServiceSession.ErrorHelper.SaveErrorLog(DateTime.Now, errorMsg, activeSession);
                    return WebServiceSession.ServiceHelper.CreateResponse(false, errorMsg);
                }
            }
            else
            {
                // Reached when GetTransaction returns null; CompleteTransaction is still called,
                // with that null.
                WebServiceSession.TransactionHelper.CompleteTransaction(activeSession, transaction);
                String errorMsg = "No transaction to commit.";
                WebServiceSession.ErrorHelper.SaveErrorLog(DateTime.Now, errorMsg, activeSession);
                return WebServiceSession.ServiceHelper.CreateResponse(false, errorMsg);
            }
        }
    }
}
