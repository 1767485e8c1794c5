/*
 * Re-indents JSON text by parsing it and serializing it with indentation; null stays null, and
 * text that fails JSON reading is returned unchanged.
 */
using Newtonsoft.Json;

namespace Comm.Net.Extensions;

internal static class StringExtension 
{
    public static string ToIndentedJsonStringAsync(this string content)
    {
        if (content == null)
        {
            return null;
        }
        
        try
        {
            var parsedJson = JsonConvert.DeserializeObject(content);
            return JsonConvert.SerializeObject(parsedJson, Formatting.Indented);
        }
        catch (JsonReaderException)
        {
            return content;
        }
    }
}
