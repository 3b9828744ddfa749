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
            var session = WebServiceSession.SessionHelper.AddUser(new ActiveSession { SessionId = Guid.NewGuid(), SCCUserId = seed.UserId, UserName = "anna", SessionStart = DateTime.Now });

            var found = WebServiceSession.SessionHelper.GetActiveSessionWithToken(session.UserToken);
            Assert.Equal(session.SessionId, found.SessionId);
            Assert.Equal("anna", found.UserName);

            Assert.True(WebServiceSession.SessionHelper.RemoveUser(session.UserToken));
            Assert.Null(WebServiceSession.SessionHelper.GetActiveSessionWithToken(session.UserToken));
            Assert.False(WebServiceSession.SessionHelper.RemoveUser(session.UserToken));
        }
    }
}
