/*
 * Contract for an audio call. It adds disposal, the selected input and output devices, the bridge
 * room and caller ids, and flags for the call's setup stages to the mute and talking flags of
 * IAudioStatus. Its methods update status, talking and mute state, subscribe to participants'
 * video, control the ringtone and track call duration.
 */
using Comm.Net.ViewModels;
using CSharp.WebRTC.Interfaces;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Comm.Net.Interfaces;

public interface IAudioCall : IAudioStatus, IDisposable
{
    string SelectedAudioInputDevice { get; set; }

    string SelectedAudioOutputDevice { get; set; }

    long AudioBridgeRoomId { get; set; }

    long Caller { get; set; }

    bool IsAudioMediaUp { get; set; }

    bool IsAudioWebRTCUp { get; set; }

    bool IsInAudioRoom { get; set; }

    bool IsAudioOfferSend { get; set; }

    int CallDirection { get; set; }

    Task UpdateStatus(string statusMessage);

    Task UpdateAudioTalking(long pubId, bool isTalking);

    void UpdateAudioMutedStatus(Participant[] participants);

    void SubscribeVideoFromParticipantList(List<long> participants);

    void SubscribeNewParticipant(NewPublisher publisher);

    void SubscribeVideo();

    Task UpdateAudioWebRTCUp(bool isWebRTCUp);

    Task UpdateVideoWebRTCUp(bool isWebRTCUp);

    /// <summary>
    /// PlayRingtoneAsync and StopRingtoneAsync return void despite their names, so callers cannot
    /// await them.
    /// </summary>
    void PlayRingtoneAsync();

    void StopRingtoneAsync();

    void StopRingtoneTimer();

    Task UpdateCallTime(string time);

    void StartCallDurationTimer();

    Task StartCallDurationCalculator();
}
