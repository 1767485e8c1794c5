/*
 * Declares a user control whose visual content comes from its XAML markup, which is loaded during
 * construction.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Markup.Xaml;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;

namespace Comm.Net.Controls;

public class CallButtons: UserControl
{
    public CallButtons()
    {
        InitializeComponent();

    }

    /// <summary>
    /// Passing false skips loading the markup, so the control gets none of its XAML-defined
    /// content.
    /// </summary>
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
