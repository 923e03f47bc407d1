/*
 * Builds the Color Map dialog in code from an array of saved state and returns the edited state.
 * Values 0 to 6 are the new colour for objects of the index colours 1 to 7: a number from 1 to
 * 255, ByLayer, ByBlock, or blank to leave that colour as it is. Value 7 is the scope, "selection"
 * or "drawing", and value 8 is "1" to change objects inside block definitions too.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace CalsaLio;

internal sealed class ColorMapWindow : Window
{
    private static readonly string[] Sources = { "1 Red", "2 Yellow", "3 Green", "4 Cyan", "5 Blue", "6 Magenta", "7 White" };
    private readonly TextBox[] colors = new TextBox[7];
    private readonly RadioButton drawing;
    private readonly CheckBox blocks;
    private readonly TextBlock status = DialogUi.Text("");

    /// <summary>Null until OK succeeds; then the nine values in the order of the incoming state.</summary>
    internal string[] Settings { get; private set; }

    internal ColorMapWindow(string[] state)
    {
        var outer = DialogUi.Setup(this, "Color Map", "color-map"); outer.Width = 420;
        var map = new StackPanel { Margin = new Thickness(9) };
        DialogUi.Group(outer, "New color for each source color", map);
        for (int i = 0; i < colors.Length; i++)
        {
            colors[i] = DialogUi.Input(state[i]);
            DialogUi.Row(map, Sources[i] + ":", colors[i], 90);
        }
        map.Children.Add(DialogUi.Text("1 to 255, ByLayer or ByBlock. Leave blank to keep the color."));
        var scope = new StackPanel { Margin = new Thickness(9) };
        DialogUi.Group(outer, "Apply to", scope);
        scope.Children.Add(new RadioButton { Content = "Selected objects", GroupName = "scope", IsChecked = state[7] != "drawing", Margin = new Thickness(0, 3, 0, 3) });
        drawing = new RadioButton { Content = "Whole drawing", GroupName = "scope", IsChecked = state[7] == "drawing", Margin = new Thickness(0, 3, 0, 3) };
        scope.Children.Add(drawing);
        blocks = new CheckBox { Content = "Also change objects inside block definitions", IsChecked = state[8] == "1", Margin = new Thickness(0, 6, 0, 3) };
        scope.Children.Add(blocks);
        status.Foreground = Brushes.Firebrick;
        outer.Children.Add(status);
        var apply = DialogUi.Button("OK", true);
        apply.Click += delegate { Finish(); };
        DialogUi.Footer(outer, this, apply, "color-map", "2026-10-29");
        Loaded += delegate { colors[0].Focus(); };
    }

    /// <summary>
    /// "bylayer" and "BYBLOCK" become ByLayer and ByBlock, and " 12 " becomes "12"; anything
    /// other than blank, those two words or a whole number from 1 to 255 gives null.
    /// </summary>
    private static string? Normalize(string text)
    {
        text = text.Trim();
        if (text.Length == 0) return "";
        if (text.Equals("ByLayer", StringComparison.OrdinalIgnoreCase)) return "ByLayer";
        if (text.Equals("ByBlock", StringComparison.OrdinalIgnoreCase)) return "ByBlock";
        return int.TryParse(text, out int index) && index >= 1 && index <= 255 ? index.ToString() : null;
    }

    /// <summary>An invalid colour keeps the dialog open and names the source colour in the status line.</summary>
    private void Finish()
    {
        var values = new string[9];
        for (int i = 0; i < colors.Length; i++)
        {
            string? value = Normalize(colors[i].Text);
            if (value == null)
            {
                status.Text = "Color for " + Sources[i] + " must be 1 to 255, ByLayer, ByBlock or blank.";
                colors[i].Focus();
                return;
            }
            values[i] = value;
        }
        values[7] = drawing.IsChecked == true ? "drawing" : "selection";
        values[8] = blocks.IsChecked == true ? "1" : "0";
        Settings = values;
        DialogResult = true;
    }
}
