// Stand-in for the MsBox.Avalonia package (not served): the button sets of a standard box and its results.
namespace MsBox.Avalonia.Enums
{
    /// <summary>The buttons a standard box shows.</summary>
    public enum ButtonEnum
    {
        Ok
    }

    /// <summary>The button a standard box was closed with; None when it was closed without one.</summary>
    public enum ButtonResult
    {
        None,
        Ok
    }
}
