/*
 * Holds the broker connection settings as plain settable properties that the loader fills from
 * YAML; any property left unset keeps its type's default, so Port and BrokerKeepAlivePeriod start
 * at zero.
 */
using MQTTnet.Protocol;

namespace MQTT.Client
{
    public class MqttConfiguration
    {
        public string Url { get; set; }
        public long Port { get; set; }
        public string ServerPath { get; set; }
        public string User { get; set; }
        public string Password { get; set; }
        public string MqttClient { get; set; }
        public string mqttCeClient { get; set; }
        public bool Ssl { get; set; }
        public bool Websocket { get; set; }
        public string TopicPrefix { get; set; }
        public MqttQualityOfServiceLevel QosLevel { get; set; }
        public bool IsTcp { get; set; }
        public ushort BrokerKeepAlivePeriod { get; set; }
    }
}
