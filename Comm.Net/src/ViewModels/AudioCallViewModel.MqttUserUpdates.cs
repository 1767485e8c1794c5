/*
 * Reacts to room-status updates from MQTT while a call is active, turning the payload's
 * participant list into the call grid and call state. The handler holds _semaphore for its whole
 * run, so updates are processed one at a time, and it ignores payloads for another room.
 * FilterParticipants keeps one entry per link id, using GetParticipant to prefer Connected, then
 * Ringing, then Waiting entries. It also records every link id it sees in
 * _participantShouldBeInGrid, which RemoveNonMatchingLinkIds later uses to drop stale tiles on the
 * UI thread. The handler then updates the audio preference, screen-share permission, video mode,
 * busy handling and the names sent in IncomingCallUsersMessage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Threading;
using Lordezo.Wrapper;
using Lordezo.Wrapper.Models;
using Lordezo.Wrapper.Services;
using Comm.Net.Helpers;
using Comm.Net.Interfaces;
using Comm.Net.Messages;
using Comm.Net.Models;
using Comm.Net.Services;
using CommunityToolkit.Mvvm.Messaging;
using Alpha.Logging;
using FuzzySharp;
using Microsoft.Extensions.Configuration;
using MQTTnet.Protocol;
using SIPSorceryMedia.FFmpeg;
using ReactiveUI;

namespace Comm.Net.ViewModels
{
    public partial class AudioCallViewModel : ViewModelBase,
        IVideoCall,
        IAudioCall,
        IAudioStatus,
        IDisposable,
        IRecipient<OpenSettingsMessage>,
        IRecipient<IncomingCallMessage>,
        IRecipient<ScreenConfigMessage>
    {
        /// <summary>
        /// This is used when a MQTT message is sent from the subsreciber side. In this case theresponse is a list (for now).
        /// </summary>
        /// <param name="sender">sender object</param>
        /// <param name="e">model</param>
        private async void CallMqtt_UserUpdated(object sender, MqttStatus? e)
        {
            await _semaphore.WaitAsync(); // Ensure that only one thread can enter this method at a time
            try
            {
                // Runs only during a call. When no room is known yet, any room id is accepted;
                // otherwise payloads for other rooms are ignored.
                if (IsInACall && (RoomResponse == null || RoomResponse.RoomId == e.room_id))
                {
                    // An empty participant list ends the call. The early return still passes
                    // through finally, so the semaphore is released.
                    if (e.participants.Count == 0)
                    {
                        await EndCall();
                        return;
                    }

                    // Own entries are dropped by link id and the rest are sorted by link id.
                    // FilterParticipants needs this order so that all entries sharing a link id
                    // sit next to each other.
                    List<Participant> participants = e.participants.Where(w => w.link_id != _userArg.pwaLinkId)
                        .OrderBy(o => o.link_id).ToList();
                    participants = FilterParticipants(participants);

                    Alpha.Logging.Log.Information(
                        $"Participant List: {string.Join(',', participants.Select(s => s.link_id).ToList())}",
                        nameof(CallMqtt_UserUpdated));

                    // Self is looked up by user id in the unfiltered payload, because the filtered
                    // list no longer holds entries with the own link id.
                    var self = e.participants.FirstOrDefault(w => w.user_id == _userArg.pwaUserId);
                    if (self != null)
                    {
                        // OwnerAudioPref changes only when the payload carries a value; a missing
                        // value keeps the previous setting.
                        if (self.owner_audio_pref.HasValue)
                        {
                            if (self.owner_audio_pref.Value)
                            {
                                _pubViewModel.OwnerAudioPref = true;
                            }
                            else
                            {
                                _pubViewModel.OwnerAudioPref = false;
                            }
                        }
                    }

                    // Screen sharing is blocked while another participant shares, unless self is
                    // also sharing. When no other participant shares, it is always allowed.
                    if (participants.Any(p => p.screen_share))
                    {
                        if (self?.screen_share == true)
                        {
                            IsAllowedScreenShare = true;
                        }
                        else
                        {
                            IsAllowedScreenShare = false;
                        }
                    }
                    else
                    {
                        IsAllowedScreenShare = true;
                    }

                    // This only moves an audio call to video; an audio call_type does not switch a
                    // video call back here.
                    if (IsVideoCall == false)
                    {
                        if (e.call_type == "video")
                        {
                            SwitchToVideoMode(true);
                        }
                    }

                    // With a single other participant, a Busy status rewrites the status text and
                    // stops the ringtone, then plays busy.wav and starts the busy timer. The
                    // _isPlayingBusy and player checks keep repeated payloads from restarting the
                    // sound.
                    if(participants.Count == 1)
                    {
                        foreach (var p in participants)
                        {
                            if(p.status.ToLower() == "Busy".ToLower())
                            {
                                Alpha.Logging.Log.Information("User Busy", nameof(CallMqtt_UserUpdated));
                                p.status = " is on another call";

                                if (!_isPlayingBusy)
                                {
                                    StopRingtoneTimer();
                                    Alpha.Logging.Log.Information("Stopped ringtone", nameof(CallMqtt_UserUpdated));
                                }
                                if (!RingtonePlayer.Instance.IsPlaying && !_isPlayingBusy )
                                {
                                    RingtonePlayer.Instance.PlayAsync("busy.wav", SelectedAudioOutputDevice); // Start playing asynchronously
                                    StartBusyTimer();
                                    Alpha.Logging.Log.Information("Start busy timer", nameof(CallMqtt_UserUpdated));
                                }
                               
                            }
                        }
                    }

                    // In a group call, a Busy participant is removed from the room through the
                    // service instead. A failure is only logged, so the remaining participants are
                    // still processed.
                    if (participants.Count > 1)
                    {
                        foreach (var p in participants)
                        {
                            if (p.status.ToLower() == "Busy".ToLower())
                            {
                                p.status = " is on another call";
                                try
                                {
                                    var response = await _globalLordezoService?.RemoveParticipantAsync(e.room_id, p.user_id);
                                    Alpha.Logging.Log.Information("Remove participant called: " + response.Message, nameof(CallMqtt_UserUpdated));
                                }
                                catch (Exception ex)
                                {
                                    Alpha.Logging.Log.Error("Error while removing participant: " + ex.Message, nameof(CallMqtt_UserUpdated));
                                }
                            }
                        }
                    }

                    // Declined or Disconnected entries lose their tile. Every other entry,
                    // including one just rewritten from Busy, gets a tile if it has none and then
                    // a details update.
                    foreach (var p in participants)
                    {
                        if (p.status.ToLower() == "Declined".ToLower() || p.status.ToLower() == "Disconnected".ToLower())
                        {
                            await RemoveParticipantFromGridAsync(p);
                        }
                        else
                        {
                            // A participant with no tile yet (the caller of an incoming call, a later
                            // joiner) gets one before its details are updated.
                            if (VideoViewModels.All(v => v.LinkId != p.link_id))
                                AddToCollection(p.sequence, p.link_id, p.user_id, p.user_name, p.avatar, p.publisher_id, Utility.Utility.GetStatusInProperCase(p.status), false, p.audio, p.screen_share, p.device_type, p.web_user_id);
                            await UpdateUserDetails(p);
                        }
                    }

                    // The removal is posted to the UI thread, so stale tiles may still be present
                    // while the steps below run.
                    RemoveNonMatchingLinkIds();

                    // Counted from the raw payload e, not from the filtered list.
                    TotalUniqueParticipants = GetUniqueParticipantsCount(e);
                    Alpha.Logging.Log.Information($"Total Unique Participants: {TotalUniqueParticipants}", nameof(CallMqtt_UserUpdated));

                    await UpdateScreenShareView();

                    string userNames;
                    // Names for the incoming-call notice come from tiles other than the caller
                    // (the added_by of the first payload entry) and self. Declined and
                    // Disconnected tiles are skipped and duplicate names removed.
                    var userInfo = VideoViewModels
                        .Where(s => s.LinkId != e.participants.FirstOrDefault()?.added_by && s.UserId != _userArg.pwaUserId && s.LinkId != _userArg.pwaLinkId && s.Status.ToLower() != "Declined".ToLower() && s.Status.ToLower() != "Disconnected".ToLower())
                        .Select(s => s.UserName)
                        .Distinct()
                        .ToList();

                    var callerUserName = VideoViewModels.FirstOrDefault(p => p.LinkId == e.participants.FirstOrDefault()?.added_by)
                        ?.UserName;
                    if (callerUserName != null)
                    {
                        // Example: caller Ann with tiles Bob and Cy gives "Ann, Bob, Cy", IsGroup
                        // true and no avatar. Caller Ann alone gives "Ann", IsGroup false and the
                        // avatar of Ann's tile.
                        userNames = userInfo.Count == 0 ? callerUserName : $"{callerUserName}, {string.Join(", ", userInfo)}";
                        // The caller counts among the names announced, for the group flag and the
                        // avatar below.
                        userInfo.Insert(0, callerUserName);
                    }
                    else
                    {
                        // Without a caller tile the remaining names are joined as they are; with
                        // no names at all, userNames is null.
                        userNames = userInfo.Count > 1 ? string.Join(", ", userInfo) : userInfo.FirstOrDefault();
                    }

                    // The avatar is found through a tile whose UserName equals the whole userNames
                    // string, so a match is possible only when a single name is shown.
                    var incomingCallInfo = new IncomingCallUserInfo
                    {
                        UserName = userNames,
                        IsGroup = userInfo.Count > 1,
                        AvatarUrl = userInfo.Count > 1
                            ? null
                            : VideoViewModels.FirstOrDefault(p => p.UserName == userNames)?.AvatarUrl // Default to null if no avatar or multiple users
                    };

                    WeakReferenceMessenger.Default.Send(new IncomingCallUsersMessage(incomingCallInfo));

                    // Set last, after the grid and notice updates for this payload.
                    IsAlwaysOn = e.always_on;
                }
            }
            catch (Exception ex)
            {
                // Any failure, including one in the awaited steps, is logged and swallowed, since
                // an async void handler returns no task that a caller could observe.
                Alpha.Logging.Log.Error("Error while updating user: " + ex.Message, nameof(CallMqtt_UserUpdated));
            }
            finally
            {
                _semaphore.Release();
            }
        }

        /// <summary>
        /// Removes every tile other than the own one whose link id is missing from
        /// _participantShouldBeInGrid, as last filled by FilterParticipants. Each such tile leaves
        /// both VideoViewModels and ParticipantListModels.
        /// </summary>
        private void RemoveNonMatchingLinkIds()
        {
            Dispatcher.UIThread.Post(() =>
            {
                var currenctList = VideoViewModels
                    .Where(w => w.LinkId != _userArg.pwaLinkId)
                    .Select(s => s.LinkId)
                    .ToList();

                // Example: tiles for links A, B and C with A and C in the grid list leaves B to
                // remove.
                var different = currenctList.Except(_participantShouldBeInGrid).ToList();
                Alpha.Logging.Log.Information($"Difference with paylaod: {string.Join(',', different)}", nameof(RemoveNonMatchingLinkIds));
                foreach (var link_id in different)
                {
                    var o = VideoViewModels.FirstOrDefault(s => s.LinkId == link_id);

                    if (o is not null)
                    {
                        VideoViewModels.Remove(o);
                        ParticipantListModels.Remove(o);
                    }
                }
            });
        }

        /// <summary>
        /// Returns at most one participant per link id and rebuilds _participantShouldBeInGrid from
        /// every link id in the input. Only a change from the previous link id starts a new group,
        /// so the input must be sorted by link id; otherwise a link id split across the list would
        /// be handled twice.
        /// </summary>
        private List<Participant> FilterParticipants(List<Participant> participants)
        {
            List<Participant> parts = [];
            var linkedId = string.Empty;
            // Reset on each call, so it reflects only the current payload. A link id is listed
            // even when none of its entries is kept, which keeps its tile safe from
            // RemoveNonMatchingLinkIds.
            _participantShouldBeInGrid = [];

            foreach (var participant in participants)
            {
                if (linkedId != participant.link_id)
                {
                    linkedId = participant.link_id;
                    _participantShouldBeInGrid.Add(linkedId);

                    Alpha.Logging.Log.Information("Adding Link Id: " + linkedId, nameof(FilterParticipants));

                    var filterByLinkedId = participants.Where(w => w.link_id == linkedId).ToList();

                    // A link that already has a tile keeps following the user shown in that tile
                    // while that user is still active.
                    var addedInView = VideoViewModels.Where(w => w.LinkId == linkedId).FirstOrDefault();
                    if (addedInView is not null)
                    {
                        var p = filterByLinkedId.Where(w => w.link_id == addedInView.LinkId && w.user_id == addedInView.UserId).FirstOrDefault();

                        // If no entry matches the tile's user id, nothing is kept for this link.
                        if (p is not null)
                        {
                            if (p.status.ToLower() == "Disconnected".ToLower() || p.status.ToLower() == "Declined".ToLower())
                            {
                                // The shown user has left, so the tile moves to another active
                                // entry of the same link. Example: Disconnected user 5 and Ringing
                                // user 7 retarget the tile to user 7 with status Ringing.
                                var replacement = GetParticipant(filterByLinkedId);
                                if (replacement is not null)
                                {
                                    addedInView.UserId = replacement.user_id;
                                    addedInView.Sequence = replacement.sequence;
                                    // Waiting is shown as Connecting, Ringing as the fixed text
                                    // Ringing, and any other status as received; the branches
                                    // below set the same final value.
                                    addedInView.Status = replacement.status.ToLower() == "Waiting".ToLower() ? "Connecting" : replacement.status;

                                    if (replacement.status.ToLower() == "Waiting".ToLower())
                                    {
                                        addedInView.Status = "Connecting";
                                    }
                                    else if (replacement.status.ToLower() == "Ringing".ToLower())
                                    {
                                        addedInView.Status = "Ringing";
                                    }
                                    else
                                    {
                                        addedInView.Status = replacement.status;
                                    }

                                    parts.Add(replacement);
                                    continue;
                                }
                                else
                                {
                                    // With no active replacement the departed entry is kept, so
                                    // the loop in CallMqtt_UserUpdated removes its tile.
                                    parts.Add(p);
                                }
                            }
                            else
                            {
                                parts.Add(p);
                            }
                        }

                        continue;
                    }

                    // A link without a tile gets its best active entry. If none of its entries is
                    // Connected, Ringing or Waiting, the link contributes nothing.
                    var chosen = GetParticipant(filterByLinkedId);
                    if (chosen is not null)
                    {
                        parts.Add(chosen);
                    }
                }
            }

            return parts;
        }

        /// <summary>
        /// Picks, ignoring case, the first Connected entry, else the first Ringing, else the first
        /// Waiting, in list order. Any other status, such as Busy or Declined, yields null.
        /// </summary>
        private Participant? GetParticipant(List<Participant> filterByLinkedId)
        {
            var connected = filterByLinkedId.Where(w => w.status.ToLower() == "Connected".ToLower()).FirstOrDefault();
            if (connected is not null)
                return connected;

            var ringing = filterByLinkedId.Where(w => w.status.ToLower() == "Ringing".ToLower()).FirstOrDefault();
            if (ringing is not null)
                return ringing;

            var waiting = filterByLinkedId.Where(w => w.status.ToLower() == "Waiting".ToLower()).FirstOrDefault();
            if (waiting is not null)
                return waiting;

            return null;
        }

        /// <summary>
        /// Manage the MQTT Connection
        /// </summary>
        private async Task ConnectToGlobalMQTT()
        {
            // Delegates to the overload with the global client, the label Global Mqtt and a true
            // flag.
            await ConnectToGlobalMQTT(_globalMqtt, "Global Mqtt", true);
        }
    }
}
