/*
 * Shows an incoming call, passes the user's accept or reject choice to its IncomingCallViewModel,
 * records it in Status and closes. On closing, any Status other than Accepted or Rejected is
 * reported to the view model as a call not received, and then the view model is closed. Status
 * must therefore be set before Close runs.
 */
#pragma warning disable CS0105

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Comm.Net.Models;
using Comm.Net.ViewModels;
using System;
using System.Runtime.InteropServices;

namespace Comm.Net.Views
{
    public partial class IncomingCallView : Window
    {
        /// <summary>
        /// Set by the button handlers and read by OnClosing.
        /// </summary>
        public CallReceiveStatus Status { get; set; }
        public IncomingCallView()
        {
            InitializeComponent();

            // If no control named MainBorder is found, the corner radius is left unchanged.
            if (!IsWindows11())
            {
                Border? border = this.FindControl<Border>("MainBorder");
                if (border != null)
                    border.CornerRadius = new CornerRadius(30);
            }

            Closing += OnClosing;
}

        private bool IsWindows11()
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                // Windows 11 still reports major version 10, so only the build number tells it
                // apart. For example, 10.0.22631 returns true and 10.0.19045 returns false.
                var version = Environment.OSVersion.Version;

                // Windows 11 is version 10.0.22000.0 or higher
                if (version.Major >= 10 && version.Build >= 22000)
                {
                    return true;
                }
            }
            return false;
        }

        public void Closed_Button_Clicked(object sender, RoutedEventArgs e)
        {
            // Without this view model the window stays open.
            if (DataContext is IncomingCallViewModel vm)
            {
                vm.RejectCall();
                Status = CallReceiveStatus.Rejected;
                this.Close();
            }
        }

        public void Accept_Button_Clicked(object sender, RoutedEventArgs e)
        {
            if (DataContext is IncomingCallViewModel vm)
            {
                vm.AcceptCall();
                Status = CallReceiveStatus.Accepted;
                this.Close();
            }
        }

        protected void OnClosing(object? sender, WindowClosingEventArgs e)
        {
            if (DataContext is IncomingCallViewModel vm)
            {
                switch (Status)
                {
                    case CallReceiveStatus.Accepted:
                    case CallReceiveStatus.Rejected:
                        break;
                    // Covers any close that no button started.
                    default:
                        vm.CallNotReceived();
                        break;
                }
                vm.Close();
            }
        }

        private void OnPointerPressed(object sender, PointerPressedEventArgs e)
        {
            // Only a left-button press starts a window drag.
            if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
                BeginMoveDrag(e);
        }
    }
}
