// Stand-in for the MsBox.Avalonia package (not served): the settings of a standard and a custom box.
using System.Collections.Generic;
using Avalonia.Controls;
using MsBox.Avalonia.Enums;
using MsBox.Avalonia.Models;

namespace MsBox.Avalonia.Models
{
    /// <summary>One button of a custom box; its Name is the label and the box's result.</summary>
    public class ButtonDefinition
    {
        public string Name { get; set; }
    }
}

namespace MsBox.Avalonia.Dto
{
    public abstract class AbstractMessageBoxParams
    {
        public string ContentTitle { get; set; }
        public string ContentMessage { get; set; }
        public WindowIcon WindowIcon { get; set; }
        /// <summary>Centres the text and buttons in the box.</summary>
        public bool ShowInCenter { get; set; }
        public WindowStartupLocation WindowStartupLocation { get; set; } = WindowStartupLocation.CenterScreen;
        public bool CanResize { get; set; }
        /// <summary>Closes the box, with no button chosen, when it loses focus.</summary>
        public bool CloseOnClickAway { get; set; }
        /// <summary>The message may mark bold text with **.</summary>
        public bool Markdown { get; set; }
        /// <summary>Fixed width; unset, the box sizes to its content.</summary>
        public double? Width { get; set; }
        public bool Topmost { get; set; }
    }

    public class MessageBoxStandardParams : AbstractMessageBoxParams
    {
        public string ContentHeader { get; set; }
        public ButtonEnum ButtonDefinitions { get; set; } = ButtonEnum.Ok;
    }

    public class MessageBoxCustomParams : AbstractMessageBoxParams
    {
        public IEnumerable<ButtonDefinition> ButtonDefinitions { get; set; }
    }
}
