using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace Np2900.App.Controls;

/// <summary>
/// A popup (or context menu) that closes on an outside click is already shut when a click on
/// its own button arrives; this remembers that the very click closed it, so the button does
/// not open it again.
/// </summary>
public sealed class PopupToggle
{
    private readonly UIElement _button;
    // when a press on the button closed the popup; a click is over within this time
    private long _closedAt = long.MinValue;

    public PopupToggle(Popup popup, UIElement button)
    {
        _button = button;
        popup.Closed += (_, _) => Closed();
    }

    public PopupToggle(ContextMenu menu, UIElement button)
    {
        _button = button;
        menu.Closed += (_, _) => Closed();
    }

    private void Closed()
    {
        // the popup held the mouse, so the press is placed by position, not by IsMouseOver
        var onButton = new Rect(_button.RenderSize).Contains(Mouse.GetPosition(_button));
        _closedAt = onButton && Mouse.LeftButton == MouseButtonState.Pressed ? Environment.TickCount64 : long.MinValue;
    }

    /// <summary>True, once, when the click now landing on the button is the one that closed it.</summary>
    public bool ClickClosedIt()
    {
        var closed = Environment.TickCount64 - _closedAt < 1000;
        _closedAt = long.MinValue;
        return closed;
    }
}
