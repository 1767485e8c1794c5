// Stand-in for the MsBox.Avalonia package (not served): builds the message-box windows and hands back the
// button pressed.
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Layout;
using Avalonia.Media;
using MsBox.Avalonia.Base;
using MsBox.Avalonia.Dto;
using MsBox.Avalonia.Enums;

namespace MsBox.Avalonia.Base
{
    /// <summary>
    /// Only the two window methods are here, whereas the IMsBox&lt;T&gt; of MsBox.Avalonia also has
    /// ShowAsync and other ways to show a box.
    /// </summary>
    public interface IMsBox<T>
    {
        /// <summary>Shows the box on its own; completes with the button pressed when it closes.</summary>
        Task<T> ShowWindowAsync();

        /// <summary>Shows the box modal to owner (on its own when owner is null).</summary>
        Task<T> ShowWindowDialogAsync(Window owner);
    }
}

namespace MsBox.Avalonia
{
    public static class MessageBoxManager
    {
        public static IMsBox<ButtonResult> GetMessageBoxStandard(MessageBoxStandardParams @params)
        {
            // ButtonEnum.Ok is the only layout: one "Ok" button.
            var buttons = new List<(string, ButtonResult)> { ("Ok", ButtonResult.Ok) };
            return new MsBoxWindow<ButtonResult>(@params, @params.ContentHeader, buttons, ButtonResult.None);
        }

        public static IMsBox<string> GetMessageBoxCustom(MessageBoxCustomParams @params)
        {
            var buttons = (@params.ButtonDefinitions ?? Enumerable.Empty<Models.ButtonDefinition>())
                .Select(b => (b.Name, b.Name)).ToList();
            return new MsBoxWindow<string>(@params, null, buttons, null);
        }
    }

    internal class MsBoxWindow<T> : IMsBox<T>
    {
        private readonly AbstractMessageBoxParams _params;
        private readonly string _header;
        private readonly List<(string Label, T Result)> _buttons;
        private readonly T _noChoice;

        public MsBoxWindow(AbstractMessageBoxParams @params, string header, List<(string, T)> buttons, T noChoice)
        {
            _params = @params;
            _header = header;
            _buttons = buttons;
            _noChoice = noChoice;
        }

        public Task<T> ShowWindowAsync() => Show(null);

        public Task<T> ShowWindowDialogAsync(Window owner) => Show(owner);

        private Task<T> Show(Window owner)
        {
            var done = new TaskCompletionSource<T>();
            T chosen = _noChoice;
            var align = _params.ShowInCenter ? HorizontalAlignment.Center : HorizontalAlignment.Left;
            var window = new Window
            {
                Title = _params.ContentTitle ?? string.Empty,
                WindowStartupLocation = _params.WindowStartupLocation,
                CanResize = _params.CanResize,
                Topmost = _params.Topmost,
                SizeToContent = _params.Width.HasValue ? SizeToContent.Height : SizeToContent.WidthAndHeight,
                MinWidth = 250,
            };
            if (_params.WindowIcon != null) window.Icon = _params.WindowIcon;
            if (_params.Width.HasValue) window.Width = _params.Width.Value;

            var panel = new StackPanel { Margin = new global::Avalonia.Thickness(15), Spacing = 10 };
            if (!string.IsNullOrEmpty(_header))
            {
                panel.Children.Add(new TextBlock { Text = _header, FontWeight = FontWeight.Bold, HorizontalAlignment = align });
            }
            panel.Children.Add(MessageText(align));

            var buttonRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                HorizontalAlignment = _params.ShowInCenter ? HorizontalAlignment.Center : HorizontalAlignment.Right
            };
            foreach (var (label, result) in _buttons)
            {
                var button = new Button { Content = label };
                button.Click += (_, _) =>
                {
                    chosen = result;
                    window.Close();
                };
                buttonRow.Children.Add(button);
            }
            panel.Children.Add(buttonRow);
            window.Content = panel;

            if (_params.CloseOnClickAway) window.Deactivated += (_, _) => window.Close();
            window.Closed += (_, _) => done.TrySetResult(chosen);

            if (owner != null) window.ShowDialog(owner);
            else window.Show();
            return done.Task;
        }

        /// <summary>With Markdown, the parts between ** pairs are bold.</summary>
        private TextBlock MessageText(HorizontalAlignment align)
        {
            var text = new TextBlock { TextWrapping = TextWrapping.Wrap, HorizontalAlignment = align };
            string message = _params.ContentMessage ?? string.Empty;
            if (!_params.Markdown)
            {
                text.Text = message;
                return text;
            }

            // Only bold marked by ** is handled here, whereas MsBox.Avalonia renders the message
            // as Markdown.
            string[] parts = message.Split("**");
            text.Inlines = new InlineCollection();
            for (int i = 0; i < parts.Length; i++)
            {
                text.Inlines.Add(new Run(parts[i]) { FontWeight = i % 2 == 1 ? FontWeight.Bold : FontWeight.Normal });
            }
            return text;
        }
    }
}
