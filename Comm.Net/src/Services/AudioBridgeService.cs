/*
 * Wraps one audio-bridge integration object over a Janus transport, client and session, and
 * re-raises its events under this service's own event names, with this service as sender. Callers
 * must follow a fixed order: Init stores the connection objects, InitAudioInitegration builds the
 * integration, subscribes to it, hands it those objects and attaches the plugin, PluginReady
 * records the room id, and JoinToAudioRoom joins that room. EndCall unsubscribes and disposes the
 * integration and sets the field back to null. Until InitAudioInitegration runs, and again after
 * EndCall, only Leave, Mute and EndCall tolerate the null integration; the other forwarding
 * methods dereference it directly.
 */
using Alpha.Logging;
using CSharp.Janus.Audio.CrossPlatform.Integration;
using CSharp.WebRTC.Interfaces;
using Sharp.Janus.Client;
using Sharp.Janus.Client.AbstractClasses;
using Sharp.Janus.Client.Integration;
using Sharp.Janus.Client.Plugins;
using Sharp.Janus.Client.ResponseRequest;
using SIPSorceryMedia.Abstractions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace Comm.Net.Services
{
    public class AudioBridgeService
    {
        /// <summary>
        /// The single active integration; replaced on each InitAudioInitegration call and reset to
        /// null by EndCall.
        /// </summary>
        JanusAudioBridgePluginIntegration _audio_integration;
        /// <summary>
        /// These three are only stored by Init and read by InitAudioInitegration, so Init must be
        /// called first or nulls are passed on.
        /// </summary>
        JanusTransport _web_socket_transport;
        JanusClient _janusClient;
        JanusSession _janusSession;
        /// <summary>
        /// Each public event is raised from the matching private handler below, forwarding the
        /// integration's argument unchanged.
        /// </summary>
        public event EventHandler<AudioBridgeEventMessage> AUDIO_ROOM_JOINED_EVENT;
        public event EventHandler<AudioBridgeEventMessage> AUDIO_JOIN_SUCCESS_EVENT;
        public event EventHandler<AudioBridgeTalkingEventMessage> AUDIO_TALKING_EVENT;
        public event EventHandler<AudioBridgeMutedEventMessage> AUDIO_MUTED_EVENT;
        public event EventHandler<JoinEventArgs> AUDIO_WEB_RTC_UP;
        public event EventHandler<AudioBridgeEventMessage> AUDIO_MEDIA_RECEIVING_STATUS;
        public event EventHandler<AudioErrorEventMessage> ON_AUDIO_SOURCE_ERROR;
        public event EventHandler<AudioErrorEventMessage> ON_AUDIO_SINK_ERROR;

        /// <summary>
        /// Set by PluginReady; read by JoinToAudioRoom, which joins room 0 if PluginReady never
        /// ran, and by GetMessage for the 486 text.
        /// </summary>
        public long AudioBridgeRoomId { get; set; }
        public void Init(JanusTransport socket_transport, JanusClient janusClient, JanusSession janusSession)
        {
            _web_socket_transport = socket_transport;
            _janusClient = janusClient;
            _janusSession = janusSession;
        }
        /// <summary>
        /// Handlers are subscribed before Init and AttachAudioBridgePlugin are called, so they are
        /// in place before the attach request starts.
        /// </summary>
        public void InitAudioInitegration(List<RTCIceServer> ice_servers, string audioInputDevice, string audioOutputDevice)
        {
            _audio_integration = new AudioBridgeCrossPlatformIntegration(ice_servers);
            _audio_integration.AudioInputName = audioInputDevice;
            _audio_integration.AudioOutputName = audioOutputDevice;
            _audio_integration.WEB_RTC_UP += _audio_integration_WEB_RTC_UP;
            _audio_integration.JOIN_SUCCESS_EVENT += _audio_integration_JOIN_SUCCESS_EVENT;
            _audio_integration.TALKING_EVENT += _audio_integration_TALKING_EVENT;
            _audio_integration.AUDIO_MUTED_EVENT += _audio_integration_AUDIO_MUTED_EVENT;
            _audio_integration.MEDIA_RECEIVING_STATUS += _audio_integration_MEDIA_RECEIVING_STATUS;
            _audio_integration.ROOM_JOINED_EVENT += _audio_integration_ROOM_JOINED_EVENT;
            _audio_integration.HANG_UP += _audio_integration_HANG_UP;
            _audio_integration.JANUS_EXCEPTION_OCCURED += _audio_integration_JANUS_EXCEPTION_OCCURED;
            _audio_integration.JANUS_SERVER_DOWN += _audio_integration_JANUS_SERVER_DOWN;
            _audio_integration.ON_AUDIO_SOURCE_ERROR += _audio_integration_ON_AUDIO_SOURCE_ERROR;
            _audio_integration.ON_AUDIO_SINK_ERROR += _audio_integration_ON_AUDIO_SINK_ERROR;
            // Passes the objects stored by Init; this must come after construction and before
            // attaching the plugin.
            _audio_integration.Init(_web_socket_transport, _janusClient, _janusSession);
            Log.Information("Attaching Audio Bridge Plugin.", "InitAudioInitegration");
            _audio_integration.AttachAudioBridgePlugin();
        }

        /// <summary>
        /// Only roomId is used here; caller and isAudioMuted are accepted but not read, and the
        /// room id is stored before the integration is told the plugin is ready.
        /// </summary>
        public void PluginReady(object sender, JanusBaseResponse e, long roomId, long caller, bool isAudioMuted)
        {
            AudioBridgeRoomId = roomId;
            _audio_integration.PluginReady(sender, e);
            
        }

        /// <summary>
        /// IsCallAccepted is set before Join; the caller id serves as both the numeric id and the
        /// display string, so caller 1234 joins as "1234".
        /// </summary>
        public void JoinToAudioRoom(long caller,bool isAudioMuted)
        {
            _audio_integration.IsCallAccepted = true;
            _audio_integration.Join(caller, caller.ToString(), AudioBridgeRoomId, isAudioMuted);
        }

        /// <summary>
        /// Overwrites the device names given to InitAudioInitegration with the current ones before
        /// the offer is sent.
        /// </summary>
        public async Task SendOffer(string audioInputDevice, string audioOutputDevice)
        {
            _audio_integration.AudioInputName = audioInputDevice;
            _audio_integration.AudioOutputName = audioOutputDevice;
            await _audio_integration.SendOffer();
        }
        /// <summary>
        /// Only sets the integration's flag; it returns nothing despite its name.
        /// </summary>
        public void IsMediaReady()
        {
            _audio_integration.IsMediaReady = true;
        }

        /// <summary>
        /// Being async void, callers cannot await the device change, and an exception from it is
        /// not returned through a Task.
        /// </summary>
        public async void ChangeAudioOutputDevice(string audioOutput)
        {
            await _audio_integration.ChangeAudioOutputDevice(audioOutput);
        }

        public async void ChangeAudioInputDevice(string audioInput)
        {
            await _audio_integration.ChangeAudioInputDevice(audioInput);
        }
        
        #region Event Handling
        /// <summary>
        /// Each relay handler swaps the integration as sender for this service; the server-down,
        /// hang-up and exception handlers are only logged and have no public event.
        /// </summary>
        private void _audio_integration_ROOM_JOINED_EVENT(object sender, AudioBridgeEventMessage e)
        {
            AUDIO_ROOM_JOINED_EVENT?.Invoke(this, e);
        }

        private void _audio_integration_JANUS_SERVER_DOWN(object sender, JanusError e)
        {
            Log.Information($"Janus Server Down.", "_audio_integration_JANUS_SERVER_DOWN");
        }

        private void _audio_integration_JOIN_SUCCESS_EVENT(object sender, AudioBridgeEventMessage e)
        {
            AUDIO_JOIN_SUCCESS_EVENT?.Invoke(this, e);
        }

        private void _audio_integration_TALKING_EVENT(object sender, AudioBridgeTalkingEventMessage e)
        {
            AUDIO_TALKING_EVENT?.Invoke(this, e);
        }

        private void _audio_integration_AUDIO_MUTED_EVENT(object sender, AudioBridgeMutedEventMessage e)
        {
            AUDIO_MUTED_EVENT?.Invoke(this, e);
        }

        private void _audio_integration_WEB_RTC_UP(object sender, JoinEventArgs e)
        {
            AUDIO_WEB_RTC_UP?.Invoke(this, e);
        }

        private void _audio_integration_MEDIA_RECEIVING_STATUS(object sender, AudioBridgeEventMessage e)
        {
            AUDIO_MEDIA_RECEIVING_STATUS?.Invoke(this, e);
        }

        private void _audio_integration_ON_AUDIO_SINK_ERROR(object sender, AudioErrorEventMessage e)
        {
            ON_AUDIO_SINK_ERROR?.Invoke(this, e);
        }

        private void _audio_integration_ON_AUDIO_SOURCE_ERROR(object sender, AudioErrorEventMessage e)
        {
            ON_AUDIO_SOURCE_ERROR?.Invoke(this, e);
        }

        private void _audio_integration_HANG_UP(object sender, AudioBridgeEventMessage e)
        {
            Log.Information($"Audio Bridge Call Hang Up.", "_audio_integration_HANG_UP");
        }

        private void _audio_integration_JANUS_EXCEPTION_OCCURED(object sender, AudioBridgeEventMessage e)
        {
            var message = GetMessage(e);
            Log.Information($"{message}", "_audio_integration_JANUS_EXCEPTION_OCCURED");
        }

        /// <summary>
        /// Error code 486 gets a short room-exists message. Any other code, including a null
        /// plugindata or data, which makes the comparison null != "486", gets the full detail text.
        /// For example, code "486" in room 42 yields "Room 42 already Exist.".
        /// </summary>
        private string GetMessage(AudioBridgeEventMessage e)
        {
            string message = string.Empty;
            if (e.plugindata?.data?.error_code != "486")
            {
                message = $"Exception Message: {e.ExceptionMessage} {Environment.NewLine}Error Code: {e.plugindata?.data?.error_code} -> {e.plugindata?.data?.error} {Environment.NewLine}{e.JanusMessage}";
            }
            else
            {
                 message = $"Room {AudioBridgeRoomId} already Exist.";

            }
            return message;
        }
        #endregion
        public void CreateRoom(long roomId)
        {
            _audio_integration.CreateRoom(roomId);
        }

        /// <summary>
        /// Leave and Mute use null-conditional calls, so they do nothing when no integration
        /// exists.
        /// </summary>
        public void Leave()
        {
            _audio_integration?.Leave();
        }

        public void Mute(bool isMuted)
        {
            _audio_integration?.Mute(isMuted);
        }

        /// <summary>
        /// Handlers are removed before Dispose so nothing is relayed while tearing down; nulling
        /// the field makes a second EndCall a no-op and lets InitAudioInitegration start over.
        /// </summary>
        public async Task EndCall()
        {
            if (_audio_integration != null)
            {
                RemoveEventHandlers();
                await _audio_integration.Dispose();
                _audio_integration = null;
            }
        }

        /// <summary>
        /// Must mirror the eleven subscriptions in InitAudioInitegration; a handler added there
        /// needs a matching removal here.
        /// </summary>
        private void RemoveEventHandlers()
        {
            _audio_integration.WEB_RTC_UP -= _audio_integration_WEB_RTC_UP;
            _audio_integration.JOIN_SUCCESS_EVENT -= _audio_integration_JOIN_SUCCESS_EVENT;
            _audio_integration.TALKING_EVENT -= _audio_integration_TALKING_EVENT;
            _audio_integration.AUDIO_MUTED_EVENT -= _audio_integration_AUDIO_MUTED_EVENT;
            _audio_integration.MEDIA_RECEIVING_STATUS -= _audio_integration_MEDIA_RECEIVING_STATUS;
            _audio_integration.ROOM_JOINED_EVENT -= _audio_integration_ROOM_JOINED_EVENT;
            _audio_integration.HANG_UP -= _audio_integration_HANG_UP;
            _audio_integration.JANUS_EXCEPTION_OCCURED -= _audio_integration_JANUS_EXCEPTION_OCCURED;
            _audio_integration.JANUS_SERVER_DOWN -= _audio_integration_JANUS_SERVER_DOWN;
            _audio_integration.ON_AUDIO_SOURCE_ERROR -= _audio_integration_ON_AUDIO_SOURCE_ERROR;
            _audio_integration.ON_AUDIO_SINK_ERROR -= _audio_integration_ON_AUDIO_SINK_ERROR;
        }
    }
}
