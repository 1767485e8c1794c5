// Stand-in for MQTTnet 3.x's MQTTnet.Client.Options calls that MQTTnet 5's builder lacks (not served):
// WithWebSocketServer(string, ...) and WithTls() on MQTTnet 5's MqttClientOptionsBuilder. As in 3.x, a URI
// without scheme gets ws:// or, with TLS, wss://, and the protocol is MQTT 3.1.1.
using System;
using System.Runtime.CompilerServices;
using MQTTnet.Formatter;

namespace MQTTnet.Client.Options
{
    /// <summary>Extra WebSocket settings of the 3.x call (callers pass null).</summary>
    public class MqttClientOptionsBuilderWebSocketParameters
    {
    }

    public static class MqttClientOptionsBuilderExtensions
    {
        private class WebSocketTarget
        {
            public string Uri;
            public bool Tls;
        }

        private static readonly ConditionalWeakTable<MqttClientOptionsBuilder, WebSocketTarget> Targets = new();

        public static MqttClientOptionsBuilder WithWebSocketServer(this MqttClientOptionsBuilder builder, string uri,
            MqttClientOptionsBuilderWebSocketParameters parameters = null)
        {
            var target = Targets.GetOrCreateValue(builder);
            target.Uri = uri;
            builder.WithProtocolVersion(MqttProtocolVersion.V311);
            return ApplyUri(builder, target);
        }

        public static MqttClientOptionsBuilder WithTls(this MqttClientOptionsBuilder builder)
        {
            var target = Targets.GetOrCreateValue(builder);
            target.Tls = true;
            builder.WithTlsOptions(o => o.UseTls());
            return target.Uri == null ? builder : ApplyUri(builder, target);
        }

        private static MqttClientOptionsBuilder ApplyUri(MqttClientOptionsBuilder builder, WebSocketTarget target)
        {
            var uri = target.Uri;
            if (!uri.StartsWith("ws://", StringComparison.OrdinalIgnoreCase) &&
                !uri.StartsWith("wss://", StringComparison.OrdinalIgnoreCase))
            {
                uri = (target.Tls ? "wss://" : "ws://") + uri;
            }
            return builder.WithWebSocketServer(o => o.WithUri(uri));
        }
    }
}
