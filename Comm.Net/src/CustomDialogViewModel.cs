using System.Reactive;
using Avalonia.Controls;
using ReactiveUI;

// This class is a basic custom dialog ViewModel.

#pragma warning disable
public class CustomDialogViewModel : ReactiveObject
{
    
    // Backing field for the Message property, encapsulating the string value
    private string _message;

    // Property to access and modify the _message field
    public string Message
    {
        get => _message;
        // Raises a change notification only when the text differs, letting the bound view refresh.
        set => this.RaiseAndSetIfChanged(ref _message, value);
    }


#pragma warning restore

    // Backing field for the dialog window reference
    private Window _dialogWindow; 

    // Commands to handle dialog actions (OK and Cancel)
    public ReactiveCommand<Unit, bool> OkCommand { get; }
    public ReactiveCommand<Unit, bool> CancelCommand { get; }

    // Constructor to initialize the ViewModel with a reference to the dialog window
    public CustomDialogViewModel(Window dialogWindow)
    {
        // Initialize the dialog window reference
        _dialogWindow = dialogWindow;

        // Initialize the OkCommand with a method to close the dialog and return true
        OkCommand = ReactiveCommand.Create(() =>
        {
            // Close hands true to whoever awaits the window's dialog result; the command also
            // returns true so its subscribers see the same choice.
            CloseDialog(true);
            return true;
        });

        // Initialize the CancelCommand with a method to close the dialog and return false
        CancelCommand = ReactiveCommand.Create(() =>
        {
            // Cancel closes the window with false, so an awaiting caller reads it as declined.
            CloseDialog(false);
            return false;
        });
    }

    // Method to close the dialog and pass the result
    private void CloseDialog(bool dialogResult)
    {
        // The choice reaches the caller only through Close, so this window must be the one that
        // was opened as the dialog.
        _dialogWindow.Close(dialogResult);
    }
}
