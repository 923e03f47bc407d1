/*
 * The content of the BrineRo Tools palette: a heading for each catalog panel and a button for
 * each enabled tool in it, in the order Plugin.Groups gives. A click runs the tool as the ribbon
 * does; F1 over a button opens its help topic.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Xml.Linq;

namespace CalsaLio;

internal sealed class ToolPaletteView : ScrollViewer
{
    private readonly StackPanel panel = new() { Margin = new Thickness(6) };

    internal ToolPaletteView()
    {
        Content = panel;
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        Background = DialogTheme.Background;
    }

    /// <summary>
    /// Rebuilds the palette from the catalog, leaving out the Favorites panel when it is hidden. A
    /// catalog that fails to load shows its message instead.
    /// </summary>
    internal void Reload()
    {
        panel.Children.Clear();
        List<XElement> groups;
        try { groups = Plugin.Groups(Plugin.Catalog()); }
        catch (Exception error)
        {
            panel.Children.Add(new TextBlock { Text = error.Message, TextWrapping = TextWrapping.Wrap, Foreground = Brushes.Firebrick });
            return;
        }
        foreach (var group in groups)
        {
            if (Plugin.GroupId(group) == "favorites" && !UiLanguage.ShowFavorites) continue;
            var tools = group.Elements("tool").Where(t => (string?)t.Attribute("enabled") != "false").ToList();
            if (tools.Count == 0) continue;
            string color = (string?)group.Attribute("color") ?? "#168EAA";
            panel.Children.Add(new TextBlock { Text = UiLanguage.Attribute(group, "title") ?? Plugin.GroupId(group), FontWeight = FontWeights.SemiBold,
                Foreground = DialogTheme.Heading, Margin = new Thickness(2, 10, 2, 4) });
            foreach (var tool in tools) panel.Children.Add(Button(tool, color));
        }
    }

    private static Button Button(XElement tool, string color)
    {
        var content = new StackPanel { Orientation = Orientation.Horizontal };
        content.Children.Add(new Image { Source = Plugin.LoadIcon((string?)tool.Attribute("icon16"), 16, (string?)tool.Attribute("icon") ?? "CB", color),
            Width = 16, Height = 16, Margin = new Thickness(0, 0, 8, 0) });
        content.Children.Add(new TextBlock { Text = (UiLanguage.Attribute(tool, "title") ?? "").Replace('\n', ' '), VerticalAlignment = VerticalAlignment.Center });
        string description = UiLanguage.Attribute(tool, "description") ?? "";
        var button = new Button
        {
            Content = content,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(6, 4, 6, 4),
            Margin = new Thickness(0, 1, 0, 1),
            Background = DialogTheme.Surface,
            BorderBrush = DialogTheme.Outline,
            ToolTip = (description.Length > 0 ? description + "\n" : "") + Plugin.CommandHint((string?)tool.Attribute("command"))
        };
        button.Click += (_, _) => Plugin.ExecuteTool(tool);
        BrineroHelp.Attach(button, (string?)tool.Attribute("helpTopic"));
        return button;
    }
}
