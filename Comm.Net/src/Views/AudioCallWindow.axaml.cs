/*
 * Avalonia window for an audio call that only truly closes at application shutdown; otherwise
 * closing ends the call through the view model and just hides the window. The constructor stores
 * itself as the static instance and wires the error popup's Closed event and close button. Every
 * handler checks DataContext for null, then casts it to AudioCallViewModel.
 */
using Avalonia.Controls;
using Alpha.Logging;
using Avalonia.Interactivity;
using Comm.Net.ViewModels;
using System;

using Avalonia.Controls.Primitives;
using Avalonia.Input;

namespace Comm.Net.Views;

public partial class AudioCallWindow : Window
{
    private readonly Popup _errorPopup;
    private readonly Button _closeBtn;

    /// <summary>
    /// Overwritten by each constructed window, so it refers to the latest one.
    /// </summary>
    public static AudioCallWindow Instance { get; private set; }
    private AudioCallViewModel? _vm;
    public AudioCallWindow()
    {
        Instance = this;
        InitializeComponent();

        Closing += OnClosing;

        _errorPopup = this.FindControl<Popup>("ErrorPopup");
        _errorPopup.Closed += OnPopupClosed;

        _closeBtn = this.FindControl<Button>("CloseErrorPopup");
        _closeBtn.Click += CloseButton_Click;

        if (DataContext != null)
        {
            _vm = (AudioCallViewModel)DataContext;
        }

    }

    private void CloseButton_Click(object? sender, RoutedEventArgs e)
    {
        // Hides the whole window, not only the popup.
        Hide();
        if (DataContext != null)
        {
            ((AudioCallViewModel)DataContext).IsShowErrorPopup = false;
        }
    }
    private void OnPopupClosed(object? sender, EventArgs e)
    {
        Hide();

        if (DataContext != null)
        {
            ((AudioCallViewModel)DataContext).IsShowErrorPopup = false;
        }
    }

    /// <summary>
    /// Any pointer release anywhere on the window clears the view model's popup flag.
    /// </summary>
    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        if (DataContext != null)
        {
            _vm = (AudioCallViewModel)DataContext;

            _vm.IsShowingPopup = false;
        }

    }

    protected void OnClosing(object? sender, WindowClosingEventArgs e)
    {
        Log.Information("Closing audio call window", "OnClosing");
        if (DataContext != null)
        {
            _vm = (AudioCallViewModel)DataContext;
            _vm.SendDisconnectionMessage();

            _vm.EndCall(null);
        }
        // Cancelling keeps the window object alive for reuse after the call has been ended above.
        if (e.CloseReason == WindowCloseReason.ApplicationShutdown) e.Cancel = false;
        else e.Cancel = true;
        (sender as Window)?.Hide();
    }

    private void AlertCloseButton_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext != null)
        {
            _vm = (AudioCallViewModel)DataContext;
            _vm.IsCameraInUse = false;
        }
    }
}
