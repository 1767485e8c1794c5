/*
 * MQTT broker connection settings; each value-type field is nullable, so a default instance leaves
 * all of them unset.
 */
using System;

namespace Comm.Net.Configuration
{
    public class MqttConfig
    {
        public string BrokerAddress { get; set; }
        public long? BrokerPort { get; set; }
        public Guid? ClientId { get; set; }
        public long? BrokerKeepAlivePeriod { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public bool? IsMqttSecure { get; set; }
        public long? QosLevel { get; set; }
    }
}
