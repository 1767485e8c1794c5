/*
 * Loads the control's markup, finds its named scroll viewer, and opens the context menu of any
 * control whose tap reaches the handler.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;

namespace Comm.Net.Controls;

    public class ParticipantList : UserControl
    {
        internal ScrollViewer ParticipantScrollViewer;

        public ParticipantList()
        {
            InitializeComponent();
        }

        private void InputElement_OnTapped(object sender, TappedEventArgs e)
        {
            if (sender is Control control)
            {
                control.ContextMenu.Open();
            }
        }
        
        public void InitializeComponent(bool loadXaml = true)
        {
            if (loadXaml)
            {
                AvaloniaXamlLoader.Load(this);
            }

            ParticipantScrollViewer = this.FindNameScope()?.Find<ScrollViewer>("ParticipantScrollViewer");
        }
    }
