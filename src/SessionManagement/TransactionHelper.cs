/*
 * Keeps a per-session record of SQL commands in the admin database so they can be stored now and
 * rebuilt later. A Transaction row ties a generated TransactionId to the session's SessionId. Each
 * TransactionCommand row holds one command's text and its parameters serialized as JSON.
 * GetTransactionCommands turns those rows back into unconnected SqlCommand objects, ordered by
 * CommandDate. CompleteTransaction deletes both kinds of row and clears the session's
 * IsTransactionInProgress flag. Every method opens and closes its own connection from
 * WebServiceSession.ConnectionString.
 */
using System;
using System.Collections.Generic;
using System.Data;
using DallatroUtils;
using System.Data.SqlClient;
using Newtonsoft.Json;
using DallatroData.Entities;

namespace WelteRa.SessionManagement
{
    /// <summary>
    /// Holds no per-call state apart from the two helpers below, so one shared instance serves
    /// every session.
    /// </summary>
    public class TransactionHelper
    {
        /// <summary>
        /// These are private instances of their own, not the shared ones on WebServiceSession; they
        /// build the insert statement and map query results to entities.
        /// </summary>
        SQLServerQueryHelper SQLServerQueryHelper = new SQLServerQueryHelper();
        CollectionHelper CollectionHelper = new CollectionHelper();

        /// <summary>
        /// Sets the IsTransactionInProgress bit on the session's ActiveSession row; the session row
        /// is matched by SessionId.
        /// </summary>
        public bool SetTransactionState(ActiveSession activeSession, bool state)
        {
            using(SqlConnection cnn = new SqlConnection(WebServiceSession.ConnectionString))
            {
                using(SqlCommand cmd = cnn.CreateCommand()) {
                    cnn.Open();
                    // The USE prefix runs the statement in the admin database, whatever the
                    // connection's initial catalog is; every query in this class begins the same
                    // way.
                    cmd.CommandText = "USE " + WebServiceSession.AdminDatabase + ";" +
                        "UPDATE ActiveSession SET IsTransactionInProgress = @State WHERE SessionId = @SessionId";
                    cmd.Parameters.Add("@State", SqlDbType.Bit);
                    // Maps the bool onto the bit column, for example false becomes 0.
                    cmd.Parameters["@State"].Value = state ? 1 : 0;
                    cmd.Parameters.Add("@SessionId", SqlDbType.UniqueIdentifier);
                    cmd.Parameters["@SessionId"].Value = activeSession.SessionId;
                    cmd.ExecuteNonQuery();
                    cmd.Parameters.Clear();
                    cnn.Close();
                }
            }
            // The method returns true whenever it returns at all; a failed open or update throws
            // instead of returning false.
            return true;
        }

        public bool CreateTransaction(ActiveSession activeSession)
        {
            using (SqlConnection cnn = new SqlConnection(WebServiceSession.ConnectionString))
            {
                using (SqlCommand cmd = cnn.CreateCommand())
                {
                    // EndDate is set to DateTime.MaxValue because the transaction has no end yet;
                    // StartDate uses local server time.
                    Transaction transaction = new Transaction()
                    {
                        TransactionId = Guid.NewGuid(),
                        SessionId = activeSession.SessionId,
                        StartDate = DateTime.Now,
                        EndDate = DateTime.MaxValue
                    };
                    cnn.Open();
                    // The INSERT text and its parameter values both come from the same entity, so
                    // the column names in the query line up with the filled parameters.
                    cmd.CommandText = "USE " + WebServiceSession.AdminDatabase + ";" +
                        SQLServerQueryHelper.CreateInsertQueryStringForEntity<Transaction>(transaction);
                    SQLServerQueryHelper.FillParameters<Transaction>(transaction, cmd);
                    cmd.ExecuteNonQuery();
                    cmd.Parameters.Clear();
                    cnn.Close();
                }
            }
            return true;
        }

        /// <summary>
        /// Reads the Transaction rows for the session and hands the whole table to
        /// CollectionHelper, which converts it into a single Transaction.
        /// </summary>
        public Transaction GetTransaction(ActiveSession activeSession)
        {
            using (SqlConnection cnn = new SqlConnection(WebServiceSession.ConnectionString))
            {
                using (SqlCommand cmd = cnn.CreateCommand())
                {
                    cmd.CommandText = "USE " + WebServiceSession.AdminDatabase + ";" +
                        "SELECT * FROM [Transaction] WHERE SessionId = @SessionId";
                    cmd.Parameters.Add("@SessionId", SqlDbType.UniqueIdentifier);
                    cmd.Parameters["@SessionId"].Value = activeSession.SessionId;
                    DataTable results = new DataTable();
                    cnn.Open();
                    using (SqlDataAdapter da = new SqlDataAdapter(cmd)) {
                        da.Fill(results);
                    }
                    cmd.Parameters.Clear();
                    cnn.Close();
                    return CollectionHelper.ConvertDataTableToEntity<Transaction>(results);
                }
            }
        }

        /// <summary>
        /// Rebuilds the stored commands of one transaction, oldest CommandDate first, so they come
        /// back in the order they were added.
        /// </summary>
        public List<TransactionCommand> GetTransactionCommands(Transaction transaction)
        {
            using (SqlConnection cnn = new SqlConnection(WebServiceSession.ConnectionString))
            {
                using (SqlCommand cmd = cnn.CreateCommand())
                {
                    cmd.CommandText = "USE " + WebServiceSession.AdminDatabase + ";" +
                        "SELECT * FROM TransactionCommand WHERE TransactionId = @TransactionId ORDER BY CommandDate";
                    cmd.Parameters.Add("@TransactionId", SqlDbType.UniqueIdentifier);
                    cmd.Parameters["@TransactionId"].Value = transaction.TransactionId;
                    DataTable results = new DataTable();
                    cnn.Open();
                    using (SqlDataAdapter da = new SqlDataAdapter(cmd))
                    {
                        da.Fill(results);
                    }
                    cmd.Parameters.Clear();
                    cnn.Close();
                    List<TransactionCommand> commands = new List<TransactionCommand>();
                    foreach (DataRow row in results.Rows) {
                        TransactionCommand transactionCommand = new TransactionCommand();
                        transactionCommand.TransactionCommandId = (Guid)row["TransactionCommandId"];
                        transactionCommand.TransactionId = (Guid)row["TransactionId"];
                        transactionCommand.CommandDate = (DateTime)row["CommandDate"];
                        // The rebuilt command has text and parameters but no connection; the
                        // caller must attach a connection before executing it.
                        SqlCommand sqlCommand = new SqlCommand()
                        {
                            CommandText = row["CommandText"].ToString()
                        };
                        // Parameters holds the JSON written by AddCommandToTransaction, for
                        // example [{"Name":"@Id","DbType":...,"Value":...}]. An empty array yields
                        // no parameters.
                        List<SimpleSqlParameter> parameters = JsonConvert.DeserializeObject<List<SimpleSqlParameter>>(row["Parameters"].ToString());
                        foreach (SimpleSqlParameter parameter in parameters)
                        {
                            sqlCommand.Parameters.Add(parameter.Name, parameter.DbType);
                            sqlCommand.Parameters[parameter.Name].Value = parameter.Value;
                        }
                        transactionCommand.Command = sqlCommand;
                        commands.Add(transactionCommand);
                    }
                    return commands;
                }
            }
        }

        /// <summary>
        /// Stores a copy of the command's text and parameters as a new TransactionCommand row. Any
        /// exception becomes a failed ServiceResponse carrying the exception message, and nothing
        /// is thrown.
        /// </summary>
        public ServiceResponse AddCommandToTransaction(Transaction transaction, SqlCommand command)
        {
            using (SqlConnection cnn = new SqlConnection(WebServiceSession.ConnectionString))
            {
                using (SqlCommand cmd = cnn.CreateCommand())
                {
                    try
                    {
                        TransactionCommand transactionCommand = new TransactionCommand() { 
                            TransactionId = transaction.TransactionId,
                            TransactionCommandId = Guid.NewGuid(), 
                            Command = command,
                            CommandDate = DateTime.Now
                        };
                        cnn.Open();
                        cmd.CommandText = "USE " + WebServiceSession.AdminDatabase + "; " +
                            "INSERT INTO TransactionCommand (TransactionCommandId, TransactionId, CommandText, Parameters, CommandDate) " +
                            "VALUES (@TransactionCommandId, @TransactionId, @CommandText, @Parameters, @CommandDate)";
                        cmd.Parameters.Add("@TransactionCommandId", SqlDbType.UniqueIdentifier);
                        cmd.Parameters["@TransactionCommandId"].Value = transactionCommand.TransactionCommandId;
                        cmd.Parameters.Add("@TransactionId", SqlDbType.UniqueIdentifier);
                        cmd.Parameters["@TransactionId"].Value = transactionCommand.TransactionId;
                        cmd.Parameters.Add("@CommandText", SqlDbType.Text);
                        cmd.Parameters["@CommandText"].Value = transactionCommand.Command.CommandText;
                        cmd.Parameters.Add("@CommandDate", SqlDbType.DateTime2);
                        cmd.Parameters["@CommandDate"].Value = transactionCommand.CommandDate;
                        List<SimpleSqlParameter> parameters = new List<SimpleSqlParameter>();
                        // Each SqlParameter is reduced to name, SqlDbType and value so the list
                        // can be serialized. A command with two parameters becomes a two-element
                        // JSON array.
                        foreach (SqlParameter parameter in transactionCommand.Command.Parameters) {
                            parameters.Add(new SimpleSqlParameter()
                            {
                                Name = parameter.ParameterName,
                                DbType = parameter.SqlDbType,
                                Value = parameter.Value
                            });
                        }
                        cmd.Parameters.Add("@Parameters", SqlDbType.Text);
                        cmd.Parameters["@Parameters"].Value = JsonConvert.SerializeObject(parameters);
                        cmd.ExecuteNonQuery();
                        cmd.Parameters.Clear();
                        cnn.Close();
                    }
                    catch (Exception ex) {
                        // This catch covers the open, the serialization and the insert alike.
                        return WebServiceSession.ServiceHelper.CreateResponse(false, ex.Message);
                    }
                }
            }
            // On success the response carries an empty message.
            return WebServiceSession.ServiceHelper.CreateResponse(true, "");
        }

        /// <summary>
        /// Ends a transaction by deleting its data and clearing the session flag, in that order. A
        /// failure at any step returns a failed response; steps already executed stay done.
        /// </summary>
        public ServiceResponse CompleteTransaction(ActiveSession activeSession, Transaction transaction)
        {
            using (SqlConnection cnn = new SqlConnection(WebServiceSession.ConnectionString))
            {
                using (SqlCommand cmd = cnn.CreateCommand())
                {
                    try
                    {
                        cnn.Open();
                        // The command rows are removed before the Transaction row they reference
                        // through TransactionId.
                        cmd.CommandText = "USE " + WebServiceSession.AdminDatabase + ";" + 
                            "DELETE FROM TransactionCommand WHERE TransactionId = @TransactionId";
                        cmd.Parameters.Add("@TransactionId", SqlDbType.UniqueIdentifier);
                        cmd.Parameters["@TransactionId"].Value = transaction.TransactionId;
                        cmd.ExecuteNonQuery();
                        cmd.Parameters.Clear();
                        cmd.CommandText = "USE " + WebServiceSession.AdminDatabase + ";" +
                            "DELETE FROM [Transaction] WHERE TransactionId = @TransactionId";
                        cmd.Parameters.Add("@TransactionId", SqlDbType.UniqueIdentifier);
                        cmd.Parameters["@TransactionId"].Value = transaction.TransactionId;
                        cmd.ExecuteNonQuery();
                        cmd.Parameters.Clear();
                        // SetTransactionState opens a second connection of its own while this one
                        // is still open. It runs only after both deletes succeed, and its
                        // exceptions also reach the catch below.
                        SetTransactionState(activeSession,false);
                        cnn.Close();
                    }
                    catch (Exception ex)
                    {
                        return WebServiceSession.ServiceHelper.CreateResponse(false, ex.Message);
                    }
                }
            }
            return WebServiceSession.ServiceHelper.CreateResponse(true, "");
        }
    }
}
