/*
 * Loads the app's windows and controls in a headless Avalonia session and checks three things:
 * that App.axaml's resources and styles resolve, that the participant tile swaps its avatar for
 * the video frame, and that the tray menu is bound to the view model's commands. UseAppResources
 * copies a fresh App's resources and styles into the test application, so it must run before any
 * window is built. It does the copy once per process and treats one resource key as the marker
 * that it is done. The tray test skips that copy and builds its own App, whose DataContext
 * supplies the commands.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Headless.XUnit;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.VisualTree;
using AvaloniaProgressRing;
using Comm.Net.Controls;
using Comm.Net.Helpers;
using Comm.Net.ViewModels;
using Comm.Net.Views;
using Xunit;

namespace CommNet.Tests.App;

/// <summary>
/// The windows and controls load against App.axaml's resources, styles and the shipped assets (a
/// missing key or asset throws at load).
/// </summary>
public class MarkupTests
{
    /// <summary>Puts Comm.Net's App.axaml resources and styles into the test assembly's headless application.</summary>
    internal static void UseAppResources()
    {
        var current = Application.Current!;
        // The converter key marks that the copy already ran. Re-assigning a resource is harmless,
        // but a second AddRange would add every style again.
        if (current.Resources.ContainsKey("InvertedBoolConverter")) return;
        var app = new Comm.Net.App();
        // Initialize loads App.axaml into this throwaway instance and fills its Resources and
        // Styles, which are then moved across.
        app.Initialize();
        foreach (var resource in app.Resources) current.Resources[resource.Key] = resource.Value;
        // ToList snapshots the styles so the source collection can be cleared before they are
        // added to the test application.
        var styles = app.Styles.ToList();
        app.Styles.Clear();
        current.Styles.AddRange(styles);
    }

    [AvaloniaFact]
    public void Windows_load_with_the_app_resources()
    {
        UseAppResources();
        // Show runs each window's templates and bindings against the copied resources; Hide keeps
        // the windows from piling up in the session.
        foreach (var window in new Window[] { new AudioCallWindow(), new SettingWindow(), new SelectScreenWindow(), new IncomingCallView() })
        {
            window.Show();
            window.Hide();
        }

        // The ProgressRing's look comes from the style file App.axaml includes.
        var ring = new ProgressRing { IsActive = true };
        // Showing the ring in a window applies its template. The Arc only exists if the included
        // style took effect.
        new Window { Content = ring }.Show();
        Assert.Contains(ring.GetVisualDescendants(), v => v is Arc { IsVisible: true });
    }

    [AvaloniaFact]
    public void Participant_tile_shows_the_avatar_until_the_video_is_on()
    {
        UseAppResources();
        // No RemoteVideo yet and video still muted, so the tile should show the placeholder and
        // the status text.
        var participant = new VideoViewModel { UserName = "Ann", Status = "Ringing", IsAudioMuted = true };
        var tile = new ParticipantTile { DataContext = participant };
        new Window { Content = tile, Width = 300, Height = 300 }.Show();
        // The first visible UniformToFill image follows whichever of the avatar or the video image
        // the tile currently shows.
        Image Shown() => tile.GetVisualDescendants().OfType<Image>().First(i => i.IsEffectivelyVisible && i.Stretch == Stretch.UniformToFill);

        // Assert.Same needs GetProfileImagePlaceHolder to return the same bitmap instance on each
        // call.
        Assert.Same(ImageHelper.GetProfileImagePlaceHolder(), Shown().Source);
        Assert.Contains(tile.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == "Ringing" && t.IsEffectivelyVisible);

        // A 4 by 4 BGRA bitmap at 96 DPI is enough to serve as a frame object that can be told
        // apart by reference.
        var frame = new WriteableBitmap(new PixelSize(4, 4), new Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Premul);
        participant.RemoteVideo = frame;
        // With a frame set, unmuting the video should switch the shown image from the avatar to
        // that frame.
        participant.IsVideoMuted = false;
        Assert.Same(frame, Shown().Source);
    }

    [AvaloniaFact]
    public void Tray_menu_runs_the_AppViewModel_commands()
    {
        // A separate App instance is needed because the tray icons are read from this App; its
        // DataContext feeds the menu's command bindings.
        var app = new Comm.Net.App();
        app.Initialize();
        var vm = new AppViewModel();
        app.DataContext = vm;

        // Single fails unless App.axaml declares exactly one tray icon. The menu items are then
        // found by header text.
        var items = TrayIcon.GetIcons(app).Single().Menu!.Items.OfType<NativeMenuItem>().ToList();
        Assert.Same(vm.ShowConfigWindow, items.Single(i => i.Header == "Settings").Command);
        Assert.Same(vm.ExitCommand, items.Single(i => i.Header == "Exit").Command);
    }
}
