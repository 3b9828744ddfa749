/*
 * Tests the sync calls over a customer database that Changes fills with Widget rows and three Sync
 * rows. GetSync returns the changes above a version, each with its entity serialized, and a forced
 * sync replaces every other change. Select turns the matching rows into entities.
 */
using System;
using System.Linq;
using WelteRa.SessionManagement;
using Xunit;

namespace WelteRa.Tests
{
    public class SyncTests
    {
        /// <summary>
        /// Writes a Sync row directly with no Version given, so the database numbers it.
        /// </summary>
        static void Saved(Seed seed, Widget widget, int action)
        {
            TestDatabase.Insert(seed.DatabaseName, "Sync", new
            {
                ActionTable = "Widget", ActionColumn = "WidgetId", ActionValue = widget.WidgetId, ActionTime = DateTime.Now.Ticks,
                ActionUserId = seed.UserId, ActionUserDeviceId = Guid.NewGuid(), Action = action
            });
        }

        /// <summary>
        /// One Widget row is inserted, then three Sync rows: deleted added (version 1), kept added
        /// (version 2), deleted removed with action -1 (version 3); only kept has a Widget row.
        /// </summary>
        static (Seed, ActiveSession, Widget, Widget) Changes()
        {
            var seed = new Seed();
            var kept = new Widget { WidgetId = Guid.NewGuid(), Name = "kept", Quantity = 3 };
            var deleted = new Widget { WidgetId = Guid.NewGuid(), Name = "deleted", Quantity = 1 };
            TestDatabase.Insert(seed.DatabaseName, "Widget", kept);
            Saved(seed, deleted, 1);
            Saved(seed, kept, 1);
            Saved(seed, deleted, -1);
            return (seed, seed.OpenSession(), kept, deleted);
        }

        [Fact]
        public void GetSync_gives_the_changes_above_a_version_with_their_entities()
        {
            var seed = new Seed();
            // A fresh seed has no Sync rows, so the server version is 0.
            Assert.Equal(0, WebServiceSession.SyncHelper.GetServerVersion(seed.OpenSession()));
            var (_, session, kept, deleted) = Changes();

            // Asking from version 1 leaves out version 1 itself, so versions 2 and 3 come back in
            // order.
            var changes = WebServiceSession.SyncHelper.GetSync(session, 1);

            Assert.Equal(new[] { 2, 3 }, changes.Select(c => c.Version));
            Assert.Equal((kept.WidgetId, 1), (changes[0].ActionValue, changes[0].Action));
            Assert.Contains("\"Name\":\"kept\"", changes[0].SerializedEntityToSync);
            // The deleted widget has no row in Widget, and its change carries "[]" as the entity.
            Assert.Equal((deleted.WidgetId, -1, "[]"), (changes[1].ActionValue, changes[1].Action, changes[1].SerializedEntityToSync));
            Assert.Equal(3, WebServiceSession.SyncHelper.GetServerVersion(session));
        }

        [Fact]
        public void A_forced_sync_hides_the_other_changes()
        {
            var (seed, session, _, _) = Changes();

            Assert.True(WebServiceSession.SyncHelper.SaveForceSyncToDatabase(seed.DatabaseName));

            var change = Assert.Single(WebServiceSession.SyncHelper.GetSync(session, 0));
            // The forced sync row follows the three seeded ones as version 4 and is the only
            // change returned even from version 0.
            Assert.Equal(("FORCESYNCCOMMAND", 4), (change.ActionTable, change.Version));
        }

        [Fact]
        public void Select_gives_the_matching_rows_as_entities()
        {
            var (_, session, kept, _) = Changes();
            TestDatabase.Insert(session.DatabaseName, "Widget", new Widget { WidgetId = Guid.NewGuid(), Name = "few", Quantity = 1 });

            // The WHERE text goes in as written: kept (quantity 3) matches, and "few" (1) and the
            // absent deleted widget do not.
            var widgets = WebServiceSession.DBHelper.Select<Widget>(session, "WHERE Quantity > 2");

            Assert.Equal((kept.WidgetId, "kept"), (Assert.Single(widgets).WidgetId, widgets[0].Name));
        }
    }
}
