using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Comm.Net.Controls
{
    /// <summary>
    /// A tile for a participant in a call.
    /// </summary>
    public class ParticipantTile : UserControl
    {
        public ParticipantTile()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Loads the matching XAML; passing false skips loading and leaves the control empty.
        /// </summary>
        public void InitializeComponent(bool loadXaml = true)
        {
            if (loadXaml)
            {
                global::Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
            }
        }
    }
}
