/*
 * Sizes a window to its design size, shrunk to fit the screen's work area, and centres it on its
 * owner.
 */
using System.Windows;

namespace CalsaLio;

internal static class DialogSizing
{
    /// <summary>
    /// Each side shrinks to the work area; with keepAspectRatio both shrink by the smaller factor,
    /// so a 636 x 772 design on a 700-pixel-high screen becomes about 577 x 700. The minimums win
    /// over the shrinking.
    /// </summary>
    internal static void Fit(Window window, double width, double height, double minWidth, double minHeight, bool keepAspectRatio = false)
    {
        Rect area = SystemParameters.WorkArea;
        double x = Math.Min(1, area.Width / width), y = Math.Min(1, area.Height / height);
        if (keepAspectRatio) x = y = Math.Min(x, y);
        window.MinWidth = minWidth;
        window.MinHeight = minHeight;
        window.Width = Math.Max(minWidth, width * x);
        window.Height = Math.Max(minHeight, height * y);
        window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
    }
}
