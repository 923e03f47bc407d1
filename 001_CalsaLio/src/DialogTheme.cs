/*
 * The colours and the two building blocks every BrineRo dialog shares: a titled group box and a
 * fixed-size action button, filled with the accent colour when it is the highlighted action.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace CalsaLio;

internal static class DialogTheme
{
    private static SolidColorBrush Brush(string color)
    {
        var brush = (SolidColorBrush)new BrushConverter().ConvertFromString(color)!;
        brush.Freeze();
        return brush;
    }

    internal static readonly Brush Background = Brush("#EEF2F7");
    internal static readonly Brush Surface = Brush("#FAFBFD");
    internal static readonly Brush Ink = Brush("#172033");
    internal static readonly Brush Muted = Brush("#526176");
    internal static readonly Brush Heading = Brush("#202E3F");
    internal static readonly Brush Accent = Brush("#235692");
    internal static readonly Brush Divider = Brush("#C0CAD7");
    internal static readonly Brush Outline = Brush("#C0CAD7");
    internal static readonly Brush Pressed = Brush("#E2E9F3");

    internal static GroupBox Group(string title, UIElement content) => new()
    {
        Header = new TextBlock { Text = title, FontWeight = FontWeights.SemiBold, Foreground = Heading },
        Content = content,
        Background = Surface,
        BorderBrush = Outline,
        BorderThickness = new Thickness(1),
        Padding = new Thickness(2)
    };

    internal static Button ActionButton(string title, bool highlighted = false) => new()
    {
        Content = title,
        Width = 100,
        Height = 32,
        Margin = new Thickness(4),
        Background = highlighted ? Accent : Surface,
        Foreground = highlighted ? Brushes.White : Ink,
        BorderBrush = highlighted ? Accent : Outline,
        FontWeight = highlighted ? FontWeights.SemiBold : FontWeights.Normal
    };
}
