/*
 * Each test seeds fresh admin rows and a customer database, then drives the transaction flow
 * through WebServiceSession's helpers: a transaction is created and the session marked as in one,
 * saves and deletes are queued as commands, and CommitTransaction runs them. The tests check that
 * queued commands reach the customer database only at commit, that commands and commits are
 * refused without a transaction or without commands, and that a failing commit leaves no rows,
 * writes one ErrorLog row in the admin database and clears the transaction state.
 */
using System;
using System.Linq;
using WelteRa.SessionManagement;
using Xunit;

namespace WelteRa.Tests
{
    /// <summary>
    /// An entity with no table in the customer database, so that its saved command fails at commit.
    /// </summary>
    public class Gadget
    {
        public Guid GadgetId { get; set; }

        public string Name { get; set; }
    }

    public class TransactionTests
    {
        /// <summary>
        /// Creating the transaction and setting the session's state are separate calls, made in
        /// this order before any command is queued.
        /// </summary>
        static ActiveSession BeginTransaction(Seed seed)
        {
            var session = seed.OpenSession();
            Assert.True(WebServiceSession.TransactionHelper.CreateTransaction(session));
            WebServiceSession.TransactionHelper.SetTransactionState(session, true);
            // Reads the session back by its token so that the returned object carries the state as
            // stored, which the first test checks through IsTransactionInProgress.
            return WebServiceSession.SessionHelper.GetActiveSessionWithToken(session.UserToken);
        }

        static int Count(string database, string table)
        {
            return TestDatabase.Query(database, "SELECT * FROM [" + table + "]", new { }).Rows.Count;
        }

        /// <summary>
        /// Expected after every commit, whether it succeeds or fails: the session has no
        /// transaction, the old transaction object holds no commands and the stored session is no
        /// longer in a transaction.
        /// </summary>
        static void AssertTransactionCleared(ActiveSession session, Transaction transaction)
        {
            Assert.Null(WebServiceSession.TransactionHelper.GetTransaction(session));
            Assert.Empty(WebServiceSession.TransactionHelper.GetTransactionCommands(transaction));
            Assert.False(WebServiceSession.SessionHelper.GetActiveSessionWithToken(session.UserToken).IsTransactionInProgress);
        }

        [Fact]
        public void Queued_saves_and_deletes_reach_the_customer_database_only_at_commit()
        {
            var seed = new Seed();
            var session = BeginTransaction(seed);
            Assert.True(session.IsTransactionInProgress);
            var transaction = WebServiceSession.TransactionHelper.GetTransaction(session);
            var kept = new Widget { WidgetId = Guid.NewGuid(), Name = "kept", Quantity = 1 };
            var deleted = new Widget { WidgetId = Guid.NewGuid(), Name = "deleted", Quantity = 2 };

            Assert.True(WebServiceSession.DBHelper.SaveEntity(session, kept, "WidgetId").Success);
            kept.Quantity = 5;
            Assert.True(WebServiceSession.DBHelper.SaveEntity(session, kept, "WidgetId").Success);
            Assert.True(WebServiceSession.DBHelper.SaveEntity(session, deleted, "WidgetId").Success);
            Assert.True(WebServiceSession.DBHelper.DeleteEntity(session, deleted, "WidgetId").Success);

            // Four calls queue eight commands, two per call (3 saves + 1 delete = 4, times 2 = 8);
            // after commit the Sync table holds one row per call.
            Assert.Equal(8, WebServiceSession.TransactionHelper.GetTransactionCommands(transaction).Count);
            // Both counts are added, so 0 means both the Widget and the Sync tables are still
            // empty before the commit.
            Assert.Equal(0, Count(seed.DatabaseName, "Widget") + Count(seed.DatabaseName, "Sync"));

            var response = WebServiceSession.DBHelper.CommitTransaction(session);

            Assert.True(response.Success, response.ErrorMessage);
            // Only kept remains: deleted was saved and then deleted within the same commit, and
            // the second save of kept left one row with Quantity 5.
            var widget = Assert.Single(WebServiceSession.DBHelper.Select<Widget>(session, ""));
            Assert.Equal((kept.WidgetId, "kept", 5), (widget.WidgetId, widget.Name, widget.Quantity));
            var syncs = TestDatabase.Query(seed.DatabaseName, "SELECT * FROM Sync ORDER BY Version", new { }).Rows;
            // Ordered by Version, the Sync rows follow the queue: Action 1 for each of the three
            // saves, then -1 for the delete.
            Assert.Equal(new[] { 1, 1, 1, -1 }, syncs.Cast<System.Data.DataRow>().Select(r => (int)r["Action"]));
            // The delete's Sync row records the deleted entity's id and the user of the session.
            Assert.Equal(deleted.WidgetId, (Guid)syncs[3]["ActionValue"]);
            Assert.Equal(session.SCCUserId, (Guid)syncs[3]["ActionUserId"]);
            AssertTransactionCleared(session, transaction);
        }

        [Fact]
        public void Commands_and_commits_without_a_transaction_or_commands_are_refused()
        {
            var seed = new Seed();
            var session = seed.OpenSession();
            var widget = new Widget { WidgetId = Guid.NewGuid() };

            Assert.Equal("Command without transaction is not allowed.", WebServiceSession.DBHelper.SaveEntity(session, widget, "WidgetId").ErrorMessage);
            Assert.Equal("Command without transaction is not allowed.", WebServiceSession.DBHelper.DeleteEntity(session, widget, "WidgetId").ErrorMessage);
            // This session never began a transaction, so the commit is refused with its own
            // message.
            Assert.Equal("No transaction to commit.", WebServiceSession.DBHelper.CommitTransaction(session).ErrorMessage);

            session = BeginTransaction(seed);
            var transaction = WebServiceSession.TransactionHelper.GetTransaction(session);
            // A transaction with no queued commands is refused, yet it is still cleared.
            Assert.Equal("No transaction command to commit.", WebServiceSession.DBHelper.CommitTransaction(session).ErrorMessage);
            AssertTransactionCleared(session, transaction);
        }

        [Fact]
        public void A_commit_whose_command_fails_is_rolled_back_logged_and_cleared()
        {
            var seed = new Seed();
            var session = BeginTransaction(seed);
            var transaction = WebServiceSession.TransactionHelper.GetTransaction(session);
            Assert.True(WebServiceSession.DBHelper.SaveEntity(session, new Widget { WidgetId = Guid.NewGuid() }, "WidgetId").Success);
            // Both saves succeed because they are only queued; the Gadget command fails once it
            // runs, since its table does not exist.
            Assert.True(WebServiceSession.DBHelper.SaveEntity(session, new Gadget { GadgetId = Guid.NewGuid() }, "GadgetId").Success);

            var response = WebServiceSession.DBHelper.CommitTransaction(session);

            Assert.False(response.Success);
            Assert.Contains("Gadget", response.ErrorMessage);
            // The Widget insert queued before the failing command is undone too, so neither table
            // has a row.
            Assert.Equal(0, Count(seed.DatabaseName, "Widget") + Count(seed.DatabaseName, "Sync"));
            var log = TestDatabase.Query(TestDatabase.Admin, "SELECT * FROM ErrorLog WHERE SCCUserId = @SCCUserId", new { session.SCCUserId }).Rows;
            // The error is logged once, under the session's user, with the same text as the
            // response.
            Assert.Equal(response.ErrorMessage, (string)Assert.Single(log.Cast<System.Data.DataRow>())["Message"]);
            AssertTransactionCleared(session, transaction);

            // A first command that fails before it runs: its Guid parameter holds no value.
            session = BeginTransaction(seed);
            transaction = WebServiceSession.TransactionHelper.GetTransaction(session);
            var command = new System.Data.SqlClient.SqlCommand { CommandText = "USE " + seed.DatabaseName + ";DELETE FROM Widget WHERE WidgetId = @WidgetId" };
            command.Parameters.Add("@WidgetId", System.Data.SqlDbType.UniqueIdentifier);
            // The command is added directly to the transaction, and adding it succeeds; the
            // failure shows only when the commit runs it.
            Assert.True(WebServiceSession.TransactionHelper.AddCommandToTransaction(transaction, command).Success);

            Assert.False(WebServiceSession.DBHelper.CommitTransaction(session).Success);
            AssertTransactionCleared(session, transaction);
        }
    }
}
