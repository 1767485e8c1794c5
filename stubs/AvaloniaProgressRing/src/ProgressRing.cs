// Stand-in for the Deadpikle.AvaloniaProgressRing package (not served): a spinning ring shown while
// IsActive is true; its look is in Styles/ProgressRing.xaml, which the application includes.
using Avalonia;
using Avalonia.Controls.Primitives;

namespace AvaloniaProgressRing
{
    public class ProgressRing : TemplatedControl
    {
        public static readonly StyledProperty<bool> IsActiveProperty =
            AvaloniaProperty.Register<ProgressRing, bool>(nameof(IsActive));

        public bool IsActive
        {
            get => GetValue(IsActiveProperty);
            set => SetValue(IsActiveProperty, value);
        }
    }
}
