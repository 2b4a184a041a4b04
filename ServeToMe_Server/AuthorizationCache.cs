using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace ServeToMe_Server
{
    public static class AuthorizationCache
    {
        /// <summary>
        /// The realm of the server's HTTP digest authentication.
        /// </summary>
        public const string Realm = "ServeToMe";

        /// <summary>
        /// The digest HA1: lower-case hex MD5 of username:realm:password.
        /// </summary>
        public static string HA1String(string username, string password)
        {
            using (MD5 md5 = MD5.Create())
            {
                byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(username + ":" + Realm + ":" + password));
                return string.Concat(hash.Select(b => b.ToString("x2")));
            }
        }
    }
}
