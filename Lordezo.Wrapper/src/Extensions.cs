using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace Lordezo.Wrapper
{
    /// <summary>
    /// LordezoSDK extension methods.
    /// </summary>
    public static class Extensions
    {
        /// <summary>
        /// Serialize the object to json and convert it to
        /// System.Net.Http.StringContent with media type Json.
        /// </summary>
        /// <param name="o">The source object</param>
        /// <returns>StringContent of the serialized object</returns>
        public static StringContent ToStringContent(this object o)
        {
            // Serializes with Newtonsoft's default settings, so property names follow the object's
            // own names or its JsonProperty attributes, and null members are written as null.
            return new StringContent(JsonConvert.SerializeObject(o), Encoding.UTF8, "application/json");
        }

        /// <summary>
        /// Shortcut for parsing HttpContent to indented JSON string.
        /// </summary>
        /// <param name="content"></param>
        /// <returns></returns>
        public static async Task<string> ToIndentedJsonStringAsync(this HttpContent content)
        {
            if (content == null)
            {
                return null;
            }

            string formattedContent;
            try
            {
                // A body that is not JSON throws JsonReaderException here and falls back to the
                // raw text below; valid JSON is re-indented, so key order is kept but whitespace
                // is not.
                object parsedJson = JsonConvert.DeserializeObject(await content.ReadAsStringAsync());
                formattedContent = JsonConvert.SerializeObject(parsedJson, Formatting.Indented);
            }
            catch (JsonReaderException)
            {
                // Reading the content a second time relies on the content being buffered by the
                // earlier read.
                formattedContent = await content.ReadAsStringAsync();
            }

            return formattedContent;
        }
    }
}
