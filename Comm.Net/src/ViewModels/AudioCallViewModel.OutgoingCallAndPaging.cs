/*
 * Starts outgoing calls and call-continuity joins, runs the call duration clock, pages the
 * participant video grid and handles call MQTT events for the audio/video call screen. Both
 * call-start paths first reset the participant collections and caller display, then add the local
 * publisher tile, create the Lordezo room and call StartCall. Pagination runs through
 * UpdatePaginationStatus: it sizes the grid from the panel, works out the page size and page
 * count, moves the current page, then fills GridParticipants with that page. It then subscribes
 * the video of the tiles on that page and unsubscribes the rest. The MQTT handlers react to room
 * creation, connect, end, group share and owner audio preference events, and most of them read the
 * shared RoomResponse, CallDirection and IsInACall state.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Security;
using System.Text.Json;
using System.Threading.Tasks;
using System.Reactive.Concurrency;
using System.Collections.Generic;
using System.Timers;
using Lordezo.Wrapper.Models;
using Comm.Net.Models;
using System.Net.Http;
using ReactiveUI;
using System.Collections.Specialized;
using CommunityToolkit.Mvvm.Messaging;
using Comm.Net.Messages;
using System.Threading;
using Comm.Net.Views;
using Avalonia.Threading;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Security.Cryptography.X509Certificates;
using Alpha.Logging;
using Lordezo.Wrapper;
using Lordezo.Wrapper.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using Comm.Net.Services;
using DynamicData;
using Comm.Net.Interfaces;
using Avalonia.Media;
using System.Reactive;
using System.Reactive.Subjects;
using Avalonia.Controls;
using System.Runtime.InteropServices;

using MsBox.Avalonia;
using MsBox.Avalonia.Dto;
using MsBox.Avalonia.Enums;
using MsBox.Avalonia.Models;

using SIPSorceryMedia.Abstractions;

namespace Comm.Net.ViewModels
{
    public partial class AudioCallViewModel : ViewModelBase, IVideoCall, IAudioCall, IAudioStatus, IDisposable, IRecipient<OpenSettingsMessage>, IRecipient<IncomingCallMessage>, IRecipient<ScreenConfigMessage>
    {
        #region Call Events
        /// <summary>
        /// Call to initiate outgoing call from PWA using Lordezo
        /// </summary>
        /// <param name="data">Call argument</param>
        /// <returns>Task</returns>
        private async Task InitiateOutgoingCall(CallArgument data)
        {
            // The semaphore lets only one outgoing call start at a time; it is released in the
            // finally block on every path.
            await _semaphore.WaitAsync();

            try
            {
                // When a call is already active, nothing is set up and the method only releases
                // the semaphore.
                if (!IsInACall)
                {
                    // Counts the invited participants plus the local user, e.g. two invitees give
                    // 3.
                    TotalUniqueParticipants = data.participantList.Length + 1;

                    //not known in initiated state
                    CallerName = null;
                    CallerInfo = null;
                    IsGroup = false;
                    IsCallEnded = false;

                    // The count is logged before the collections are cleared, so the log shows how
                    // many tiles were left from before.
                    Log.Information("Outgoing Call Initiated. Before clear participant: " + VideoViewModels.Count, "InitiateOutgoingCall");
                    // The three tile collections are emptied so no tile from a previous call
                    // carries into this one.
                    VideoViewModels.Clear();
                    ParticipantListModels.Clear();
                    GridParticipants.Clear();
                    InitializeCallRelatedVariables();
                    ShowUI(true);
                    // IsInACall is set before the room exists, so a RoomCreated MQTT event that
                    // arrives during setup goes to UpdateBusyStatus instead of
                    // InitiateIncomingCall.
                    IsInACall = true;
                    
                    // The first invitee's avatar and name are shown as the caller; with no
                    // invitees the local user's own name with " (You)" is shown.
                    if (data.participantList != null && data.participantList.Any())
                    {
                        CallerProfileUrl = data.participantList?.FirstOrDefault()?.avatarUrl;
                        CallerName = data.participantList?.FirstOrDefault()?.name;

                        CallerInfo = CallerName;
                    }
                    else
                    {
                        CallerName = _userArg.pwaName + " (You)";
                        CallerInfo = CallerName;
                    }

                    RequestedCallType = data.callType;

                    // For video calls the camera starts on only when enableCamera is set; audio
                    // calls always start with video muted.
                    if (data.callType == CallTypeConstants.Video)
                    {
                        IsVideoCall = true;

                        if(data.enableCamera)
                        {
                            IsVideoMuted = false;
                        }
                        else
                        {
                            IsVideoMuted = true;
                        }
                    }
                    else
                    {
                        IsAudioCall = true;
                        IsVideoMuted = true;
                    }

                    // The local publisher tile is created in the "Connecting" state and takes the
                    // mute state chosen above before it is added to the collections.
                    InitPublisherViewModel("Connecting");
                    _pubViewModel.IsVideoMuted = IsVideoMuted;
                    AddToObservableCollectionAsync(_pubViewModel);

                    IsCallInitiatedByMe = true;
                    CallDirection = (int)CallDirectionEnum.Outgoing;
                    // Callee is the comma-joined linkId values, e.g. linkIds 11 and 12 give
                    // "11,12".
                    Callee = string.Join(',', data.participantList.Select(s => s.linkId));

                    UpdateCallee(data.participantList);

                    // The ringtone and its timer run only for calls that are not always_on.
                    if (!data.always_on && IsInACall)
                    {
                        PlayRingtoneAsync();
                        StartRingtoneTimer();
                    }

                    // The group call timer starts only when more than one participant is invited.
                    if (data.participantList.Length > 1)
                    {
                        StartGroupCallTimer();
                    }

                    _globalMqtt.IsDeclined = true;

                    // No existing room id is passed here, unlike the continuity path, which passes
                    // the room id it was given.
                    if (data.teamId != null)
                    {
                        await CreateLordezoRoom(null, data.teamId, data.groupId, data.always_on, data.huddle_push);
                    }
                    else
                    {
                        await CreateLordezoRoom(null, null, data.groupId, data.always_on, data.huddle_push);
                    }

                    // The Lordezo room must exist before the outgoing call is sent. StartCall runs
                    // only if room creation produced a RoomResponse; otherwise the UI stays in the
                    // connecting state.
                    await InitLordezoOutgoingCall(data.groupId, data.always_on, data.huddle_push);

                    // The room id is copied to the global MQTT object only when room creation
                    // produced a response.
                    if (RoomResponse != null)
                    {
                        _globalMqtt.RoomId = RoomResponse.RoomId;
                        await StartCall();
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception during setup is logged, then the call variables, the collections
                // and the Janus session are torn down, in that order.
                Log.Information(ex.Message, "InitiateOutgoingCall");

                InitializeCallRelatedVariables();
                ClearCollection();
                DisposeJanus();
            }
            finally
            {
                // Runs on every exit, including the early return when already in a call, so later
                // outgoing calls are not blocked.
                _semaphore.Release();
            }
        }

        /// <summary>
        /// Call to start the call again while if you switched from Web to PWA.
        /// This was incoming call. It will start call immediately and everything
        /// will be on the same.
        /// </summary>
        /// <param name="data">Call argument</param>
        /// <returns>Task</returns>
        private async Task JoinCallContinuity(CallArgument data)
        {
            // Unlike the outgoing path, this runs without taking _semaphore.
            try
            {
                if (!IsInACall)
                {
                    TotalUniqueParticipants = data.participantList.Length + 1;

                    CallerName = null;
                    CallerInfo = null;
                    IsGroup = false;
                    IsCallEnded = false;

                    Log.Information("Call Continuity Initiated.", "JoinCallContinuity");
                    Log.Information("Call Continuity Initiated. Before clear participant: " + VideoViewModels.Count, "JoinCallContinuity");
                    VideoViewModels.Clear();
                    ParticipantListModels.Clear();
                    GridParticipants.Clear();

                    Log.Information("After clear participant: " + VideoViewModels.Count, "JoinCallContinuity");
                    InitializeCallRelatedVariables();

                    if (data.participantList != null && data.participantList.Any())
                    {
                        CallerProfileUrl = data.participantList?.FirstOrDefault()?.avatarUrl;
                        CallerName = data.participantList?.FirstOrDefault()?.name;
                        CallerInfo = CallerName;

                        Log.Information("Caller Name : " + CallerName, "JoinCallContinuity");
                    }
                    else
                    {
                        CallerName = _userArg.pwaName + " (You)";
                        CallerInfo = CallerName;

                        Log.Information("Caller Name : " + CallerName, "JoinCallContinuity");
                    }

                    // The call was originally incoming, so it is not marked as initiated by the
                    // local user.
                    IsCallInitiatedByMe = false;
                    RequestedCallType = data.callType;

                    // Unlike the outgoing path, video always starts muted here, whatever the call
                    // type.
                    if (data.callType == CallTypeConstants.Video)
                    {
                        IsVideoCall = true;
                        IsVideoMuted = true;
                    }
                    else
                    {
                        IsAudioCall = true;
                        IsVideoMuted = true;
                    }

                    InitPublisherViewModel("Connecting");
                    _pubViewModel.IsVideoMuted = IsVideoMuted;
                    AddToObservableCollectionAsync(_pubViewModel);

                    // Here the UI is shown and IsInACall is set after the publisher tile is added,
                    // which is the reverse of the outgoing path.
                    ShowUI(true);
                    IsInACall = true;
                    // Callee is built from the participants' id values here, not from linkId as in
                    // the outgoing path.
                    Callee = string.Join(',', data.participantList.Select(s => s.id));
                    // The Continuity direction makes CallMqtt_CallConnected stop and restart the
                    // duration clock.
                    CallDirection = (int)CallDirectionEnum.Continuity;
                    // The room already exists, so RoomResponse is built from the given room id and
                    // web password. CallMqtt_CallEnded later compares incoming end events against
                    // this room id.
                    RoomResponse = new CreateRoomResponse()
                    {
                        RoomId = data.roomId,
                        WebPassword = data.web_password
                    };

                    _globalMqtt.IsDeclined = true;
                    _globalMqtt.RoomId = RoomResponse.RoomId;

                    // The existing room id is passed with an empty group id, and always_on and
                    // huddle_push are both false.
                    if (data.teamId != null)
                    {
                        await CreateLordezoRoom(RoomResponse.RoomId, data.teamId, "", false, false);
                    }
                    else
                    {
                        await CreateLordezoRoom(RoomResponse.RoomId, null, "", false, false);
                    }

                    // StartCall runs without a null check because RoomResponse was assigned just
                    // above. No ringtone is played on this path.
                    await StartCall();
                }
            }
            catch (Exception ex)
            {
                Log.Information(ex.Message, "JoinCallContinuity");

                InitializeCallRelatedVariables();
                ClearCollection();
                DisposeJanus();
            }
        }

        /// <summary>
        /// Service that notify to update the avatar
        /// </summary>
        /// <param name="model">View model</param>
        private void ProfilePictureDownloadService_Downloaded(VideoViewModel model)
        {
            // Handles the profile picture download event by telling the tile to refresh its
            // avatar.
            model.NotifyAvatarUpdated();
        }
        #endregion

        #region Call Duration and Pagination Methods

        /// <summary>
        /// Initiate the timer after the call success call was made.
        /// This will start from 0 as well.
        /// </summary>
        public void StartCallDurationTimer()
        {
            // The counter restarts at zero and a new one-second System.Timers.Timer is created on
            // each call. Its Elapsed handler runs on a thread-pool thread.
            _callDuration = 0;
            _callDurationTimer = new System.Timers.Timer(1000);
            _callDurationTimer.Elapsed += CallDurationTimer_Elapsed;
            _callDurationTimer.Enabled = true;
        }

        /// <summary>
        /// Timer event that was called after every seconds
        /// </summary>
        /// <param name="sender">Object</param>
        /// <param name="e">Event argument</param>
        private async void CallDurationTimer_Elapsed(Object sender, ElapsedEventArgs e)
        {
            // Formats the elapsed seconds, e.g. 45 gives "00:45", 125 gives "02:05", and 3725
            // gives 62 minutes, so "01:02:05".
            _callDuration++;

            if (_callDuration < 60)
            {
                await UpdateCallTime($"00:{_callDuration:d2}");
            }
            else
            {
                int second = _callDuration % 60;
                int minute = _callDuration / 60;

                if (minute < 60)
                {
                    await UpdateCallTime($"{minute:d2}:{second:d2}");
                }
                else
                {
                    int hour = minute / 60;
                    minute = minute % 60;
                    await UpdateCallTime($"{hour:d2}:{minute:d2}:{second:d2}");
                }
            }
        }

        private void StopTimeCalculation()
        {
            // Returns early when the timer was never started. Otherwise the timer is disabled,
            // detached from the handler and disposed, but the field keeps the disposed instance.
            if (_callDurationTimer is null)
            {
                return;
            }

            _callDurationTimer.Enabled = false;
            _callDurationTimer.Elapsed -= CallDurationTimer_Elapsed;
            _callDurationTimer.Dispose();
        }

        /// <summary>
        /// Calculate the pagination based on the participants
        /// </summary>
        /// <param name="currentPage">Current page number</param>
        /// <param name="maxParticipantsInGrid">Maximum participants that can be sit on the grid</param>
        /// <returns>Skip and take object</returns>
        public (int skip, int take) CalculatePagination(int currentPage, int maxParticipantsInGrid)
        {
            // Pages are numbered from 1, and lower values are treated as page 1. For example, page
            // 3 with 6 per page gives skip 12 and take 6.
            if (currentPage < 1)
            {
                currentPage = 1;
            }

            int skip = (currentPage - 1) * maxParticipantsInGrid;
            // take is always the page size, so a page size of 0 gives take 0, and callers then
            // skip the grid update.
            int take = maxParticipantsInGrid;

            return (skip, take);
        }

        private int NavigatePage(int currentPage, bool nextPage, int totalPages)
        {
            // The page moves only within 1..totalPages, e.g. forward on page 3 of 3 stays on 3.
            if (nextPage && currentPage < totalPages) currentPage++;
            else if (!nextPage && currentPage > 1) currentPage--;

            return currentPage;
        }

        /// <summary>
        /// Total page calculation based on the paginatin.
        /// </summary>
        /// <param name="maxParticipantsInGrid">Maximum participants that can be sit in the renderring grid</param>
        /// <returns>Total page</returns>
        private int CalculateTotalpage(int maxParticipantsInGrid)
        {
            int count = VideoViewModels.Count;
            // Rounds up, e.g. 13 tiles with 6 per page give 3 pages. An empty tile list gives 0,
            // which is raised to 1.
            int totalPages = (int)Math.Ceiling((double)count / maxParticipantsInGrid);
            if (totalPages <= 0) totalPages = 1;

            return totalPages;
        }

        /// <summary>
        /// Calculate the participant grid row and columns
        /// </summary>
        private void CalculateParticipantGridRowColumnCount()
        {
            // Does nothing until the participant panel is known, leaving the previous row and
            // column counts in place.
            if (_participantPanel == null) return;

            var size = _participantPanel.Bounds.Size;

            var width = size.Width;
            var height = size.Height;

            var maxParticipants = VideoViewModels.Count;

            // Each cell needs MinimumItemDimension plus 12 pixels, so this counts the whole cells
            // that fit across and down the panel.
            int columns = (int)(width / (MinimumItemDimension + 12));
            int rows = (int)(height / (MinimumItemDimension + 12));

            var max = columns * rows;

            // The target tile count is the smallest of the tile count, the cells that fit and
            // MAX_PARTICIPANT_TO_SHOW.
            var expected = Math.Min(Math.Min(maxParticipants, max), MAX_PARTICIPANT_TO_SHOW);

            (int rowCount, int columnCount) decision = (1, expected);
            // The default of one row holding all expected tiles is kept when no row count below
            // fits within the available columns.
            int minimumVariance = int.MaxValue;

            // Each candidate row count gets the columns it needs, rounded up. The
            // closest-to-square fit wins, and on a tie the fewer rows are kept because the
            // comparison is strict. For example, 5 tiles with 4 columns and 3 rows available: 1
            // row needs 5 columns and is rejected, 2 rows need 3 columns, and 3 rows need 2
            // columns with the same variance, so the result is 2×3.
            for (int row = 1; row <= Math.Min(rows, MAX_PARTICIPANT_TO_SHOW); row++)
            {
                int column = (int)Math.Ceiling((double)expected / row);

                if (column <= columns && !(row * column < expected))
                {
                    int variance = Math.Abs(row - column);

                    if (variance < minimumVariance)
                    {
                        decision = (row, column);
                        minimumVariance = variance;
                    }
                }
            }

            // These counts set the normal page size in CalculateMaxParticipantsInGrid.
            ParticipantGridColumnCount = decision.columnCount;
            ParticipantGridRowCount = decision.rowCount;
        }

        /// <summary>
        /// Calculate the participant grid based on the screen size
        /// </summary>
        private int CalculateMaxParticipantsInGrid()
        {
            int gridRowCount = 6;

            // While screen sharing, the page size is the number of 150-pixel rows that fit in the
            // share grid's height, e.g. 620 pixels give 4.
            if (IsSharingScreen)
            {
                gridRowCount = (int)(_shareGrid.Bounds.Size.Height / 150);
            }

            // When not screen sharing, the page size is rows times columns from the last grid
            // calculation.
            return IsSharingScreen ? gridRowCount : (ParticipantGridColumnCount * ParticipantGridRowCount);
        }

        /// <summary>
        /// This function refresh the UI grid to calculate based on the current page number and maximum participants
        /// </summary>
        /// <param name="currentPage">Current page number</param>
        /// <param name="maxParticipantsInGrid">Maximum participants that can be sit in a grid</param>
        /// <returns></returns>
        private async Task RefreshPage(int currentPage, int maxParticipantsInGrid)
        {
            Log.Information("Refresh Page has been called.", "RefreshPage");
            var skipTake = CalculatePagination(currentPage, maxParticipantsInGrid);

            // With take 0 the grid and the subscriptions are both left as they are.
            if (skipTake.take > 0)
            {
                await UpdateGridBasedOnUINavigation(skipTake.skip, skipTake.take);
                Subscribe_Unsubscribe(skipTake.skip, skipTake.take);
            }
        }

        /// <summary>
        /// Move to the previous page from the current page
        /// </summary>
        /// <param name="currentPage">Current page number</param>
        /// <param name="maxParticipantsInGrid">Maximum participants that can be sit in a grid</param>
        /// <param name="totalPages">Total pages that was calculated previously</param>
        /// <returns>Updated page number</returns>
        private async Task<int> NavigateBackward(int currentPage, int maxParticipantsInGrid, int totalPages)
        {
            // Unlike NavigateForward, this does not write PaginationInfo itself; the caller stores
            // the returned page.
            currentPage = NavigatePage(currentPage, false, totalPages);
            var skipTake = CalculatePagination(currentPage, maxParticipantsInGrid);


            if (skipTake.take > 0)
            {
                await UpdateGridBasedOnUINavigation(skipTake.skip, skipTake.take);
                Subscribe_Unsubscribe(skipTake.skip, skipTake.take);
            }

            return currentPage;
        }

        /// <summary>
        /// Move to the next page from the current page
        /// </summary>
        /// <param name="currentPage">Current page number</param>
        /// <param name="maxParticipantsInGrid">Maximum participants that can be sit in a grid</param>
        /// <param name="totalPages">Total pages that was calculated previously</param>
        /// <returns>Updated page number</returns>
        private async Task<int> NavigateForward(int currentPage, int maxParticipantsInGrid, int totalPages)
        {
            currentPage = NavigatePage(currentPage, true, totalPages);
            // The page number is stored before the grid is rebuilt, and the caller stores the same
            // value again afterwards.
            PaginationInfo.CurrentPageNumber = currentPage; //force update

            var skipTake = CalculatePagination(currentPage, maxParticipantsInGrid);

            if (skipTake.take > 0)
            {
                await UpdateGridBasedOnUINavigation(skipTake.skip, skipTake.take);
                Subscribe_Unsubscribe(skipTake.skip, skipTake.take);
            }

            return currentPage;
        }

        /// <summary>
        /// Recomputes the grid shape and page size, then only re-subscribes for the current page
        /// without rebuilding GridParticipants.
        /// </summary>
        public void SubscribeVideo()
        {
            Log.Information($"Subscribe Video has been called.", "SubscribeVideo");

            CalculateParticipantGridRowColumnCount();
            int gridTake = CalculateMaxParticipantsInGrid();

            var skipTake = CalculatePagination(PaginationInfo.CurrentPageNumber, gridTake);
            Subscribe_Unsubscribe(skipTake.skip, skipTake.take);
        }

        private async Task UpdatePaginationStatus(NavigationDirection direction, NotifyCollectionChangedEventArgs? eventArgs = null)
        {
            Log.Information($"Pagination Direction: {direction}", "UpdatePaginationStatus");

            // The grid shape must be recomputed first because the page size and the page count
            // both depend on it.
            CalculateParticipantGridRowColumnCount();

            int maxParticipantsPerPage = CalculateMaxParticipantsInGrid();
            int total_page = CalculateTotalpage(maxParticipantsPerPage);

            switch (direction)
            {
                // Keeps the current page in 1..total, e.g. on page 3 when the page count drops to
                // 2 after people leave, page 2 is shown.
                case NavigationDirection.Refresh:
                    if (PaginationInfo.CurrentPageNumber > total_page) PaginationInfo.CurrentPageNumber = total_page;
                    if (PaginationInfo.CurrentPageNumber <= 0) PaginationInfo.CurrentPageNumber = 1;
                    await RefreshPage(PaginationInfo.CurrentPageNumber, maxParticipantsPerPage);
                    break;

                case NavigationDirection.Forward:
                    PaginationInfo.CurrentPageNumber = await NavigateForward(PaginationInfo.CurrentPageNumber, maxParticipantsPerPage, total_page);
                    break;

                case NavigationDirection.Backward:
                    PaginationInfo.CurrentPageNumber = await NavigateBackward(PaginationInfo.CurrentPageNumber, maxParticipantsPerPage, total_page);
                    break;

                // Home goes to page 1 and reorders the tiles before refreshing the grid.
                case NavigationDirection.Home:
                    PaginationInfo.CurrentPageNumber = 1;

                    await RearrangeVideoViewModels();
                    await RefreshPage(PaginationInfo.CurrentPageNumber, maxParticipantsPerPage);
                    break;

                default:
                    Log.Warning($"Unknown pagination direction: {direction}", "UpdatePaginationStatus");
                    break;
            }

            // These flags are recomputed after every move, and GoToPreviousPage and GoToNextPage
            // use them as guards.
            PaginationInfo.CanGoBack = PaginationInfo.CurrentPageNumber > 1;
            PaginationInfo.CanGoNext = total_page > PaginationInfo.CurrentPageNumber;

            Log.Information($"Pagination Info: {PaginationInfo.CurrentPageNumber}/{total_page}", "UpdatePaginationStatus");
        }

        private async Task UpdateGridBasedOnUINavigation(int skip, int take)
        {
            // GridParticipants is changed on the Avalonia UI thread, where it is cleared and
            // refilled with the current page's slice of VideoViewModels.
            await Dispatcher.UIThread.InvokeAsync(delegate
            {
                GridParticipants.Clear();
                GridParticipants.AddRange(VideoViewModels.Skip(skip).Take(take));
            });
        }
        private void Subscribe_Unsubscribe(int skip, int take)
        {
            Log.Information($"Need to subscribe and un-subscribe: Skip {skip}, Take {take}", "Subscribe_Unsubscribe");

            //drag and subscribe
            var subscribeList = VideoViewModels.Skip(skip).Take(take)
                                               .Select(vm => vm.PublisherId)
                                               .Where(id => id.HasValue)
                                               .Select(id => id.Value)
                                               .ToList();

            foreach (long item in subscribeList)
            {
                // When two tiles share a publisher id, only the first one is processed.
                var model = VideoViewModels.FirstOrDefault(s => s.PublisherId == item);
                ProcessNewParticipant(model);
            }

            //drag and un-subscribe
            var unsubscribeList = VideoViewModels.Select(vm => vm.PublisherId)
                                                 .Where(id => id.HasValue && !subscribeList.Contains(id.Value))
                                                 .Select(id => id.Value)
                                                 .ToList();

            if (unsubscribeList.Any()) UnsubscribeAll(unsubscribeList);
        }

        private void UnsubscribeAll(List<long> unsubscribeList)
        {
            Log.Information($"Un-subscribe ({unsubscribeList.Count}) -> {string.Join(",", unsubscribeList)}", "UnsubscribeAll");

            foreach (long id in unsubscribeList)
            {
                var model = VideoViewModels.FirstOrDefault(s => s.PublisherId == id);

                // Screen-share tiles stay subscribed even when they are off the page, and ids with
                // no matching tile are skipped.
                if (model is not null && model.IsScreenShare is false) UnSubscribe(model);
            }
        }

        private async Task GoToHomePage()
        {
            await UpdatePaginationStatus(NavigationDirection.Home);
        }

        private async Task GoToPreviousPage()
        {
            // Does nothing on the first page, because CanGoBack is false there.
            if (PaginationInfo.CanGoBack)
            {
                await UpdatePaginationStatus(NavigationDirection.Backward);
            }
        }

        private async Task GoToNextPage()
        {
            // Does nothing on the last page, because CanGoNext is false there.
            if (PaginationInfo.CanGoNext)
            {
                await UpdatePaginationStatus(NavigationDirection.Forward);
            }
        }
        #endregion

        #region Event Handlers
        /// <summary>
        /// After the Lordezo room was created then this function will be triggered and after that
        /// we will join the call
        /// </summary>
        /// <param name="sender">Object sender</param>
        /// <param name="e">MQTT Status</param>
        private async void GlobalMqtt_RoomCreated(object sender, MqttStatus e)
        {
            // While a call is active, another room's creation is answered with a busy status
            // instead of starting an incoming call.
            if (IsInACall)
            {
                await UpdateBusyStatus(e.room_id);
                return;
            }
            else
            {
                await InitiateIncomingCall(e);
            }
        }

        private async void CallMqtt_CallConnected(object sender, EventArgs e)
        {
            // For outgoing calls, the first connect event stops the ringtone and starts the
            // duration clock. The flag turns later connect events into no-ops.
            if (CallDirection == (int)CallDirectionEnum.Outgoing)
            {
                if (IsCallDurationCalculationStarted) return;

                IsCallDurationCalculationStarted = true;

                StopRingtoneTimer();
                await StartCallDurationCalculator();
            }

            // For continuity calls, any running duration timer is stopped before the calculator is
            // started again. Other call directions are ignored here.
            if (CallDirection == (int)CallDirectionEnum.Continuity)
            {
                if (IsCallDurationCalculationStarted) return;

                IsCallDurationCalculationStarted = true;

                StopTimeCalculation();
                await StartCallDurationCalculator();
            }
        }

        private async void CallMqtt_CallEnded(object sender, MqttStatus e)
        {
            // End events for another room are ignored. When no room is known yet, an end event for
            // any room ends the call.
            if (RoomResponse is not null && RoomResponse.RoomId != e.room_id) return;

            StopRingtoneTimer();
            await SendDisconnectionMessage();

            Log.Information("Ending call since call mqtt call end message received", "CallMqtt_CallEnded");
            // A call ended through this event always uses "Declined" as the reason.
            await EndCall("Declined");
        }

        private async void CallMqtt_CallEndedByOthers(object sender, EventArgs e)
        {
            // Unlike CallMqtt_CallEnded, there is no room check here, and the call ends with a
            // null reason.
            Log.Information("Ending call since call mqtt call ended by others received", "CallMqtt_CallEndedByOthers");

            StopRingtoneTimer();

            await SendDisconnectionMessage();
            await EndCall(null);
        }

        private async void CallMqtt_GroupAvailable(object sender, string e)
        {
            // Once a share URL has been stored, later group events are ignored.
            if (_groupShareUrl != null) return;

            Log.Information("Group share url is available to join: " + e, "CallMqtt_GroupAvailable");

            try
            {
                // The group is joined first, then its thread is archived and muted. The share URL
                // is stored only when both steps succeed, so a failure lets the next event try
                // again.
                Response<Group> groupInfo = await _globalLordezoService.JoinGroupAsync(e);

                if (groupInfo?.Success != null)
                {
                    Log.Information("Successfully joined the group: " + groupInfo.Success.group_id, "CallMqtt_GroupAvailable");
                    Response<bool> updatePref = await _globalLordezoService.UpdatePrefAsync(
                        "THREAD",
                        groupInfo.Success.group_id,
                        new UserPreference()
                        {
                            Prefs = new Prefs()
                            {
                                Archived = true,
                                Muted = true
                            }
                        });

                    if (updatePref.Success)
                    {
                        Log.Information("Successfully muted the group: " + groupInfo.Success.group_id, "CallMqtt_GroupAvailable");
                        _groupShareUrl = e;
                    }
                    else
                    {
                        Log.Warning("Unable to mute group for group " + groupInfo.Success.group_id, "CallMqtt_GroupAvailable");
                    }
                }

            }
            catch (Exception ex)
            {
                // A failed join or preference update is only logged, and the call continues.
                Log.Error("Unable to join the group with share url id " + e, ex, "CallMqtt_GroupAvailable");
            }
        }

        private async void CallMqtt_OwnerAudioPrefUpdated(object sender, bool? status)
        {
            Log.Warning($"Updating owner audio pref: {status}", "CallMqtt_OwnerAudioPrefUpdated");
            
            // A null status leaves AnyoneCanTalk unchanged.
            if (status is null) return;

            if (status == true)
            {
                AnyoneCanTalk = true;
            }
            else
            {
                AnyoneCanTalk = false;

                // When talking is disabled, the local user's unmuted microphone is muted on the
                // audio bridge. The new state is then sent with the current video state and audio
                // off.
                if (IsAudioMuted is false)
                {
                    IsAudioMuted = true;
                    _audioBridgeService.Mute(true);
                    await UpdateParticipantData(!IsVideoMuted, false);
                }
            }
        }

        private async void CallMqtt_SelfConnected(object sender, EventArgs e)
        {
            // Only records that the local user is connected; no other state changes here.
            IsCallConnected = true;
        }

        private int? GetUniqueParticipantsCount(MqttStatus e)
        {
            // For another room the stored count is returned. For this room the count is of
            // distinct link_id values, so the same user joined from several devices counts once.
            // Before a room is known, the update's room is taken as this room.
            if (RoomResponse != null && e.room_id != RoomResponse.RoomId)
            {
                return TotalUniqueParticipants;
            }
            else
            {
                // For example, participants with link_ids 7, 7 and 9 count as 2.
                return e.participants.Select(s => s.link_id).Distinct().Count();
            }
        }
        #endregion
    }
}
