/*
 * Data access to SQL Server through Dapper, covering web users and license keys. Each method opens
 * its own connection from a string read once in the constructor, runs one parameterized statement
 * and disposes the connection when the using block ends. The service first reads a user's stored
 * hash, then checks the user by name and hash and saves a token in Security_Stamp. Later it finds
 * the user by that token, inserts a key and clears the token.
 */
using Dapper;
using WelvaNix.Model;
using System.Data.SqlClient;
using System.Linq;
using System.Configuration;


namespace WelvaNix.Repository
{
    public class DataContext
    {
        /// <summary>
        /// Connection string set once per instance; every method builds a new SqlConnection from
        /// it.
        /// </summary>
        private string Connection;

        public DataContext()
        {
            // The indexer yields null for an unknown name, so a missing config entry makes this
            // line throw a NullReferenceException.
            Connection = ConfigurationManager.ConnectionStrings["Valtetix_Assessment"].ConnectionString;
        }
        
        public WebUsers validateUser(string user, string pass)
        {
            var model = new WebUsers();
            using (var dbConnection = new SqlConnection(Connection))
            {
                dbConnection.Open();
                var param = new
                {
                    UserName = user,
                    Password = pass
                };
                // FirstOrDefault returns null when no row matches, which replaces the placeholder
                // above, so callers test the result for null. Here pass is the already hashed
                // "salt:hash" text and must match the stored value exactly.
                model = dbConnection.Query<WebUsers>("Select * from WebUsers where Username=@Username and Password=@Password", param).FirstOrDefault();
                dbConnection.Close();
            }
            return model;
        }

        public string getPassword(string user)
        {
            using (var dbConnection = new SqlConnection(Connection))
            {
                // Returns the stored "salt:hash" text, or null when no row has this name; getToken
                // passes that null straight on to hashPassword.
                return dbConnection.Query<string>("Select Password from WebUsers where UserName=@UserName", new { UserName = user }).FirstOrDefault();
            }
        }

        public WebUsers validateToken(string token)
        {
            var model = new WebUsers();
            using (var dbConnection = new SqlConnection(Connection))
            {
                dbConnection.Open();
                var param = new
                {
                    Security_Stamp = token
                };
                // Null when no user currently holds this stamp.
                model = dbConnection.Query<WebUsers>("Select * from WebUsers where Security_Stamp=@Security_Stamp", param).FirstOrDefault();
                dbConnection.Close();
            }
            return model;
        }

        public void updateToken(string UserName, string token)
        {
            using (var dbConnection = new SqlConnection(Connection))
            {
                dbConnection.Open();
                var param = new
                {
                    Security_Stamp = token,
                    UserName = UserName
                };
                dbConnection.Execute("Update WebUsers set Security_Stamp = @Security_Stamp where UserName = @UserName", param);
                dbConnection.Close();
            }
        }

        public void addKeyWithUser(Keys key)
        {
            using (var dbConnection = new SqlConnection(Connection))
            {
                dbConnection.Open();
                var param = new
                {
                    customer_name = key.customer_name,
                    license_key = key.license_key,
                    start_date = key.start_date,
                    end_date = key.end_date,
                    mac = key.mac,
                    status = key.status,
                    software_name = key.software_name
                };
                // Only seven columns are written; id, security_stamp and remaining_days are left
                // to the table.
                dbConnection.Execute("Insert into Keys(customer_name,license_key,start_date,end_date,mac,status,software_name) Values(@customer_name,@license_key,@start_date,@end_date,@mac,@status,@software_name)", param);
                dbConnection.Close();
            }
        }

        public void removeToken(string UserName)
        {
            using (var dbConnection = new SqlConnection(Connection))
            {
                dbConnection.Open();
                var param = new
                {
                    Security_Stamp = (string)null,
                    UserName = UserName
                };
                dbConnection.Execute("Update WebUsers set Security_Stamp = @Security_Stamp where UserName = @UserName", param);
                dbConnection.Close();
            }
        }
    }
}
