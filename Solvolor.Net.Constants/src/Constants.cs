/*
 * Holds shared compile-time constants: messaging and call-room settings, call state labels with
 * related timing values, audio codec and FFmpeg library paths, and the configuration file name.
 */
namespace Solvolor.Net.Constants
{
    /// <summary>
    /// Every member is a public const, so its value is copied into each assembly that uses it at
    /// compile time; changing one means rebuilding those assemblies too.
    /// </summary>
    public class SolvolorNet
    {
        #region SolvolorNet
        public const int MQTT_BROKER_KEEP_ALIVE_PERIOD = 10;
        public const string PLATFORM_NOT_SUPPORTED_MESSAGE = "This Platform is not Supported";
        public const string JANUS_WEB_SOCKET_URL = " wss://mjanus.chat.example/wss";
        public const string ROOM_ALREADY_EXIST_CODE = "486";
        #endregion
        #region SolvolorLib
        //ICE Handling
        public const string INIT_CALL_SUCCESS = "success";
        //api calls
        public const string LORDEZO = "https://api.staging.example/lordezo";
        public const string LORDEZO_AUDIO_PLUGIN = "audiobridge";
        public const string LORDEZO_VIDEO_PLUGIN = "videoroom";
        //call states
        public const string WAITING = "Waiting";
        /// <summary>
        /// Each call state has its own distinct string value, so states can be told apart by plain
        /// value equality.
        /// </summary>
        public const string CALLING = "Calling";
        public const string RINGING = "Ringing";
        public const string CONNECTING = "Connecting";
        public const string CONNECTED = "Connected";
        public const string ACCEPTED = "Accepted";
        public const string DISCONNECTED = "Disconnected";
        public const string DECLINED = "Declined";
        public const string BUSY = "Busy";
        public const string REMOVED = "Removed";
        public const string RECONNECTING = "Reconnecting";
        public const int RINGTON_TIME = 60;
        public const int BUSY_TIME = 5;

        public const string AUDIO_CODEC = "opus";
        public const int SUPPORTED_AUDIO_FORMAT = 0;
        /// <summary>
        /// Fixed absolute directory paths, one per platform, so a library installed anywhere else
        /// is not covered by these values.
        /// </summary>
        public const string FFMPEG_MAC_PATH = "/usr/local/opt/ffmpeg@4/lib";
        public const string FFMPEG_LINUX_PATH = "/usr/lib/x86_64-linux-gnu";

        #endregion
    }

    public class FileName
    {
        /// <summary>
        /// A bare file name with no directory, so where it resolves depends on the path it is
        /// combined with or the working directory.
        /// </summary>
        public const string CONFIGURATION_FILE = "config.yaml";
    }
}
