/*
 * Dialog window that loads its logo image from disk when it is constructed.
 */
using Avalonia.Controls;
using System.IO;
using System.Reflection;
using Avalonia.Media.Imaging;
using Avalonia;
using Avalonia.Styling;
using Avalonia.Media.Immutable;
using Avalonia.Layout;
using Avalonia.Media;

namespace Comm.Net.Controls;

public partial class CustomDialog : Window
{
    public CustomDialog()
    {
        InitializeComponent();
        // The path is resolved against the assembly's folder, not the working directory, so the
        // PNG must be deployed beside it.
        Logo.Source = new Bitmap(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Assets/Images/CommChatLogo.png"));
    }
}
