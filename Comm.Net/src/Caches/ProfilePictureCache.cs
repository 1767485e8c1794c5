/*
 * Stores and loads profile-picture bitmaps on disk in the "ProfilePicture" cache folder, keyed by
 * the URL they came from. Both methods log any exception and return null instead of throwing it.
 */
using System;
using Alpha.Logging;
using Avalonia.Media.Imaging;

namespace Comm.Net.Caches
{
    internal class ProfilePictureCache : BaseCache
    {
        static ProfilePictureCache()
        {
            Name = "ProfilePicture";
        }

        public static string Name { get; }

        public static Bitmap Get(string url)
        {
            try
            {
                if (Exists(url, Name))
                {
                    return new Bitmap(GetFilePath(url, Name));
                }
            }
            catch (Exception ex)
            {
                Log.Error($"Error while getting cached file for '{url}'.", ex, nameof(Get));
            }

            // Null means either that no file is cached or that loading it failed, and callers
            // cannot tell which.
            return default(Bitmap);
        }

        public static string Save(string url, Bitmap file)
        {
            try
            {
                // Any older file for the same URL is removed first, so the new bitmap replaces it.
                if (Exists(url, Name))
                {
                    Delete(url, Name);
                }

                var filePath = GetFilePath(url, Name);
                file.Save(filePath);
                Log.Information($"File cache created for '{url}'", nameof(Save));

                return filePath;
            }
            catch (Exception ex)
            {
                Log.Error($"Error while saving cached file for '{url}'.", ex, nameof(Save));
                return default;
            }
        }
    }
}
