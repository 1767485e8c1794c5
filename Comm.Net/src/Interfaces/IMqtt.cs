/*
 * Contract for the messaging side of a call. It exposes the local user id, the call direction, the
 * media and WebRTC flags and the created room. Its methods start Janus, join the room, update
 * callee, status and call time, handle the ringtone and end the call.
 */
using Lordezo.Wrapper.Models;
using Comm.Net.Models;
using System;
using System.Threading.Tasks;

namespace Comm.Net.Interfaces;

public interface IMqtt : IDisposable
{
    string MyUserId { get; }

    int CallDirection { get; set; }

    string IsLordezoCallInitiated { get; }

    bool IsAudioMediaUp { get; set; }

    bool IsAudioWebRTCUp { get; set; }

    CreateRoomResponse RoomResponse { get; set; }

    void InitiateJanus();

    void JoinToRoom();

    void UpdateUserDetails(Participant p);

    Task UpdateCallee(string callees);

    Task UpdateStatus(string statusMessage);

    Task UpdateCallTime(string time);

    Task UpdateStatusViaMQTT(string status);

    void StartCallDurationTimer();

    void PlayRington();

    void StopRington();

    Task EndCall();

    void UpdateRoomId();
}
