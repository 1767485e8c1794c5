/*
 * Extends the audio call contract with video view models, video mute and setup flags, the video
 * room id, the chosen camera and the requested call type.
 */
using Avalonia.Media.Imaging;
using Comm.Net.ViewModels;
using SIPSorceryMedia.Abstractions;
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;

namespace Comm.Net.Interfaces;

public interface IVideoCall : IAudioCall, IAudioStatus, IDisposable
{
    ObservableCollection<VideoViewModel> VideoViewModels { get; set; }

    bool IsVideoMuted { get; set; }

    bool IsVideoWebRTCUp { get; set; }

    bool IsVideoMediaUp { get; set; }

    bool IsInVideoRoom { get; set; }

    bool IsVideoOfferSend { get; set; }

    long VideoRoomRoomId { get; set; }

    string SelectedCameraDevice { get; set; }

    int RequestedCallType { get; set; }

    /// <summary>
    /// Takes a raw frame, its publisher and plugin ids, and whether it is the local feed.
    /// </summary>
    Task UpdatePictureBox(RawImage image, long pubId, long pluginId, bool isLocal);

}
