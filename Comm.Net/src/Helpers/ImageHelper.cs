/*
 * Supplies profile bitmaps in two ways: a default avatar loaded from Assets/Images beside the
 * executing assembly and kept in a static field after the first call, and images downloaded from a
 * URL. Callers of the download must handle a null result, which is returned when the request
 * fails.
 */
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using Alpha.Logging;
using Avalonia.Media.Imaging;

namespace Comm.Net.Helpers
{
    public static class ImageHelper
    {
        private static Bitmap _placeholderImage;
        
        public static Bitmap GetProfileImagePlaceHolder()
        {
            if (null == _placeholderImage)
            {
                string path = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Assets", "Images",
                    "avatar_default.png");
                _placeholderImage = new Bitmap(path);
            }

            return _placeholderImage;
        }
        
        public static async Task<Bitmap> LoadFromUrl(string url)
        {
            using (HttpClient httpClient = new HttpClient())
            {
                try
                {
                    HttpResponseMessage response = await httpClient.GetAsync(url);
                    // A non-success status throws HttpRequestException, so it ends in the same
                    // logged null result as a network failure.
                    response.EnsureSuccessStatusCode();

                    byte[] data = await response.Content.ReadAsByteArrayAsync();
                    return new Bitmap(new MemoryStream(data));
                }
                catch (HttpRequestException ex)
                {
                    Log.Error($"An error occurred while downloading image '{url}' : {ex}");
                }
            }

            return null;
        }
    }
}
