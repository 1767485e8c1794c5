/*
 * Avalonia window whose controls come from its paired XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Comm.Net.ViewModels;

namespace Comm.Net.Views;

public partial class SelectScreenWindow : Window
{
    public SelectScreenWindow()
    {
        // Builds the XAML-defined controls; without this call the window stays empty.
        InitializeComponent();
    }
}
