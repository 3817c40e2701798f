/*
 * Returns the SHA-256 digest of a string's UTF-8 bytes as 64 lowercase hex characters, two per
 * byte.
 */
using System.Security.Cryptography;
using System.Text;

namespace MelraVik.Play.Helpers
{
    public static class HashHelper
    {
        public static string ComputeSha256(string input)
        {
            using (var sha256 = SHA256.Create())
            {
                var inputBytes = Encoding.UTF8.GetBytes(input);
                var hashBytes = sha256.ComputeHash(inputBytes);

                var sb = new StringBuilder(hashBytes.Length * 2);
                foreach (var b in hashBytes)
                {
                    // x2 pads each byte to two digits, e.g. 10 becomes 0a.
                    sb.AppendFormat("{0:x2}", b);
                }

                return sb.ToString();
            }
        }
    }
}
