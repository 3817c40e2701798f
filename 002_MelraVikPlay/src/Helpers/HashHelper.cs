/*
 * Turns a string into its SHA-256 digest written as 64 lowercase hex characters, hashing the UTF-8
 * bytes so equal text always gives the same value; LegacySpeechEngine uses it to name cache files.
 */
using System.Security.Cryptography;
using System.Text;

namespace MelraVik.Play.Helpers
{
    /// <summary>
    /// Статический класс с вспомогательными методами для работы с хэшами.
    /// </summary>
    public static class HashHelper
    {
        /// <summary>
        /// Генерирует хеш SHA256 для указанной строки.
        /// </summary>
        /// <param name="input">Строка, для которой нужно сгенерировать хэш.</param>
        /// <returns>Хэш строки.</returns>
        public static string ComputeSha256(string input)
        {
            using (var sha256 = SHA256.Create())
            {
                // A null input makes Encoding.UTF8.GetBytes throw ArgumentNullException.
                var bytes = Encoding.UTF8.GetBytes(input);
                var hash = sha256.ComputeHash(bytes);
                // Результат — 64 hex-символа в нижнем регистре
                var builder = new StringBuilder(hash.Length * 2);

                foreach (var b in hash)
                {
                    // x2 — две шестнадцатеричные цифры
                    builder.AppendFormat("{0:x2}", b);
                }

                return builder.ToString();
            }
        }
    }
}
