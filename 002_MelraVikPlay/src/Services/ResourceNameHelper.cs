/*
 * Turns a resource URI or id into a flat file name: the last 50 characters of the decoded path,
 * with slashes changed to underscores and outer underscores trimmed. For example, "/a/b%20c.png"
 * becomes "a_b c.png".
 */
using System;
using System.IO;
using System.Net;

namespace MelraVik.Play.Services
{
    public static class ResourceNameHelper
    {
        public static string ResolveUriToFileName(string uri, string dataFolder)
        {
            var absoluteUri = new Uri(uri).AbsolutePath;
            var relativeFileName = FormatResourceName(WebUtility.UrlDecode(absoluteUri));
            return Path.Combine(dataFolder, relativeFileName);
        }

        public static string FormatResourceName(string resourceName)
        {
            var substrLen = Math.Min(50, resourceName.Length);
            return resourceName.Substring(resourceName.Length - substrLen, substrLen)
                .Replace("/", "_")
                .Trim('_');
        }
    }
}
