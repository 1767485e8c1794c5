using Lordezo.Wrapper.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Comm.Net.Relay;

public class RelayMessage
{
    public string MessageType { get; set; }
    public MessageData[] Payloads { get; set; }
    public string[] Receivers { get; set; }
    public long Timestamp { get; set; }
    public string MessageId { get; set; }
    public string SenderId { get; set; }
    public long Ttl { get; set; }
    public long Priority { get; set; }

    /// <summary>
    /// This property is to indicate within the PublishAsync
    /// that we should not publish the message to the server side
    /// but only for the incoming messages.
    /// </summary>
    public bool IgnorePublish { get; set; }

    /// <summary>
    /// A new settings object is built on every access. Names become camel case, attribute-specified
    /// names stay as written, and null members are left out of the JSON.
    /// </summary>
    private JsonSerializerSettings SerializerSettings => new JsonSerializerSettings()
    {
        ContractResolver = new DefaultContractResolver
        {
            NamingStrategy = new CamelCaseNamingStrategy
            {
                OverrideSpecifiedNames = false
            }
        },
        NullValueHandling = NullValueHandling.Ignore
    };

    public string ToJsonString()
    {
        return JsonConvert.SerializeObject(this, SerializerSettings);
    }
}
