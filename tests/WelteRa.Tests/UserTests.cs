/*
 * Tests login through UserHelper.DoLogin against the rows Seed inserts. Login only builds the
 * request, holding the customer name, the credentials and a device; DoLogin fills in the user, the
 * customer, the application, the available databases and the device. The tests check that a device
 * identifier is registered once, that a wrong password or an unknown customer is refused, that the
 * super admin's credentials log in as the customer's admin user, and that GetDatabaseUsers returns
 * only the users linked to a database.
 */
using System;
using System.Linq;
using DallatroData.Entities;
using Xunit;

namespace WelteRa.Tests
{
    public class UserTests
    {
        static RemoteUser Login(Seed seed, string userName, string password, Guid deviceIdentifier)
        {
            return new RemoteUser
            {
                CustomerName = seed.CustomerName, UserName = userName, Password = password,
                Device = new UserDevice { DeviceIdentifierGuid = deviceIdentifier, Type = "phone" }
            };
        }

        [Fact]
        public void DoLogin_fills_the_user_and_registers_a_new_device_once()
        {
            var seed = new Seed();
            var deviceIdentifier = Guid.NewGuid();
            var user = Login(seed, "anna", "secret", deviceIdentifier);

            Assert.True(WebServiceSession.UserHelper.DoLogin(user));
            Assert.Equal(seed.UserId, user.UserId);
            Assert.Equal(("Anna", "Berg", (int)DallatroWebSrvUserTypes.Admin), (user.FirstName, user.LastName, user.UserType));
            Assert.Equal(seed.CustomerId, user.Customer.CustomerId);
            Assert.Equal(seed.ApplicationId, user.Application.ApplicationId);
            var database = Assert.Single(user.AvailableDatabases);
            Assert.Equal((seed.DatabaseId, seed.DatabaseName, "https://db.example", "Acme"), (database.DatabaseId, database.Name, database.Server.Url, database.Company.Name));
            // A positive No shows that the device was registered during this login.
            Assert.True(user.Device.No > 0);
            Assert.Equal(deviceIdentifier, user.Device.DeviceIdentifierGuid);

            // A second login with the same identifier gets the same No and DeviceId back instead
            // of a new device.
            var again = Login(seed, "anna", "secret", deviceIdentifier);
            Assert.True(WebServiceSession.UserHelper.DoLogin(again));
            Assert.Equal((user.Device.No, deviceIdentifier, user.Device.DeviceId), (again.Device.No, again.Device.DeviceIdentifierGuid, again.Device.DeviceId));
            var devices = TestDatabase.Query(TestDatabase.Admin, "SELECT * FROM Device WHERE SCCUserId = @UserId", new { seed.UserId });
            // Exactly one Device row exists for the user after the two logins.
            var device = Assert.Single(devices.Rows.Cast<System.Data.DataRow>());
            Assert.Equal((deviceIdentifier, user.Device.DeviceId), ((Guid)device["DeviceIdentifierGuid"], (Guid)device["DeviceId"]));
        }

        [Fact]
        public void DoLogin_refuses_a_wrong_password_and_lets_the_super_admin_in_as_the_customers_admin()
        {
            var seed = new Seed();
            Assert.False(WebServiceSession.UserHelper.DoLogin(Login(seed, "anna", "wrong", Guid.NewGuid())));

            var super = Login(seed, WebServiceSession.SuperAdminUserName, WebServiceSession.SuperAdminPassword, Guid.NewGuid());
            // The super admin's name and password, given with the seed's customer name, resolve to
            // that customer's admin user (seed.UserId), but with the Superuser type.
            Assert.True(WebServiceSession.UserHelper.DoLogin(super));
            Assert.Equal(seed.UserId, super.UserId);
            Assert.Equal((int)DallatroWebSrvUserTypes.Superuser, super.UserType);

            // The same request with a customer that does not exist is refused.
            super.CustomerName = "No such customer";
            Assert.False(WebServiceSession.UserHelper.DoLogin(super));
        }

        [Fact]
        public void GetDatabaseUsers_gives_only_the_users_linked_to_the_database()
        {
            var seed = new Seed();
            // A second seed adds another customer, database and user, which must not appear among
            // the first database's users.
            new Seed();

            var users = WebServiceSession.UserHelper.GetDatabaseUsers(seed.DatabaseId);

            Assert.Equal(seed.UserId, Assert.Single(users).UserId);
        }
    }
}
