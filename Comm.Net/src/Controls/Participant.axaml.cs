/*
 * User control whose code-behind only loads its XAML layout.
 */
using Avalonia.Controls;

namespace Comm.Net.Controls;

public partial class Participant : UserControl
{
    public Participant()
    {
        InitializeComponent();
    }
}
