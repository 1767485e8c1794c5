/*
 * Combo box that keeps the stock ComboBox theme but whose mouse wheel never changes the selection.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;

namespace Comm.Net.Controls;

public class CustomComboBox : ComboBox
{
    protected override Type StyleKeyOverride => typeof(ComboBox);

    /// <summary>
    /// Base is never called; unhandled wheel events bubble on to ancestors.
    /// </summary>
    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        if (IsDropDownOpen)
        {
            // Ignore scrolling while dropdown is open
            e.Handled = true;
        }
    }
}
