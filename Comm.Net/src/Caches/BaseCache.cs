/*
 * Maps URLs to files in per-name cache folders under a settable root directory. Each cached file
 * is named with the MD5 hex digest of its URL. Derived caches pass their own folder name on every
 * call. If the default user-profile root is not wanted, Init must run before any lookup.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Alpha.Logging;

namespace Comm.Net.Caches
{
    internal class BaseCache
    {
        private static string _rootDirectory = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

        public static void Init(string rootDirectory)
        {
            _rootDirectory = rootDirectory;
        }

        internal static void Delete(string url, string name)
        {
            File.Delete(Path.Combine(GetRootCacheFolder(name), CreateMD5(url)));
        }

        internal static bool Exists(string url, string name)
        {
            return File.Exists(Path.Combine(GetRootCacheFolder(name), CreateMD5(url)));
        }

        internal static string GetFilePath(string url, string name)
        {
            return Path.Combine(GetRootCacheFolder(name), CreateMD5(url));
        }

        /// <summary>
        /// Creates the folder on first use, so callers never need to check for it; for example, the
        /// name "ProfilePicture" gives root/Caches/ProfilePicture.
        /// </summary>
        private static string GetRootCacheFolder(string name)
        {
            var rootCacheFolder = Path.Combine(_rootDirectory, "Caches", name);

            if (!Directory.Exists(rootCacheFolder))
            {
                Directory.CreateDirectory(rootCacheFolder);
                Log.Information($"Created cache directory '{rootCacheFolder}'", nameof(GetRootCacheFolder));
            }

            return rootCacheFolder;
        }

        private static string CreateMD5(string input)
        {
            using (var md5 = MD5.Create())
            {
                var inputBytes = Encoding.ASCII.GetBytes(input);
                var hashBytes = md5.ComputeHash(inputBytes);
                // BitConverter gives uppercase byte pairs joined by dashes; removing the dashes
                // leaves a 32-character name of any URL's length, so characters such as '/' never
                // reach the file system.
                return BitConverter.ToString(hashBytes).Replace("-", "");
            }
        }
    }
}
