/*
 * Builds a block-renaming dialog in code from an array of saved state, lets the user pick one of
 * three renaming methods and edit their inputs, and returns the choices as a new string array. The
 * constructor reads state[0] to state[11] by position and wires every input to Refresh. Finish
 * packs the current inputs into Settings in the same order for indices 0 to 9 and puts the action
 * in index 10. NewName is the static rule that turns one original name into its new name for a
 * given method and options.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using WpfGrid = System.Windows.Controls.Grid;

namespace CalsaLio;

internal sealed partial class BlockRenameWindow : Window
{
    private readonly TextBox prefix, suffix, find, replace, exact;
    private readonly CheckBox removePrefix, removeSuffix, clean, log;
    private readonly RadioButton batch, findMode, single;
    private readonly Button pick, rename;
    /// <summary>
    /// Name of the selected block from state[10]; an empty string means none was picked, which
    /// switches the two pick-group texts to their "not selected" wording.
    /// </summary>
    private readonly string picked;
    private readonly TextBlock hint = DialogUi.Text(""), before = DialogUi.Text(""), after = DialogUi.Text("");
    private readonly TextBlock status = DialogUi.Text(""), example = DialogUi.Text("");
    /// <summary>
    /// Set only at the end of the constructor, after every field and handler exists, just before
    /// the first Refresh call.
    /// </summary>
    private bool ready;
    /// <summary>
    /// Null until Finish runs. It then holds method, prefix, suffix, find, replace, exact name, the
    /// four flags as "1" or "0", and the action, so indices 0 to 9 line up with the incoming state
    /// array.
    /// </summary>
    internal string[] Settings { get; private set; }
    internal BlockRenameWindow(string[] state)
    {
        // The state array must hold at least 12 entries: 0 is the method, 1 to 5 are texts, 6 to 9
        // are flags, 10 is the picked name and 11 is its reference count.
        picked = state[10];
        var outer = DialogUi.Setup(this, "Block Rename", "block-rename"); outer.Width = 644;
        prefix = DialogUi.Input(state[1]); suffix = DialogUi.Input(state[2]); find = DialogUi.Input(state[3]); replace = DialogUi.Input(state[4]); exact = DialogUi.Input(state[5]);
        // Only the exact string "1" checks a box; "0", an empty string or any other value leaves
        // it unchecked.
        removePrefix = new CheckBox { Content = "Remove", IsChecked = state[6] == "1", VerticalAlignment = VerticalAlignment.Center };
        removeSuffix = new CheckBox { Content = "Remove", IsChecked = state[7] == "1", VerticalAlignment = VerticalAlignment.Center };
        clean = new CheckBox { Content = "Replace spaces / unsupported characters with _", IsChecked = state[8] == "1", Margin = new Thickness(0,4,0,4) };
        log = new CheckBox { Content = "Show detailed results in command line", IsChecked = state[9] == "1", Margin = new Thickness(0,4,0,4) };
        var group = new StackPanel { Margin = new Thickness(9) };
        DialogUi.Group(outer, "Rename method", group);
        var methods = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        group.Children.Add(methods);
        // If state[0] is none of "batch", "find" or "single", no button starts checked and Method
        // falls back to "batch".
        batch = Mode(methods, "Prefix / Suffix", state[0] == "batch");
        findMode = Mode(methods, "Find / Replace", state[0] == "find");
        single = Mode(methods, "Single Block", state[0] == "single");
        group.Children.Add(hint);
        var workspace = new WpfGrid();
        workspace.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        workspace.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        outer.Children.Add(workspace);
        var batchPanel = new StackPanel { Margin = new Thickness(0,0,9,0) };
        workspace.Children.Add(batchPanel);
        // The prefix, find and options groups fill column 0 and the single-block and preview
        // groups fill column 1; the two star columns split the width equally.
        var singlePanel = new StackPanel(); WpfGrid.SetColumn(singlePanel, 1); workspace.Children.Add(singlePanel);
        var batchGroup = new StackPanel { Margin = new Thickness(9) }; DialogUi.Group(batchPanel, "Prefix / Suffix", batchGroup);
        Rule(batchGroup, "Prefix:", prefix, removePrefix); Rule(batchGroup, "Suffix:", suffix, removeSuffix);
        batchGroup.Children.Add(DialogUi.Text("Unchecked: add text. Checked: remove matching text."));
        var findGroup = new StackPanel { Margin = new Thickness(9) }; DialogUi.Group(batchPanel, "Find / Replace", findGroup);
        DialogUi.Row(findGroup, "Find:", find, 78); DialogUi.Row(findGroup, "Replace with:", replace, 78);
        findGroup.Children.Add(DialogUi.Text("Case-sensitive. Leave replacement blank to delete."));
        var optionsGroup = new StackPanel { Margin = new Thickness(9) }; DialogUi.Group(batchPanel, "Options", optionsGroup); optionsGroup.Children.Add(clean); optionsGroup.Children.Add(log);
        var pickGroup = new StackPanel { Margin = new Thickness(9) }; DialogUi.Group(singlePanel, "Single Block", pickGroup);
        pick = DialogUi.Button("Pick Block...", false); pick.Width = 110; pick.HorizontalAlignment = System.Windows.HorizontalAlignment.Left; pick.Margin = new Thickness(0,3,0,6); pickGroup.Children.Add(pick);
        // Picking closes the dialog with action "pick" instead of "ok", so the caller can tell a
        // pick request from a rename through Settings[10].
        pick.Click += delegate { Finish("pick"); }; pickGroup.Children.Add(DialogUi.Text(picked.Length == 0 ? "Block: not selected" : "Block: " + picked)); pickGroup.Children.Add(DialogUi.Text(picked.Length == 0 ? "Pick a block to see its usage." : "Used by " + state[11] + " block reference(s)."));
        DialogUi.Row(pickGroup, "New name:", exact, 74);
        var previewGroup = new StackPanel { Margin = new Thickness(9) }; DialogUi.Group(singlePanel, "Name Preview", previewGroup);
        previewGroup.Children.Add(before); after.Foreground = DialogTheme.Heading; after.FontWeight = FontWeights.SemiBold; previewGroup.Children.Add(after); previewGroup.Children.Add(status); example.Foreground = DialogTheme.Muted; previewGroup.Children.Add(example);
        outer.Children.Add(DialogUi.Text("Renaming a block definition affects all its references in the drawing."));
        rename = DialogUi.Button(UiLanguage.Text("Rename", "Đổi tên"), true);
        // The dialog is only accepted when Refresh returns true; otherwise it stays open.
        rename.Click += delegate { if (Refresh()) Finish("ok"); };
        DialogUi.Footer(outer, this, rename, "block-rename", "2026-10-29");
        // The log box is not hooked here because it is not an input to NewName and so cannot
        // change the resulting name.
        foreach (TextBox field in new[]{prefix,suffix,find,replace,exact}) field.TextChanged += delegate { Refresh(); };
        foreach (CheckBox field in new[]{removePrefix,removeSuffix,clean}) { field.Checked += delegate { Refresh(); }; field.Unchecked += delegate { Refresh(); }; }
        // Focus goes to the field of the starting method: the new-name box for single, the find
        // box for find, and the prefix box otherwise.
        ready = true; Refresh(); Loaded += delegate { (single.IsChecked == true ? (Control)exact : findMode.IsChecked == true ? find : prefix).Focus(); };
    }
    /// <summary>
    /// Only Checked is handled: the shared group name makes the buttons exclusive, so every change
    /// of method checks one of them.
    /// </summary>
    private RadioButton Mode(Panel parent, string label, bool selected)
    {
        var field = new RadioButton { Content = label, GroupName="method", IsChecked=selected, Margin=new Thickness(0,3,35,7) };
        parent.Children.Add(field); field.Checked += delegate { Refresh(); }; return field;
    }
    private static void Rule(Panel parent, string label, TextBox field, CheckBox remove)
    {
        var row = new DockPanel();
        // The checkbox is docked right before the text box is added, so the text box, as last
        // child, fills the remaining width.
        remove.Margin = new Thickness(7,0,0,0); DockPanel.SetDock(remove, Dock.Right); row.Children.Add(remove); row.Children.Add(field);
        DialogUi.Row(parent, label, row, 45);
    }
    /// <summary>
    /// Computes one block's new name; with clean set, the same character substitution applies to
    /// the result of all three modes.
    /// </summary>
    internal static string NewName(string original, string mode, string prefix, string suffix, string find,
        string replacement, string exact, bool removePrefix, bool removeSuffix, bool clean)
    {
        string result = original;
        // Single mode ignores the original entirely, so an empty exact name yields an empty
        // result.
        if (mode == "single") result = exact;
        else if (mode == "find") { if (find.Length > 0) result = result.Replace(find, replacement); }
        else
        {
            // Removal only happens when the name really starts with the prefix, so "X-Door" with
            // prefix "A-" stays "X-Door".
            if (removePrefix && prefix.Length > 0 && result.StartsWith(prefix, StringComparison.Ordinal)) result = result.Substring(prefix.Length);
            if (removeSuffix && suffix.Length > 0 && result.EndsWith(suffix, StringComparison.Ordinal)) result = result[..^suffix.Length];
            // With both boxes unchecked, "Door" with prefix "A-" and suffix "_01" becomes
            // "A-Door_01"; with both checked, "A-Door_01" goes back to "Door".
            if (!removePrefix) result = prefix + result;
            if (!removeSuffix) result += suffix;
        }
        // Each listed character becomes an underscore, e.g. "My Door/1" becomes "My_Door_1".
        if (clean) foreach (char ch in new[]{' ','/','\\',':',';',',', '"','\'','<','>','?','*','|'}) result = result.Replace(ch, '_');
        return result;
    }
    /// <summary>
    /// Defaults to "batch" whenever neither the single nor the find button is checked.
    /// </summary>
    private string Method => single.IsChecked == true ? "single" : findMode.IsChecked == true ? "find" : "batch";
    private void Finish(string action)
    {
        Settings = new[] { Method, prefix.Text, suffix.Text, find.Text, replace.Text, exact.Text,
            removePrefix.IsChecked == true ? "1":"0", removeSuffix.IsChecked == true ? "1":"0", clean.IsChecked == true ? "1":"0", log.IsChecked == true ? "1":"0", action };
        // Setting DialogResult closes a window shown with ShowDialog and makes that call return
        // true.
        DialogResult = true;
    }
}
