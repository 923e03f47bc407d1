/*
 * The part of the Block Rename dialog that follows every edit: it enables the inputs of the chosen
 * method, previews the new name with NewName, and says why a rename cannot go ahead.
 */
using System.Windows.Media;

namespace CalsaLio;

internal sealed partial class BlockRenameWindow
{
    /// <summary>Characters AutoCAD does not allow in a block name.</summary>
    private static readonly char[] Forbidden = { '<', '>', '/', '\\', '"', ':', ';', '?', '*', '|', ',', '=', '`' };

    /// <summary>
    /// Returns true when the chosen method has what it needs and the previewed name is a valid,
    /// changed block name. The preview renames the picked block, or the sample name "Door" when
    /// none is picked.
    /// </summary>
    private bool Refresh()
    {
        if (!ready) return false;
        string method = Method;
        prefix.IsEnabled = suffix.IsEnabled = removePrefix.IsEnabled = removeSuffix.IsEnabled = method == "batch";
        find.IsEnabled = replace.IsEnabled = method == "find";
        exact.IsEnabled = method == "single";
        hint.Text = method == "single" ? "Renames the picked block to the new name."
            : method == "find" ? "Replaces text in every block name that contains it."
            : "Adds a prefix and suffix to every block name, or removes them where checked.";
        string original = picked.Length > 0 ? picked : "Door";
        string result = NewName(original, method, prefix.Text, suffix.Text, find.Text, replace.Text, exact.Text,
            removePrefix.IsChecked == true, removeSuffix.IsChecked == true, clean.IsChecked == true);
        before.Text = "Before: " + original;
        after.Text = "After: " + result;
        example.Text = picked.Length > 0 ? "" : "Preview uses the sample name \"Door\".";
        string problem = method == "single" && picked.Length == 0 ? "Pick a block first."
            : method == "batch" && prefix.Text.Length == 0 && suffix.Text.Length == 0 ? "Enter a prefix or a suffix."
            : method == "find" && find.Text.Length == 0 ? "Enter the text to find."
            : result.Trim().Length == 0 ? "The new name is empty."
            : result.IndexOfAny(Forbidden) >= 0 ? "The new name has characters a block name cannot hold."
            : result.Length > 255 ? "The new name is longer than 255 characters."
            : method == "single" && result == original ? "The new name is the same as the current one."
            : "";
        status.Text = problem;
        status.Foreground = problem.Length > 0 ? Brushes.Firebrick : DialogTheme.Muted;
        return problem.Length == 0;
    }
}
