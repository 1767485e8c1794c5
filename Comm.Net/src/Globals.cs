using System.Collections.Generic;
using CSharp.WebRTC.Interfaces;
using MQTT.Client;

namespace Comm.Net
{
    /// <summary>
    /// Settings of the running program, filled at start-up (Program.Main) before any window or view
    /// model is made.
    /// </summary>
    public static class Globals
    {
        public const string AppName = "CommNet";

        /// <summary>Base URL of the Lordezo REST API, from appsettings.json.</summary>
        public static string LORDEZO { get; set; }

        /// <summary>Loopback TCP port on which the web app commands this program.</summary>
        public static int? Port { get; set; }

        /// <summary>STUN/TURN servers handed to the Janus integrations.</summary>
        public static List<RTCIceServer> IceServers { get; set; } = new List<RTCIceServer>();

        /// <summary>MQTT broker settings, from ./config.yaml by MqttConfigurationLoader at start-up.</summary>
        public static MqttConfiguration MqttConfiguration { get; set; }
    }
}
