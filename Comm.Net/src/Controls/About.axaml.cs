/*
 * Loads an about panel from its XAML markup, sets the close button's left margin by platform, and
 * exposes tap handlers that each open a fixed web page externally. Each handler catches and logs
 * any exception, so a failed launch stays inside the tap event.
 */
using System;
using System.Runtime.InteropServices;
using Alpha.Logging;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Markup.Xaml;
using Avalonia.Platform;
using Comm.Net.Utility;

namespace Comm.Net.Controls;

public class About : UserControl
{
    internal Button CloseButton;

    public About()
    {
        // Loading must come before FindControl; otherwise the named button doesn't exist yet and
        // the margin assignment throws.
        AvaloniaXamlLoader.Load(this);
        CloseButton = this.FindControl<Button>("CloseButton");
        // Only the left margin differs: 120 on Linux, 150 elsewhere.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            CloseButton.Margin = new Thickness(120, 5, 10, 0);
        }
        else
        {
            CloseButton.Margin = new Thickness(150, 5, 10, 0);
        }
    }

    public void AppStore_Clicked(object sender, TappedEventArgs e)
    {
        try
        {
            Utility.Utility.OpenUrl("https://apps.apple.com/us/app/sample-messenger/id1000000000");
        }
        catch (Exception ex)
        {
            Log.Error("There was an error opening the call in a external browser", ex);
        }
    }

    public void DravaNixWebsite_Clicked(object sender, TappedEventArgs e)
    {
        try
        {
            Utility.Utility.OpenUrl("https://www.messenger.example");
        }
        catch (Exception ex)
        {
            Log.Error("There was an error opening the call in a external browser", ex);
        }
    }

    public void PlayStore_Clicked(object sender, TappedEventArgs e)
    {
        try
        {
            Utility.Utility.OpenUrl("https://play.google.com/store/apps/details?id=com.example.messenger");
        }
        catch (Exception ex)
        {
            Log.Error("There was an error opening the call in a external browser", ex);
        }
    }
}
