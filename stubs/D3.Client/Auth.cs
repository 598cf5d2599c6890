// Stand-in for the client library's login helper: the proof a challenge-response login sends.
using System.Security.Cryptography;
using System.Text;

namespace D3.Client
{
    public static class Auth
    {
        /// <summary>
        /// "&lt;response&gt;:&lt;hex SHA-256 of username:challenge:response&gt;", so the server can
        /// check it against the challenge it issued to that username.
        /// </summary>
        public static string ComputeProof(string username, string response, string challenge)
        {
            using (var sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(username + ":" + challenge + ":" + response));
                var hex = new StringBuilder(response + ":");
                foreach (byte b in hash)
                    hex.Append(b.ToString("x2"));
                return hex.ToString();
            }
        }
    }
}
