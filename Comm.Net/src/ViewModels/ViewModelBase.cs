/*
 * Base view model providing change-notifying Title and IsShowingPopup on top of ReactiveObject,
 * the app icon, and static helpers that create the settings and audio-call windows or shut the
 * application down. It also has two chains of message-box overloads that fill in null titles and
 * headers and an Ok button. ShowMessage opens a non-modal box, and ShowMessageDialog opens one
 * modal to a given owner window.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Comm.Net.Utility;
using Comm.Net.Views;
using Extensions;
using MsBox.Avalonia;
using MsBox.Avalonia.Dto;
using MsBox.Avalonia.Enums;
using ReactiveUI;
using Application = Avalonia.Application;

namespace Comm.Net.ViewModels;

public class ViewModelBase: ReactiveObject
{
    private string _title;
    private bool _isShowingPopup;

    /// <summary>
    /// Set by ShowAudioCallWindow on the call view model before that model prepares itself.
    /// </summary>
    public Window Window { set; get; }
    public string Title
    {
        // RaiseAndSetIfChanged notifies only when the new value differs from the stored one.
        set => this.RaiseAndSetIfChanged(ref _title, value);
        get => _title;
    }

    public  WindowIcon Icon
    {
        // A new icon is built on every read from app-logo.ico next to the executing assembly.
        get
        {
            string appDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location); 
            return new WindowIcon(appDirectory + "/app-logo.ico");
        }
    }

    public bool IsShowingPopup
    {
        set => this.RaiseAndSetIfChanged(ref _isShowingPopup, value);
        get => _isShowingPopup;
    }
    

    
    /// <summary>
    /// Only creates and binds the window; the caller must show it.
    /// </summary>
    public static SettingWindow ShowSettingsWindow(SettingWindowViewModel viewModel)
    {
        var window = new SettingWindow
        {
            DataContext = viewModel
        };
        return window;
    }

    /// <summary>
    /// The args parameter is not used. Window is assigned before Prepare and ShowUI(false) run, and
    /// the window is returned without being shown.
    /// </summary>
    public static AudioCallWindow ShowAudioCallWindow(string[] args,AudioCallViewModel callViewModel)
    {
        var window = new AudioCallWindow
        {
            DataContext = callViewModel
        };
        
        callViewModel.Window = window;
        callViewModel.Prepare();
        callViewModel.ShowUI(false);
        
        return window;
    }

    /// <summary>
    /// Returns false when no application instance exists, otherwise whatever the application's
    /// shutdown call returns.
    /// </summary>
    public static bool TryShutdown(Int32 exitCode = 0)
    {
        return Application.Current != null && Application.Current.TryShutdown(exitCode);
    }

    public static bool Shutdown()
    {
        return Application.Current != null && Application.Current.Shutdown();
    }
    #region MessageBox
    
    /// <summary>
    /// Overload chain: a missing title or header becomes null and the buttons default to Ok.
    /// </summary>
    public async Task<ButtonResult> ShowMessage(string message)
    {
        return await ShowMessage(null,message);
        
    }

    public async Task<ButtonResult> ShowMessage(string title,string message)
    {
        return await ShowMessage(title,null,message);
        
    }

    public async Task<ButtonResult> ShowMessage(string title,string header,string message)
    {
        return await ShowMessage(title,header,message, ButtonEnum.Ok);
    }

    /// <summary>
    /// ShowWindowAsync opens the box without an owner, so CenterOwner has no window to centre on,
    /// and ShowInCenter is also set.
    /// </summary>
    public async Task<ButtonResult> ShowMessage(string title,string header,string message, ButtonEnum buttonLayout )
    {
        var paramData = new MessageBoxStandardParams()
        {
            ContentTitle = title,
            ContentHeader = header,
            ContentMessage = message,
            ButtonDefinitions = buttonLayout,
            WindowIcon = null,
            ShowInCenter = true,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        
        var messageBoxItem = MessageBoxManager.GetMessageBoxStandard(paramData);
        
        return await messageBoxItem.ShowWindowAsync();
    }
    
    /// <summary>
    /// Same chain as ShowMessage, but ending in a dialog owned by ownerWindow.
    /// </summary>
    public async Task<ButtonResult> ShowMessageDialog(string message, Window ownerWindow)
    {
        return await ShowMessageDialog(null,message,ownerWindow);
        
    }

    public async Task<ButtonResult> ShowMessageDialog(string title,string message,Window ownerWindow)
    {
        return await ShowMessageDialog(title,null,message, ownerWindow);
        
    }

    public async Task<ButtonResult> ShowMessageDialog(string title,string header,string message,Window ownerWindow)
    {
        return await ShowMessageDialog(title,header,message, ButtonEnum.Ok, ownerWindow);
    }

    public async Task<ButtonResult> ShowMessageDialog(string title,string header,string message, ButtonEnum buttonLayout,Window ownerWindow)
    {
        var paramData = new MessageBoxStandardParams()
        {
            ContentTitle = title,
            ContentHeader = header,
            ContentMessage = message,
            ButtonDefinitions = buttonLayout,
            WindowIcon = null,
            ShowInCenter = true,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        
        var messageBoxItem = MessageBoxManager.GetMessageBoxStandard(paramData);
        
        // ShowWindowDialogAsync makes the box modal to ownerWindow and completes with the button
        // pressed.
        return await messageBoxItem.ShowWindowDialogAsync(ownerWindow);
    }
    #endregion
}
