/*
 * Integration tests call Service1 directly, then check both its status codes and the rows it
 * leaves in the database named by the Valtetix_Assessment connection string. Each test seeds its
 * own user with a GUID-based name, so runs never share rows. A token is taken from getToken and
 * then spent on addNewKey.
 */
using Dapper;
using System;
using System.Configuration;
using System.Data.SqlClient;
using WelvaNix;
using Xunit;

namespace WelvaNix.Tests
{
    // The jobs run against the SQL Server stand-in in stubs/, started by the README's test command
    public class Service1Tests
    {
        private static SqlConnection database()
        {
            return new SqlConnection(ConfigurationManager.ConnectionStrings["Valtetix_Assessment"].ConnectionString);
        }

        /// <summary>
        /// Inserts a unique user whose stored password is hashPassword("secret", null) and leaves
        /// Security_Stamp unset, so only getToken fills it.
        /// </summary>
        private static string newUser()
        {
            string userName = "user" + Guid.NewGuid().ToString("N");
            using (var connection = database())
            {
                connection.Execute("Insert into WebUsers(UserName, Password) Values(@UserName, @Password)", new { UserName = userName, Password = Service1.hashPassword("secret", null) });
            }
            return userName;
        }

        [Fact]
        public void getTokenWithEmptyFieldIsBadRequest()
        {
            var response = new Service1().getToken("", "secret");
            Assert.Equal("400", response.Status_Code);
            Assert.Equal("Bad Request!!", response.Message);
        }

        [Fact]
        public void getTokenGivesAStoredToken()
        {
            string userName = newUser();
            // The name is upper-cased, so a 200 here shows that user names match regardless of
            // case.
            var response = new Service1().getToken(userName.ToUpper(), "secret");
            Assert.Equal("200", response.Status_Code);
            using (var connection = database())
            {
                // The token returned in Data must equal the Security_Stamp now stored for that
                // user.
                Assert.Equal(response.Data, connection.ExecuteScalar<string>("Select Security_Stamp from WebUsers where UserName = @UserName", new { UserName = userName }));
            }
        }

        [Fact]
        public void addNewKeyStoresAYearKeyAndUsesTheTokenUp()
        {
            var service = new Service1();
            string token = service.getToken(newUser(), "secret").Data;
            string customer = "customer" + Guid.NewGuid().ToString("N");
            var response = service.addNewKey(token, customer);
            Assert.Equal("200", response.Status_Code);
            using (var connection = database())
            {
                var today = DateTime.Now.Date;
                // Exactly one row must carry this key, starting yesterday and ending 365 days
                // after today; run on day 10, that is day 9 to day 375.
                Assert.Equal(1, connection.ExecuteScalar<int>("Select count(*) from Keys where customer_name = @customer and license_key = @key and start_date = @start and end_date = @end", new { customer, key = response.Data, start = today.AddDays(-1), end = today.AddDays(365) }));
            }
            // A second call with the same token gets 401, so addNewKey uses the token up; an empty
            // token is also refused.
            Assert.Equal("401", service.addNewKey(token, customer).Status_Code);
            Assert.Equal("401", service.addNewKey("", customer).Status_Code);
        }

        [Fact]
        public void wrongPasswordAndUnknownTokenAreUnauthorized()
        {
            var service = new Service1();
            var wrongPassword = service.getToken(newUser(), "wrong");
            Assert.Equal("401", wrongPassword.Status_Code);
            Assert.Equal("Unauthorize Access!!", wrongPassword.Message);
            // A fresh GUID that was never issued is rejected as a token.
            Assert.Equal("401", service.addNewKey(Guid.NewGuid().ToString(), "customer").Status_Code);
        }
    }
}
