/*
 * Tests the session calls against the test databases, each building its own Seed. A session opened
 * by AddUser is found by its token until RemoveUser closes it, and SetDatabase puts the database's
 * ids and name on both the object and the stored row. The remaining tests cover the admin token
 * check and the rows written for activity history and location history.
 */
using System;
using WelteRa.SessionManagement;
using Xunit;

namespace WelteRa.Tests
{
    public class SessionTests
    {
        [Fact]
        public void AddUser_opens_a_session_that_its_token_finds_until_RemoveUser_closes_it()
        {
            var seed = new Seed();
            // A password is given so the next check can confirm that no column of the stored
            // session row holds it.
            var session = WebServiceSession.SessionHelper.AddUser(new ActiveSession { SessionId = Guid.NewGuid(), SCCUserId = seed.UserId, UserName = "anna", Password = "secret", SessionStart = DateTime.Now });
            var row = TestDatabase.Query(TestDatabase.Admin, "SELECT * FROM ActiveSession WHERE SessionId = @SessionId", new { session.SessionId }).Rows[0];
            // ItemArray holds every column of the row, so the check covers all of them.
            Assert.DoesNotContain("secret", row.ItemArray);

            var found = WebServiceSession.SessionHelper.GetActiveSessionWithToken(session.UserToken);
            Assert.Equal(session.SessionId, found.SessionId);
            Assert.Equal("anna", found.UserName);

            Assert.True(WebServiceSession.SessionHelper.RemoveUser(session.UserToken));
            Assert.Null(WebServiceSession.SessionHelper.GetActiveSessionWithToken(session.UserToken));
            // A second RemoveUser on the same token returns false, so removal reports whether a
            // session was there to remove.
            Assert.False(WebServiceSession.SessionHelper.RemoveUser(session.UserToken));
        }
    
        [Fact]
        public void SetDatabase_puts_the_database_on_the_session_and_its_row()
        {
            var seed = new Seed();
            var session = seed.OpenSession();

            var found = WebServiceSession.SessionHelper.GetActiveSessionWithToken(session.UserToken);
            Assert.Equal((seed.DatabaseId, seed.CompanyId, seed.ServerId, seed.DatabaseName), (session.SQLDatabaseId, session.CompanyId, session.ServerId, session.DatabaseName));
            Assert.Equal((seed.DatabaseId, seed.CompanyId, seed.ServerId, seed.DatabaseName), (found.SQLDatabaseId, found.CompanyId, found.ServerId, found.DatabaseName));
            // An id that no database row has makes SetDatabase return false.
            Assert.False(WebServiceSession.SessionHelper.SetDatabase(session, Guid.NewGuid()));
        }

        [Fact]
        public void VerifyAdminToken_accepts_only_the_configured_token()
        {
            // The check compares against the token WebServiceSession holds, so the test works for
            // any configured token.
            Assert.True(WebServiceSession.SessionHelper.VerifyAdminToken(WebServiceSession.WebServiceAdminToken));
            Assert.False(WebServiceSession.SessionHelper.VerifyAdminToken("not-the-token"));
        }

        [Fact]
        public void SaveActiveSessionHistory_records_the_activity_with_the_sessions_ids()
        {
            var session = new Seed().OpenSession();

            Assert.True(WebServiceSession.SessionHelper.SaveActiveSessionHistory(session, "sync", 120, 45));

            // Filtering by SessionId picks only this test's row, and exactly one is expected.
            var row = TestDatabase.Query(TestDatabase.Admin, "SELECT * FROM ActiveSessionHistory WHERE SessionId = @SessionId", new { session.SessionId }).Rows;
            Assert.Equal(1, row.Count);
            Assert.Equal((session.SCCUserId, session.DeviceId, session.SQLDatabaseId, session.UserToken), ((Guid)row[0]["SCCUserId"], (Guid)row[0]["DeviceId"], (Guid)row[0]["SQLDatabaseId"], (string)row[0]["UserToken"]));
            // The data sizes come back as long, hence 120L and 45L.
            Assert.Equal(("sync", 120L, 45L), ((string)row[0]["ActivityDescription"], (long)row[0]["DownloadedData"], (long)row[0]["UploadedData"]));
        }

        [Fact]
        public void SaveLocation_records_the_users_device_position_and_time()
        {
            var session = new Seed().OpenSession();
            var time = new DateTime(2026, 5, 4, 3, 2, 1);

            // The time goes in as ticks, yet the LocationHistory row is read back as a DateTime
            // equal to the original.
            var response = WebServiceSession.LocationHelper.SaveLocation(new DallatroData.Entities.Location { Lattitude = 59.3293m, Longitude = 18.0686m, DateTime = time.Ticks }, session);

            Assert.True(response.Success, response.ErrorMessage);
            var row = TestDatabase.Query(TestDatabase.Admin, "SELECT * FROM LocationHistory WHERE SCCUserId = @SCCUserId", new { session.SCCUserId }).Rows;
            Assert.Equal(1, row.Count);
            Assert.Equal((session.DeviceId, 59.3293m, 18.0686m, time), ((Guid)row[0]["DeviceId"], (decimal)row[0]["Latitude"], (decimal)row[0]["Longitude"], (DateTime)row[0]["DateTime"]));
        }
    }
}
