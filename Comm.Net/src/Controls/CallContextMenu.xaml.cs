/*
 * Avalonia user control that loads its markup when constructed and, when a popup closes, clears
 * the popup-showing flag on the bound view model.
 */
using Avalonia.Controls;
using Comm.Net.ViewModels;
using Avalonia.Markup.Xaml;

namespace Comm.Net.Controls;

public class CallContextMenu : UserControl
{
    public CallContextMenu()
    {
        this.InitializeComponent();
    }

    private void Popup_Closed(object sender, System.EventArgs e)
    {
        if (this.DataContext is not null)
        {
            // A direct cast throws if the data context is not a ViewModelBase.
            ViewModelBase viewModel = (ViewModelBase)this.DataContext;
            viewModel.IsShowingPopup = false;
        }
    }
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml) {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
