/*
 * Web service that issues a session token for valid credentials and trades one token for one new
 * license key. getToken must run first: it checks the password hash, stores the token in the
 * user's Security_Stamp and returns it. addNewKey then finds the user by that token, inserts a
 * one-year key and clears the stamp, so the token works only once. Both methods report their
 * outcome through status code strings instead of throwing.
 */
using WelvaNix.Model;
using WelvaNix.Repository;
using System;
using System.Linq;
using System.Security.Cryptography;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Text;

namespace WelvaNix
{
    public class Service1 : IService1
    {

        /// <summary>
        /// Replaced with a new instance on each call, so it only ever holds the latest one.
        /// </summary>
        DataContext dataContext;

        private string generateToken()
        {
            // The 8 bytes of UTC time and the 16 GUID bytes make 24 bytes, which Base64 encodes as
            // exactly 32 characters with no '=' padding.
            byte[] time = BitConverter.GetBytes(DateTime.UtcNow.ToBinary());
            byte[] key = Guid.NewGuid().ToByteArray();
            return Convert.ToBase64String(time.Concat(key).ToArray());
        }

        private string generateKey()
        {
            var longValue = System.BitConverter.GetBytes(DateTime.Now.Ticks);
            var longValueStr = System.Convert.ToBase64String(longValue).Replace('+', '_').Replace('/', '{').TrimEnd('=');

            // The Base64 text of the tick count, with '+' and '/' swapped and padding trimmed, is
            // used as a .NET custom numeric format string for the hash code of a new GUID.
            var rs = Guid.NewGuid().ToString().GetHashCode().ToString(longValueStr);
            var shortString = rs.Replace('+', '_').Replace('/', '{').TrimEnd('=');

            return shortString;
        }

        // Salted PBKDF2, stored as "salt:hash"; with no stored password a new salt is made
        public static string hashPassword(string Password, string storedPassword)
        {
            // For a new password the salt is 16 random bytes. Otherwise the salt is decoded from
            // the text before ':', so the same password reproduces the stored hash. Both cases use
            // 100000 SHA-256 iterations.
            var pbkdf2 = storedPassword == null ? new Rfc2898DeriveBytes(Password, 16, 100000, HashAlgorithmName.SHA256) : new Rfc2898DeriveBytes(Password, Convert.FromBase64String(storedPassword.Split(':')[0]), 100000, HashAlgorithmName.SHA256);
            // The 16 salt bytes become 24 Base64 characters and the 32 hash bytes become 44, so
            // the result is 69 characters long.
            return Convert.ToBase64String(pbkdf2.Salt) + ":" + Convert.ToBase64String(pbkdf2.GetBytes(32));
        }

        public AddKeyResposnse getToken(string Username, string Password)
        {
            AddKeyResposnse responseKey = new AddKeyResposnse();
            if (!string.IsNullOrEmpty(Username) && !string.IsNullOrEmpty(Password))
            {
                dataContext = new DataContext();
                // An unknown user gives null here, so a random salt is used and validateUser then
                // finds no row, which ends in 401.
                string hashPass = hashPassword(Password, dataContext.getPassword(Username.ToLower()));
                var result = dataContext.validateUser(Username.ToLower(), hashPass);

                if (result != null)
                {
                    try
                    {
                        // Any exception while building the token ends in a 500 before anything is
                        // stored.
                        responseKey.Data = generateToken();
                    }
                    catch (Exception error)
                    {
                        responseKey.Status_Code = "500";
                        responseKey.Message = "Internal Server Error";
                        return responseKey;
                    }

                    responseKey.Status_Code = "200";
                    responseKey.Message = "Your Token Generated Successfully";
                    // The token is saved under Username as passed, not under the lowercased form
                    // used for both lookups.
                    dataContext.updateToken(Username, responseKey.Data);
                    return responseKey;
                }
                else //Invalid User
                {
                    responseKey = new AddKeyResposnse();
                    responseKey.Status_Code = "401";
                    responseKey.Message = "Unauthorize Access!!";
                    return responseKey;
                }
            }
            else
            {
                responseKey = new AddKeyResposnse();
                responseKey.Status_Code = "400";
                responseKey.Message = "Bad Request!!";
                return responseKey;
            }
        }

        public AddKeyResposnse addNewKey(string Token, string CustomerName)
        {
            dataContext = new DataContext();
            // Null means no user holds this token, which leads to the 401 branch.
            var user = dataContext.validateToken(Token);


            AddKeyResposnse responseKey = new AddKeyResposnse();
            if(user != null)
            {
                Keys newKey = new Keys();
                string key = generateKey();


                DateTime dateTime = DateTime.Now.Date;


                newKey.customer_name = CustomerName;
                newKey.license_key = key;
                // Local dates: the start is yesterday and the end is 365 days after today, so the
                // key spans 366 days.
                newKey.start_date = dateTime.AddDays(-1);
                newKey.end_date = dateTime.AddDays(365);
                newKey.status = "New Key";
                newKey.mac = "";
                newKey.software_name = "Valtetix Assessment";

                try
                {
                    dataContext.addKeyWithUser(newKey);
                    // Clearing the stamp after the insert makes each token yield one key. If this
                    // call throws, the inserted row stays while the caller gets 500 and no key.
                    dataContext.removeToken(user.UserName);
                }
                catch (Exception error)
                {
                    responseKey.Status_Code = "500";
                    responseKey.Message = "Internal Server Error";
                    return responseKey;
                }

                responseKey.Status_Code = "200";
                responseKey.Message = "Key Created Successfully!!";
                responseKey.Data = key;
                return responseKey;
            }
            else //Invalid User
            {
                responseKey = new AddKeyResposnse();
                responseKey.Status_Code = "401";
                responseKey.Message = "Unauthorize Access!!";
                return responseKey;
            }
        }
    }
}
