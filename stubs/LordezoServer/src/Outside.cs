// Part of LordezoServer, the stand-in for the product's Lordezo backend: its two outside services,
// Janus (rooms made and destroyed through the HTTP API) and the MQTT broker (room status).
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using MQTTnet;
using MQTTnet.Protocol;

namespace LordezoServer;

public class Janus(string url)
{
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(10) };

    private async Task<JsonNode> Call(string path, JsonObject message)
    {
        message["transaction"] = Guid.NewGuid().ToString("N");
        var response = await _http.PostAsJsonAsync(url + path, message);
        var reply = JsonNode.Parse(await response.Content.ReadAsStringAsync());
        return (string)reply?["janus"] == "success" ? reply : throw new Fail(502, $"Janus: {reply?["error"]?["reason"]}");
    }

    /// <summary>
    /// Sends one plugin request (create, destroy) in a session of its own and answers the room it names.
    /// </summary>
    public async Task<long> Request(string plugin, JsonObject body)
    {
        long session = (long)(await Call("", new JsonObject { ["janus"] = "create" }))["data"]["id"];
        try
        {
            long handle = (long)(await Call($"/{session}", new JsonObject { ["janus"] = "attach", ["plugin"] = plugin }))["data"]["id"];
            var data = (await Call($"/{session}/{handle}", new JsonObject { ["janus"] = "message", ["body"] = body }))["plugindata"]["data"];
            return data["error"] == null ? (long)data["room"] : throw new Fail(502, $"Janus {plugin}: {data["error"]}");
        }
        finally
        {
            await Call($"/{session}", new JsonObject { ["janus"] = "destroy" });
        }
    }
}

public class Broker(Settings settings, ILogger log)
{
    private readonly IMqttClient _client = new MqttClientFactory().CreateMqttClient();
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>
    /// Publishes in order, connecting (again) first when needed; a broker that is down is logged, the
    /// REST call itself still succeeds.
    /// </summary>
    public async Task Publish(IEnumerable<(string Topic, string Json)> messages)
    {
        await _gate.WaitAsync();
        try
        {
            if (!_client.IsConnected)
            {
                await _client.ConnectAsync(new MqttClientOptionsBuilder().WithTcpServer(settings.MqttHost, settings.MqttPort)
                    .WithClientId("lordezo-stand-in-" + Environment.ProcessId).Build());
            }
            foreach (var (topic, json) in messages)
            {
                await _client.PublishStringAsync(topic, json, MqttQualityOfServiceLevel.AtLeastOnce);
            }
        }
        catch (Exception e)
        {
            log.LogWarning("MQTT publish failed: {Error}", e.Message);
        }
        finally
        {
            _gate.Release();
        }
    }
}
