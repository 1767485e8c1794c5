/*
 * Turns JSON status messages from an MQTT broker into call and room events for the rest of the
 * app. ConnectToMqtt must run first: it builds a connection handler, hooks its callbacks, then
 * starts the connection and the topic subscription together. Each received message goes from
 * MQTT_MESSAGE_RECEIVED to ProcessMessage, which deserializes it to MqttStatus. For a Default
 * service, it either reports a new incoming room or, for the current RoomId, passes the
 * participant list through MakeDecisionBasedOnStatus to the Raise* methods. Callers set UserId,
 * PwaLinkId, RoomId and IsDeclined, and these are shared with the message callbacks; Disconnect
 * detaches and drops the handler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Alpha.Logging;
using Comm.Net.Extensions;
using Comm.Net.Models;
using MQTT.Client;
using Newtonsoft.Json;
using ReactiveUI;

namespace Comm.Net.Services;

public class MqttService : ReactiveObject
{
    #region Public properties

    /// <summary>
    /// Set by ConnectToMqtt and used as the bracketed prefix in every log line, so logs from
    /// several instances can be told apart.
    /// </summary>
    public string ServiceName { get; private set; }

    public int CallDirection { get; set; }

    /// <summary>
    /// Compared with each participant's user_id to find this user's own entry in a status message.
    /// </summary>
    public string UserId { get; set; }

    /// <summary>
    /// Compared with participants' link_id and added_by; an entry with this link id also counts as
    /// this user's own entry in the connected and busy checks.
    /// </summary>
    public string PwaLinkId { get; set; }

    public string Callee { get; set; }

    /// <summary>
    /// Selects the branch in ProcessMessage. Only Call skips all event handling.
    /// </summary>
    public ServiceType Type { get; private set; }

    /// <summary>
    /// Status messages whose room_id is not equal (ordinal, case-sensitive) to this value are
    /// dropped, except when they signal an incoming call.
    /// </summary>
    public string RoomId { get; set; }

    /// <summary>
    /// One-shot flag set by callers. It is reset to false when CallEndedByOthers or CallEnded is
    /// raised, so each set lets one of those events fire at most once.
    /// </summary>
    public bool IsDeclined { get; set; }


    /// <summary>
    /// Raises a ReactiveUI property change only when the value differs. IsIncomingCall keeps it at
    /// "waiting" or empty to detect the transition into Waiting.
    /// </summary>
    public string LastStatus
    {
        get => _lastStatus;
        set => this.RaiseAndSetIfChanged(ref _lastStatus, value);
    }

    #endregion

    #region Public events

    public event EventHandler<EventArgs> CallConnected;
    public event EventHandler<MqttStatus> CallEnded;
    public event EventHandler<EventArgs> CallEndedByOthers;
    public event EventHandler<string> GroupAvailable;
    public event EventHandler<bool?> OwnerAudioPrefUpdated;
    public event EventHandler<MqttStatus> RoomCreated;
    public event EventHandler<EventArgs> SelfConnected;
    public event EventHandler<MqttStatus> UserUpdated;
    /// <summary>
    /// Raised through RaiseCloseIncomingViewEvent in two cases: this user's entry is Busy, or the
    /// linked device's entry declined or disconnected while this user is not connected.
    /// </summary>
    public event EventHandler<EventArgs> LinkedMobileDeclined;

    #endregion

    #region Private properties

    /// <summary>
    /// Overwritten by every decoded message and reset to 0 on connect. In this class it is only
    /// logged.
    /// </summary>
    private int CallSequenceId { get; set; }

    private MqttConnectionHandler _mqttHandler;

    private string _lastStatus = string.Empty;


    #endregion

    #region Mqtt event callbacks

    /// <summary>
    /// Runs on the handler's message callback, so the 100 ms pause at the end delays that callback
    /// before it returns.
    /// </summary>
    private void ProcessMessage(MqttMessageReceiveEventArgs e)
    {
        string payload = Encoding.UTF8.GetString(e.Messages);

        Log.Information($"[{ServiceName}] Message received: {e.Topic}{Environment.NewLine}" +
                        $"{payload.ToIndentedJsonStringAsync()}", nameof(ProcessMessage));

        // JSON "null" gives null here and the message is ignored. Malformed JSON throws, and the
        // exception leaves the callback.
        var mqttStatus = JsonConvert.DeserializeObject<MqttStatus>(payload);
        if (mqttStatus == null)
            return;

        CallSequenceId = mqttStatus.sequence;

        Log.Information($"Processing [{ServiceName}] Sequence Id: {CallSequenceId}",
            nameof(ProcessMessage));

        switch (Type)
        {
            // A Call-type service records the sequence id and raises no events.
            case ServiceType.Call:

                break;

            case ServiceType.Default:
            default:

                // This runs before the RoomId filter, so an incoming call is reported for a room
                // this instance has not joined yet.
                if (IsIncomingCall(mqttStatus))
                {
                    Log.Information($"[{ServiceName}] Room created: {mqttStatus.room_id}", nameof(ProcessMessage));
                    RaiseRoomCreatedEvent(mqttStatus);
                }
                else
                {
                    if (RoomId != mqttStatus.room_id)
                        return;

                    // A status without a participants list carries no participant changes.
                    if (mqttStatus.participants is not null)
                    {
                        // Logging, decisions and UserUpdated run only when the list exists. A
                        // message with only a share URL skips all three.
                        PrintParticipantStatus(mqttStatus);
                        MakeDecisionBasedOnStatus(mqttStatus);
                        RaiseUserUpdatedEvent(mqttStatus);
                    }

                    // The literal string "null" is treated like a missing URL.
                    if (mqttStatus.group_share_url is not null && mqttStatus.group_share_url != "null")
                        RaiseGroupAvailableEvent(mqttStatus.group_share_url);
                }

                break;
        }

        //Adding some lag to pace the messages since we are using one socket to send and receive
        Thread.Sleep(100);

    }

    #endregion

    #region Mqtt connection initializations

    /// <summary>
    /// To connect to the Mqtt host
    /// </summary>
    public async Task ConnectToMqtt(MqttConfiguration mqttConfig, string serviceName, ServiceType type, bool isPersistence)
    {
        // Failures are logged and thrown again, so the returned task shows that the connection
        // failed.
        try
        {
            ServiceName = serviceName;
            Type = type;

            // Restart the sequence for the new connection.
            CallSequenceId = 0;
            _mqttHandler = new MqttConnectionHandler(mqttConfig);

            // Handlers are attached before the connection starts, so connect events and messages
            // that arrive early are not lost.
            _mqttHandler.MQTT_CONNECTED += MQTT_CONNECTED;
            _mqttHandler.MQTT_DISCONNECTED += MQTT_DISCONNECTED;
            _mqttHandler.MQTT_MESSAGE_RECEIVED += MQTT_MESSAGE_RECEIVED;

            // Connection setup and subscription run concurrently. If either fails, await rethrows
            // an exception from a faulted task into the catch below.
            await Task.WhenAll([
                InitializeMqttConnection(isPersistence),
                SubscribeAsync(mqttConfig.TopicPrefix)
            ]);
        }
        catch (Exception ex)
        {
            Log.Error($"[{serviceName}] There was an error while connecting to the mqtt",
                ex, nameof(ConnectToMqtt));
            throw;
        }
    }

    /// <summary>
    /// Does nothing if never connected. Otherwise it stops the handler, unhooks all three callbacks
    /// and clears the field, so a later ConnectToMqtt starts from a fresh handler.
    /// </summary>
    public async Task Disconnect()
    {
        Log.Information($"[{ServiceName}] Disconnecting from MQTT broker", nameof(Disconnect));
        if (_mqttHandler is null)
            return;

        await _mqttHandler?.Stop();

        if (_mqttHandler is not null)
        {
            _mqttHandler.MQTT_CONNECTED -= MQTT_CONNECTED;
            _mqttHandler.MQTT_DISCONNECTED -= MQTT_DISCONNECTED;
            _mqttHandler.MQTT_MESSAGE_RECEIVED -= MQTT_MESSAGE_RECEIVED;
        }

        _mqttHandler = null;
    }

    #endregion

    /// <summary>
    /// Uses the handler from the latest ConnectToMqtt. Before a connection or after Disconnect the
    /// field is null.
    /// </summary>
    public async void Publish(string topic, string data)
    {
        Log.Information($"[{ServiceName}] Publishing message: {topic}{Environment.NewLine}" +
                        $"{data.ToIndentedJsonStringAsync()}", nameof(Publish));

        await _mqttHandler.PublishMessageAsync(topic,data);
    }

    private async Task InitializeMqttConnection(bool isPersistence)
    {
        Log.Information($"[{ServiceName}] Initializing MQTT connection", nameof(InitializeMqttConnection));
        await _mqttHandler.InitializeMqttConnection(isPersistence);
    }

    private async Task SubscribeAsync(string topic)
    {
        Log.Information($"[{ServiceName}] Subscribing to the topic: {topic}", nameof(SubscribeAsync));
        await _mqttHandler.SubscribeAsync(topic);
    }

    #region Private methods

    private static void PrintParticipantStatus(MqttStatus mqttStatus)
    {
        foreach (var w in mqttStatus.participants)
        {
            Log.Information($"Participant => " +
                            $"(Room Id: {mqttStatus.room_id}), " +
                            $"(From User: {w.user_name}), " +
                            $"(Video: {w.video}), " +
                            $"(Screen Share: {w.screen_share}), " +
                            $"(Link Id: {w.link_id}), " +
                            $"(Status: {w.status}), " +
                            $"(CommChat Id: {w.user_id}), " +
                            $"(Web User Id: {w.web_user_id})", nameof(PrintParticipantStatus));
        }
    }

    /// <summary>
    /// Returns true only on the transition into Waiting. Example: LastStatus "" and this user's
    /// entry Waiting (not added by PwaLinkId) gives true and LastStatus "waiting". A second Waiting
    /// message gives false and LastStatus stays "waiting". A message without such an entry sets "",
    /// so a later Waiting counts again.
    /// </summary>
    private bool IsIncomingCall(MqttStatus mqttStatus)
    {
        var incomingParticipant =
            mqttStatus.participants?.FirstOrDefault(w => w.user_id == UserId &&
                                                        w.added_by != PwaLinkId &&
                                                        w.status.ToLower() == "Waiting".ToLower());
        // The filter above already requires Waiting, so a non-null match always passes the second
        // test here.
        if (LastStatus != "Waiting".ToLower() && incomingParticipant?.status?.ToLower() == "Waiting".ToLower())
        {
            LastStatus = incomingParticipant.status.ToLower();
            return true;
        }

        LastStatus = incomingParticipant?.status?.ToLower() ?? string.Empty;
        return false;
    }

    /// <summary>
    /// Applies several independent checks to one status, so one message can raise several events,
    /// in this order: close incoming view (busy), close incoming view (link), ended by others, call
    /// connected, call ended, self connected with audio preference.
    /// </summary>
    private void MakeDecisionBasedOnStatus(MqttStatus mqttStatus)
    {
        // Every entry not under this user id, including the linked device's entry when it uses
        // another user id.
        var othersParticipants = mqttStatus.participants
            .Where(w => w.user_id != UserId)
            .ToList();

        // This user's own connected entry, matched by user id or by link id.
        var connectedParticipant = mqttStatus.participants
            .FirstOrDefault(w => (w.user_id == UserId || w.link_id == PwaLinkId) && w.status.ToLower() == "Connected".ToLower());

        // The linked device's own entry ended while this user is not connected, so the incoming
        // view is closed.
        var linkParticipant = mqttStatus.participants.FirstOrDefault(w =>
            w.link_id == PwaLinkId && // if the call is from the mobile
            w.user_id != UserId &&
            (w.status.ToLower() == "Declined".ToLower() || w.status.ToLower() == "Disconnected".ToLower()));

        var theUserIdIsBusyParticipant =
            mqttStatus.participants.FirstOrDefault(w => (w.user_id == UserId || w.link_id == PwaLinkId) && w.status.ToLower() == "Busy".ToLower());

        if(theUserIdIsBusyParticipant is not null)
        {
            RaiseCloseIncomingViewEvent();
            Log.Information("The incoming UI is dropping due to my user ID being Busy", nameof(MakeDecisionBasedOnStatus));
        }

        // When the busy check also matched, LinkedMobileDeclined is raised twice for this message.
        if (linkParticipant is not null && connectedParticipant is null)
            RaiseCloseIncomingViewEvent();

        // Only this user's entry matched by user id counts here, not by link id.
        var declinedParticipant = mqttStatus.participants
            .FirstOrDefault(w => w.user_id == UserId &&
                            w.status.ToLower() == "Disconnected".ToLower());

        if (declinedParticipant is not null)
        {
            if (IsDeclined)
            {
                IsDeclined = false;
                RaiseCallEndedByOthersEvent();
            }
        }

        var connectedOthersParticipant = othersParticipants
            .FirstOrDefault(w => w.status.ToLower() == "Connected".ToLower());

        // Raised on every message that shows another connected participant, not only the first.
        if (connectedOthersParticipant is not null)
            RaiseCallConnectedEvent();

        // Always-on rooms never raise CallEnded from here.
        if (!mqttStatus.always_on)
        {
            // True when no other participant is still active. For example, two others with
            // "Declined" and "disconnected" give true; one "Connected" gives false.
            if (IsDeclineStatus(othersParticipants))
            {
                if (IsDeclined)
                {
                    IsDeclined = false;
                    RaiseCallEndedEvent(mqttStatus);
                }
            }
        }

        // Raised on every message where this user is connected, together with that entry's audio
        // preference, which may be null.
        if (connectedParticipant is not null)
        {
            RaiseSelfConnectedEvent();
            RaiseOwnerAudioPrefUpdatedEvent(connectedParticipant.owner_audio_pref);
        }
    }

    /// <summary>
    /// Compares statuses without regard to case. All returns true for an empty list, so a message
    /// listing only this user counts as all declined.
    /// </summary>
    private bool IsDeclineStatus(List<Participant> participants)
    {
        return participants
            .AsQueryable()
            .All(p => p.status.ToLower() == "Disconnected".ToLower() || p.status.ToLower() == "Declined".ToLower());
    }
    #endregion

    #region Mqtt event callbacks

    private void MQTT_CONNECTED(object sender, EventArgs e)
    {
        Log.Information($"[{ServiceName}] Connected to MQTT Broker", nameof(MQTT_CONNECTED));
    }

    private void MQTT_DISCONNECTED(object sender, DisconnectedEventArgs e)
    {
        Log.Warning($"[{ServiceName}] Disconnected from MQTT broker. Reason: {e.Reason}, Exception: {e.Exception}", nameof(MQTT_DISCONNECTED));
    }

    /// <summary>
    /// All message handling runs synchronously inside this broker callback.
    /// </summary>
    private void MQTT_MESSAGE_RECEIVED(object sender, MqttMessageReceiveEventArgs e)
    {
        ProcessMessage(e);
    }

    #endregion

    #region Events

    private void RaiseCallConnectedEvent()
    {
        CallConnected?.Invoke(this, EventArgs.Empty);
    }

    private void RaiseCallEndedEvent(MqttStatus status)
    {
        CallEnded?.Invoke(this, status);
    }

    private void RaiseCallEndedByOthersEvent()
    {
        CallEndedByOthers?.Invoke(this, EventArgs.Empty);
    }

    private void RaiseGroupAvailableEvent(string shareUrl)
    {
        GroupAvailable?.Invoke(this, shareUrl);
    }

    private void RaiseOwnerAudioPrefUpdatedEvent(bool? status)
    {
        OwnerAudioPrefUpdated?.Invoke(this, status);
    }

    private void RaiseRoomCreatedEvent(MqttStatus status)
    {
        RoomCreated?.Invoke(this, status);
    }

    private void RaiseSelfConnectedEvent()
    {
        SelfConnected?.Invoke(this, EventArgs.Empty);
    }

    private void RaiseUserUpdatedEvent(MqttStatus status)
    {
        UserUpdated?.Invoke(this, status);
    }

    /// <summary>
    /// The only place LinkedMobileDeclined is raised.
    /// </summary>
    private void RaiseCloseIncomingViewEvent()
    {
        LinkedMobileDeclined?.Invoke(this, EventArgs.Empty);
    }

    #endregion

    /// <summary>
    /// Default is 0. ProcessMessage treats any value other than Call the same way as Default.
    /// </summary>
    [System.ComponentModel.DefaultValue(Default)]
    public enum ServiceType : int
    {
        Default = 0,
        Call = 1
    }
}
