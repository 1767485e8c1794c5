/*
 * Code-behind for the settings window that passes device selection changes and window closing on
 * to the SettingWindowViewModel held in DataContext. Each handler casts DataContext and does
 * nothing while it is null. A camera change stops the current preview, marks and saves the new
 * device, then previews it.
 */
using Avalonia.Controls;
using Avalonia.Input;

namespace Comm.Net.Views;

public partial class SettingWindow : Window
{
    public SettingWindow()
    {
        InitializeComponent();
        Closing += OnClosing;
        // Focus goes to the camera list once the window is shown, so keyboard selection starts
        // there.
        Opened += (sender, e) => { CameraCombo.Focus(); };
    }
    
    protected void OnClosing(object? sender, WindowClosingEventArgs e)
    {
        if (DataContext != null)
        {
            // Disposed first, so the save that Close makes does not select and preview a camera again.
            ((ViewModels.SettingWindowViewModel)DataContext).Dispose();
            ((ViewModels.SettingWindowViewModel)DataContext).Close();
        }
    }

    private void AudioInputSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (DataContext != null)
        {
            var ctx = (ViewModels.SettingWindowViewModel)DataContext;
            ctx.SaveAudioInputDevicesOnSelection();
        }
    }
    
    private void AudioOutputSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (DataContext != null)
        {
            var ctx = (ViewModels.SettingWindowViewModel)DataContext;
            ctx.SaveAudioOutputDevicesOnSelection();
        }
    }

    private void VideoSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (DataContext != null)
        {
            var ctx = (ViewModels.SettingWindowViewModel)DataContext;
            // The old preview is closed before the null check, so clearing the selection still
            // stops any running camera.
            ctx.CloseVideo();
            // SelectedItem is null when the list is emptied or the selection cleared; then no camera
            // is shown.
            var selectedItem = (sender as ComboBox).SelectedItem as Models.DeviceInfo;
            if (selectedItem is null) return;
            selectedItem.IsSelected = true;
            ctx.SelectedCameraDevice = selectedItem;
            ctx.SaveVideoDevicesOnSelection();
            ctx.ShowVideo(ctx.GetVideoPath());
        }
    }
    
    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            // Close raises Closing, so Escape goes through the same dispose-then-close steps in
            // OnClosing.
            Close();
        }
    }
}
