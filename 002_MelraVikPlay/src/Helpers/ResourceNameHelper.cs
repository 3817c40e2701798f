using System;
using System.IO;
using System.Net;

namespace MelraVik.Play.Helpers
{
    /// <summary>
    /// Converts an SFTP URI to a local file name. Keeps Play.Audio.cs focused on audio logic.
    /// </summary>
    public static class ResourceNameHelper
    {
        /// <summary>
        /// Extracts the last 50 chars of the decoded URI path, normalises separators,
        /// and combines with the data folder to give a full local file path.
        /// </summary>
        public static string ResolveUriToFileName(string uri, string dataFolder)
        {
            // new Uri throws UriFormatException for a relative or malformed string. Host and query
            // are ignored, so only the path decides the name.
            var uriObj        = new Uri(uri);
            // The path is decoded before trimming, so the 50-character limit counts decoded
            // characters.
            string resourceName = FormatResourceName(WebUtility.UrlDecode(uriObj.AbsolutePath));
            return Path.Combine(dataFolder, resourceName);
        }

        /// <summary>
        /// Trims to the last 50 chars, replaces '/' with '_' and trims leading and trailing '_'.
        /// Public so unit tests can call it directly without a live SFTP server.
        /// </summary>
        public static string FormatResourceName(string resourceName)
        {
            // "/sounds/a/b.wav" (15 chars) is kept whole, becomes "_sounds_a_b.wav", then
            // "sounds_a_b.wav". Paths that share their last 50 characters map to the same file.
            int length = Math.Min(50, resourceName.Length);
            return resourceName
                .Substring(resourceName.Length - length, length)
                .Replace("/", "_")
                .Trim('_');
        }
    }
}
