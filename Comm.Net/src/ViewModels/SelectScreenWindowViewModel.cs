/*
 * Lists the monitors FFmpegMonitorManager reports as "Screen 1", "Screen 2" and so on, and
 * previews the selected one. Each selection change closes the running FFmpegScreenSource and opens
 * one for the new screen, converting every raw frame into a bitmap in VideoFeed. Share closes the
 * preview and the window and then sends a ScreenConfigMessage with the chosen screen; Cancel only
 * closes the preview and the window.
 */
using Avalonia.Media.Imaging;
using Comm.Net.Messages;
using Comm.Net.Models;
using CommunityToolkit.Mvvm.Messaging;
using CSharp.WebRTC.FFmpeg.CrossPlatform.Integration.Extensions;
using ReactiveUI;
using SIPSorceryMedia.FFmpeg;
using System;
using System.Collections.ObjectModel;
using System.Reactive;
using System.Threading;
using System.Threading.Tasks;


namespace Comm.Net.ViewModels;

public class SelectScreenWindowViewModel : ViewModelBase
{
	public ObservableCollection<ScreenShareInfo> Screens { get; set; }

	private FFmpegVideoSource _videoSource;
	/// <summary>
	/// Initial and maximum count of 1 makes it a lock that can be held across awaits;
	/// OnSelectionChanged releases it in its finally block.
	/// </summary>
	private readonly SemaphoreSlim _selectionChange = new(1, 1);
	private ScreenShareInfo _selectedScreen;
	public ScreenShareInfo SelectedScreen
	{
		get => _selectedScreen;
		set
		{
			this.RaiseAndSetIfChanged(ref _selectedScreen, value);
			// OnSelectionChanged runs on every set, even when the value is unchanged, so
			// reassigning the same screen restarts its preview; setting null closes it.
			IsSelected = _selectedScreen != null;
			OnSelectionChanged();
		}
	}

	private Bitmap _videoFeed;
	public Bitmap VideoFeed
	{
		get => _videoFeed;
		set => this.RaiseAndSetIfChanged(ref _videoFeed, value);
	}

	private bool _isSelected;
	public bool IsSelected
	{
		get { return _isSelected; }
		set { this.RaiseAndSetIfChanged(ref _isSelected, value); }
	}

	public ReactiveCommand<Unit, Unit> CancelCommand { get; set; }
	public ReactiveCommand<Unit, Unit> ShareCommand { get; set; }

	public SelectScreenWindowViewModel()
	{
		Screens = new ObservableCollection<ScreenShareInfo>();
		RegisterCommands();
		LoadMonitors();
	}

	/// <summary>
	/// Needs at least one entry in Screens; with none, indexing throws ArgumentOutOfRangeException.
	/// </summary>
	public void SetDefaultScreen()
	{
		SelectedScreen = Screens[0];
	}

	private void LoadMonitors()
	{
		var monitorDevices = FFmpegMonitorManager.GetMonitorDevices();
		// A null device list leaves Screens empty; names are numbered from 1 in the order the
		// devices are returned.
		if (monitorDevices != null)
		{
			int index = 1;
			foreach (var monitor in monitorDevices)
			{
				Screens.Add(new ScreenShareInfo()
				{
					Name = $"Screen {index++}",
					Type = ShareObjectType.Screen,
					Screen = monitor,
				});
			}
		}
	}

	private void RegisterCommands()
	{
		CancelCommand = ReactiveCommand.Create(CancelShareScreen);
		ShareCommand = ReactiveCommand.Create(ShareScreen);
	}

	/// <summary>
	/// async void, so exceptions are caught here; runs one at a time, so a rapid reselection closes
	/// the preview the previous run opened before it opens its own.
	/// </summary>
	private async void OnSelectionChanged()
	{
		await _selectionChange.WaitAsync();
		try
		{
			if (SelectedScreen != null)
			{
				await CloseVideoSource();

                                // A monitor reporting zero width or height is captured as 1920 by
                                // 1080 from its own X and Y; otherwise its reported rectangle is
                                // used.
                                if (SelectedScreen.Screen.Rect.Width == 0 || SelectedScreen.Screen.Rect.Height == 0)
                                {
                                        var rectangle = SelectedScreen.Screen.Rect;
                                        rectangle.Width = 1920;
                                        rectangle.Height = 1080;
                                        rectangle.X = SelectedScreen.Screen.Rect.X;
                                        rectangle.Y = SelectedScreen.Screen.Rect.Y;
                                        _videoSource = new FFmpegScreenSource(SelectedScreen.Screen.Path, rectangle, 10);
                                }
				else
					_videoSource = new FFmpegScreenSource(SelectedScreen.Screen.Path, SelectedScreen.Screen.Rect, 10);

				if (_videoSource != null)
				{
					_videoSource.IsScreenShare = true;
					await _videoSource.StartVideo();
					// The frame handler is attached only after StartVideo completes, so frames
					// produced while starting are not previewed.
					_videoSource.OnVideoSourceRawSampleFaster += VideoSource_OnVideoSourceRawSampleFaster;
				}

			}
			else
			{
				await CloseVideoSource();
			}
		}
		catch (Exception ex)
		{
			// The failure is logged and shown, and the finally block still releases the semaphore
			// so later selections can run.
			Alpha.Logging.Log.Error("Error occurred while showing the video", ex, "OnSelectionChanged");
			await ShowMessage("Error occurred while showing the video");
		}
		finally
		{
			_selectionChange.Release();
		}
	}

	public async void CancelShareScreen()
	{
		await CloseVideoSource();
		Window.Close();
	}

	public async void ShareScreen()
	{
		// With nothing selected, sharing only logs and the window stays open.
		if (_selectedScreen == null)
		{
			Alpha.Logging.Log.Information("No screen is selected to share", "ShareScreen");
			return;
		}
		Alpha.Logging.Log.Information("Selected screen to share: " + _selectedScreen.Name, "ShareScreen");
		// The preview source is closed and the window closed before the selection is sent.
		await CloseVideoSource();
		Window.Close();
		WeakReferenceMessenger.Default.Send(new ScreenConfigMessage(_selectedScreen));
	}

	/// <summary>
	/// Builds a new bitmap per frame on the source's callback thread; a frame that fails to convert
	/// is logged and later frames are still handled.
	/// </summary>
	private void VideoSource_OnVideoSourceRawSampleFaster(uint durationMilliseconds, SIPSorceryMedia.Abstractions.RawImage rawImage)
	{
		try
		{
			RawImageExtension converter = new RawImageExtension();
			var previous = VideoFeed;
			VideoFeed = converter.ToAvaloniaBgr24BitmapUnsafe(rawImage, false);
			// The view takes the new frame on the UI thread, so the replaced one is released there after it.
			Avalonia.Threading.Dispatcher.UIThread.Post(() => previous?.Dispose());
		}
		catch (Exception ex)
		{
			Alpha.Logging.Log.Error("Failed to process video frame", ex, "VideoSource_OnVideoSourceRawSampleFaster");
		}
	}

	public async Task CloseVideoSource()
	{
		// Does nothing when no source is open. The handler is detached before Close so no frame
		// reaches VideoFeed after it is cleared.
		if (_videoSource != null)
		{
			_videoSource.OnVideoSourceRawSampleFaster -= VideoSource_OnVideoSourceRawSampleFaster;
			await _videoSource.Close();
			_videoSource = null;
			VideoFeed = null;
		}
	}
}
