/*
 * Drives the incoming-call prompt. Caller name, avatar and group and video flags arrive through
 * UpdateProperties or an IncomingCallUsersMessage from the default weak messenger. StartRingtone
 * plays the ringtone and starts a one-second timer that replays it whenever it has stopped, and on
 * the 60th tick reports the call as not received. Accept, reject and not-received outcomes each go
 * out as an IncomingCallMessage carrying an IncomingCallStatus. Close cancels avatar downloads and
 * stops the timer and the ringtone.
 */
using Alpha.Logging;
using Avalonia.Threading;
using Comm.Net.Extensions;
using Comm.Net.Helpers;
using Comm.Net.Messages;
using Comm.Net.Models;
using Comm.Net.Services;
using CommunityToolkit.Mvvm.Messaging;
using ReactiveUI;
using System;
using System.Reactive;
using System.Threading.Tasks;
using System.Timers;

namespace Comm.Net.ViewModels
{
	public class IncomingCallViewModel : ViewModelBase, IDisposable, IRecipient<IncomingCallUsersMessage>
	{
		#region Fields

		/// <summary>
		/// Null until StartRingtoneTimer creates it and again after StopRingtoneTimer, which
		/// returns early while null, so Close can run before StartRingtone.
		/// </summary>
		private Timer _ringtoneTimer;
		/// <summary>
		/// Counts one-second ticks since the timer started; reset to 0 on both start and stop.
		/// </summary>
		private int _ringtoneTime;
		private bool? _isVideoCall = false;
		private readonly ProfilePictureDownloadService _profilePictureDownloadService;

		#endregion Fields

		#region Properties

		public ReactiveCommand<Unit, Unit> AcceptCommand { get; set; }
		public ReactiveCommand<Unit, Unit> RejectCommand { get; set; }
		public string SelectedAudioOutputDevice { get; set; }

		private string _name;

		public string Name
		{
			get { return _name; }
			set { this.RaiseAndSetIfChanged(ref _name, value); }
		}

		private string _avatarUrl;

		public string AvatarUrl
		{
			get { return _avatarUrl; }
			set { this.RaiseAndSetIfChanged(ref _avatarUrl, value); }
		}
		public bool? IsVideoCall
		{
			get { return _isVideoCall; }
			set { this.RaiseAndSetIfChanged(ref _isVideoCall, value); }
		}

		private bool _isGroupCall;

		public bool IsGroupCall
		{
			get { return _isGroupCall; }
			set { this.RaiseAndSetIfChanged(ref _isGroupCall, value); }
		}

		private string _incomingCallType;

		public string IncomingCallType
		{
			get { return _incomingCallType; }
			set { this.RaiseAndSetIfChanged(ref _incomingCallType, value); }
		}

		#endregion Properties

		#region Constructor

		/// <summary>
		/// Registering with the weak messenger routes IncomingCallUsersMessage to Receive; the
		/// stored device is handed to the ringtone player on every play.
		/// </summary>
		public IncomingCallViewModel(string selectedAudioOutputDevice)
		{
			WeakReferenceMessenger.Default.Register<IncomingCallUsersMessage>(this);
			SelectedAudioOutputDevice = selectedAudioOutputDevice;
			Title = "Incoming Call";
			_profilePictureDownloadService = new ProfilePictureDownloadService();
			_profilePictureDownloadService.ProfilePictureDownloaded += ProfilePictureDownloadService_Downloaded;
			RegisterCommands();
		}

		#endregion Constructor

		#region Methods

		private void RegisterCommands()
		{
			AcceptCommand = ReactiveCommand.Create(AcceptCall);
			RejectCommand = ReactiveCommand.Create(RejectCall);
		}

		public void Dispose()
		{
		}

		public void Close()
		{
			_profilePictureDownloadService.CancelAll();
			StopRingtoneTimer();
			StopRingtone();
			Dispose();
		}

		/// <summary>
		/// Assignments run on the Avalonia UI thread so bindings update there; being async void,
		/// callers cannot await completion. Example: callType "video" gives IsVideoCall true and
		/// "CommChat video call", any other value, null included, gives the audio text. The
		/// VideoViewModel passed to Download carries only the name, which the Downloaded handler
		/// compares with Name.
		/// </summary>
		public async void UpdateProperties(string name, string avatarUrl, string callType, bool isGroupCall)
		{
			await Dispatcher.UIThread.InvokeAsync(() =>
			{
				Name = name;
				AvatarUrl = avatarUrl;
				IsGroupCall = isGroupCall;
				IsVideoCall = callType == "video";
				IncomingCallType = IsVideoCall.Value ? "CommChat video call" : "CommChat audio call";
				if (!string.IsNullOrEmpty(avatarUrl))
				{
					_profilePictureDownloadService.Download(new VideoViewModel() { UserName = name },avatarUrl);
				}
				return Task.CompletedTask;
			});
		}

		/// <summary>
		/// Accept, reject and not-received differ only in the CallReceiveStatus sent; the message
		/// receiver acts on it.
		/// </summary>
		public void AcceptCall()
		{
			var status = new IncomingCallStatus() { CallStatus = CallReceiveStatus.Accepted };
			WeakReferenceMessenger.Default.Send(new IncomingCallMessage(status));
		}

		public void RejectCall()
		{
			var status = new IncomingCallStatus() { CallStatus = CallReceiveStatus.Rejected };
			WeakReferenceMessenger.Default.Send(new IncomingCallMessage(status));
		}

		/// <summary>
		/// Called from the timer's Elapsed handler, which System.Timers.Timer raises on a
		/// thread-pool thread.
		/// </summary>
		public void CallNotReceived()
		{
			var status = new IncomingCallStatus() { CallStatus = CallReceiveStatus.CallNotReceived };
			WeakReferenceMessenger.Default.Send(new IncomingCallMessage(status));
		}

		/// <summary>
		/// Plays first so the sound starts at once instead of after the first one-second tick.
		/// </summary>
		public void StartRingtone()
		{
			PlayRingtone();
			StartRingtoneTimer();
		}

		/// <summary>
		/// An empty or null UserName leaves Name, IsGroupCall and AvatarUrl at their current
		/// values; otherwise all three come from the message.
		/// </summary>
		public void Receive(IncomingCallUsersMessage message)
		{
			if (string.IsNullOrEmpty(message.Value.UserName))
			{
				Name = Name;
				IsGroupCall = IsGroupCall;
				AvatarUrl = AvatarUrl;
			}
			else
			{
				Name = message.Value.UserName;
				IsGroupCall = message.Value.IsGroup;
				AvatarUrl = message.Value.AvatarUrl;
			}
		}

		private void PlayRingtone()
		{
			// Timer ticks replay the ringtone only once it has stopped, so a ringtone still
			// sounding is not restarted.
			if (!RingtonePlayer.Instance.IsPlaying)
			{
				RingtonePlayer.Instance.PlayAsync("ringtone.wav", SelectedAudioOutputDevice);
			}
		}

		private void StopRingtone()
		{
			RingtonePlayer.Instance.StopAsync();
		}

		private void StartRingtoneTimer()
		{
			_ringtoneTime = 0;
			// A 1000 ms interval makes the tick count equal elapsed seconds.
			_ringtoneTimer = new Timer(1000);
			_ringtoneTimer.Elapsed += RingtoneTimer_Elapsed;
			_ringtoneTimer.Enabled = true;
		}

		private void RingtoneTimer_Elapsed(object sender, ElapsedEventArgs e)
		{
			// 60 seconds
			_ringtoneTime++;
			// Ticks 1 to 59 replay the ringtone; the 60th, about a minute after start, sends
			// CallNotReceived instead of playing.
			if (_ringtoneTime == 60)
			{
				CallNotReceived();
			}
			else
			{
				PlayRingtone();
			}
		}

		private void StopRingtoneTimer()
		{
			if (_ringtoneTimer == null) return;
			_ringtoneTime = 0;
			// Detaching, disabling and disposing, then nulling the field, makes a second stop
			// return early and a later start build a fresh timer.
			_ringtoneTimer.Elapsed -= RingtoneTimer_Elapsed;
			_ringtoneTimer.Enabled = false;
			_ringtoneTimer.Dispose();
			_ringtoneTimer = null;
			Log.Information("Incoming Ringtone has been stopped.", nameof(StopRingtoneTimer));
		}

		/// <summary>
		/// Raising AvatarUrl without changing it makes bindings reread the same URL once the
		/// picture for the current caller is downloaded.
		/// </summary>
		private void ProfilePictureDownloadService_Downloaded(VideoViewModel model)
		{
			if (model.UserName == Name)
			{
				this.RaisePropertyChanged(nameof(AvatarUrl));
			}
		}

		#endregion Methods
	}
}
