/*
 * A scroll viewer for help pages that scrolls on the mouse wheel wherever the pointer is, even
 * over a figure's button, which would otherwise keep the wheel from reaching the viewer.
 */
using System.Windows.Controls;
using System.Windows.Input;

namespace CalsaLio;

internal sealed class HelpScrollViewer : ScrollViewer
{
    /// <summary>
    /// The preview event reaches this viewer before any control inside it, so the wheel scrolls
    /// the page by a third of the wheel delta whatever element lies under the pointer.
    /// </summary>
    protected override void OnPreviewMouseWheel(MouseWheelEventArgs e)
    {
        base.OnPreviewMouseWheel(e);
        if (e.Handled || ScrollableHeight <= 0) return;
        ScrollToVerticalOffset(VerticalOffset - e.Delta / 3.0);
        e.Handled = true;
    }
}
