/*
 * Builds a settings panel where the user reorders ribbon groups, turns the Favorites group on or
 * off, and picks and orders favorite tools, then saves all three together through
 * UiLanguage.SetLayout. The constructor reads the plugin catalog once and fills three list boxes
 * from it and from the stored favorites. Its buttons call the shared Move and Transfer helpers.
 * Moving items saves nothing; only Apply writes the current list orders and refreshes the ribbon.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Win32;
using Autodesk.AutoCAD.ApplicationServices;
using System.Windows;
using System.Windows.Controls;

namespace CalsaLio
{
    internal sealed class LayoutEditor : StackPanel
    {
        /// <summary>
        /// Returns the English or Vietnamese text, as UiLanguage.Text chooses, so every label
        /// follows the current display language.
        /// </summary>
        private static string T(string en, string vi)
        {
            return UiLanguage.Text(en, vi);
        }

        public LayoutEditor()
        {
            var catalog = Plugin.Catalog();
            Children.Add(new TextBlock { Text = T("Group order", "Thứ tự các nhóm"), FontSize = 17, FontWeight = FontWeights.SemiBold });
            Children.Add(new TextBlock { Text = T("Select a group and move it up or down. This changes groups inside BrineRo.", "Chọn nhóm rồi di chuyển lên hoặc xuống. Thiết lập áp dụng cho các nhóm trong BrineRo."), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0,6,0,8) });
            var groups = new ListBox { Height = 120 };
            // The "brinero" group is kept out of this list, so users cannot reorder it and it is
            // never part of the group order passed to SetLayout.
            foreach (var group in Plugin.Groups(catalog).Where(g => Plugin.GroupId(g) != "brinero")) groups.Items.Add(new Entry { Id = Plugin.GroupId(group), Title = UiLanguage.Attribute(group, "title") });
            Children.Add(groups);
            Children.Add(new TextBlock { Text = T("BRINERO controls stay compact at the right end.", "Nhóm quản lý BRINERO luôn thu gọn ở cuối bên phải."), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0,5,0,0) });
            var groupButtons = new WrapPanel(); Children.Add(groupButtons);
            Button(groupButtons, T("Move up", "Lên"), () => Move(groups, -1));
            Button(groupButtons, T("Move down", "Xuống"), () => Move(groups, 1));
            var show = new CheckBox { Content = T("Show Favorites group", "Hiện nhóm Yêu thích"), IsChecked = UiLanguage.ShowFavorites, Margin = new Thickness(0,8,0,12) };
            Children.Add(show);

            Children.Add(new TextBlock { Text = T("Favorite tools", "Công cụ yêu thích"), FontSize = 17, FontWeight = FontWeights.SemiBold });
            Children.Add(new TextBlock { Text = T("Select an available tool, then add it to Favorites. Use Ctrl or Shift to select multiple tools.", "Chọn công cụ có sẵn rồi thêm vào Yêu thích. Dùng Ctrl hoặc Shift để chọn nhiều công cụ."), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0,6,0,8) });
            var panel = new Grid();
            panel.ColumnDefinitions.Add(new ColumnDefinition());
            panel.ColumnDefinitions.Add(new ColumnDefinition());
            var available = new ListBox { Height = 145, SelectionMode = SelectionMode.Extended, Margin = new Thickness(0,0,8,0) };
            var selected = new ListBox { Height = 145, SelectionMode = SelectionMode.Extended };
            // Collects the tools of every panel. A missing enabled attribute counts as enabled,
            // since only the literal "false" is skipped. The command attribute becomes the Id, and
            // the title joins the panel and tool titles with line breaks turned into spaces. When
            // one command sits in panels A and B, GroupBy keeps only the first, so it is listed
            // once as "A / ...".
            var entries = catalog.Elements("panel").SelectMany(g => g.Elements("tool").Where(t => (string)t.Attribute("enabled") != "false").Select(t => new Entry {
                Id = (string)t.Attribute("command"),
                Title = UiLanguage.Attribute(g, "title") + " / " + UiLanguage.Attribute(t, "title").Replace('\n', ' ')
            })).GroupBy(t => t.Id).Select(g => g.First()).ToList();
            var favoriteIds = UiLanguage.Favorites;
            // Available tools keep catalog order and leave out current favorites, so no tool
            // starts in both lists.
            foreach (var entry in entries.Where(e => !favoriteIds.Contains(e.Id))) available.Items.Add(entry);
            // Favorites follow the stored order. A stored id with no enabled catalog tool is not
            // shown, so Apply does not write it back.
            foreach (var id in favoriteIds) { var entry = entries.FirstOrDefault(e => e.Id == id); if (entry != null) selected.Items.Add(entry); }
            var left = new StackPanel();
            left.Children.Add(new TextBlock { Text = T("Available tools", "Công cụ có sẵn") });
            left.Children.Add(available);
            var right = new StackPanel();
            right.Children.Add(new TextBlock { Text = T("Favorites", "Yêu thích") });
            right.Children.Add(selected);
            panel.Children.Add(left);
            Grid.SetColumn(right, 1);
            panel.Children.Add(right);
            Children.Add(panel);

            var buttonRow = new WrapPanel();
            Children.Add(buttonRow);
            Button(buttonRow, T("Add →", "Thêm →"), () => Transfer(available, selected));
            Button(buttonRow, T("← Remove", "← Bỏ"), () => Transfer(selected, available));
            Button(buttonRow, T("Move up", "Lên"), () => Move(selected, -1));
            Button(buttonRow, T("Move down", "Xuống"), () => Move(selected, 1));

            var status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0,8,0,0) };
            var saveRow = new WrapPanel();
            Children.Add(saveRow);
            // Saves the checkbox state, the group order and the favorite order as they stand in
            // the lists. Any exception from saving or refreshing goes to the status line instead
            // of leaving the click handler.
            Button(saveRow, T("Apply", "Áp dụng"), () => {
                try {
                    UiLanguage.SetLayout(show.IsChecked == true,
                        groups.Items.Cast<Entry>().Select(entry => entry.Id),
                        selected.Items.Cast<Entry>().Select(e => e.Id));
                    Plugin.RefreshLanguage();
                    status.Text = T("Saved. Ribbon updated.", "Đã lưu và cập nhật Ribbon.");
                } catch (Exception ex) { status.Text = ex.Message; }
            });
            Children.Add(status);
        }
        /// <summary>
        /// Creates a button with the shared size and spacing, runs action on each click and appends
        /// the button to panel.
        /// </summary>
        private static void Button(Panel panel, string title, Action action)
        {
            var b = new Button { Content = title, MinWidth = 82, Padding = new Thickness(10,4,10,4), Margin = new Thickness(0,6,8,0) }; b.Click += (s, e) => action(); panel.Children.Add(b);
        }
        /// <summary>
        /// Shifts the selected item by direction (-1 up, +1 down). It does nothing when no item is
        /// selected or the step would leave the list: with three items and index 2, down gives next
        /// 3 and returns. The item is reselected and scrolled into view, so repeated clicks keep
        /// moving the same entry.
        /// </summary>
        private static void Move(ListBox list, int direction)
        {
            int index = list.SelectedIndex, next = index + direction; if (index < 0 || next < 0 || next >= list.Items.Count) return;
            var item = list.Items[index]; list.Items.RemoveAt(index); list.Items.Insert(next, item); list.SelectedItem = item; list.ScrollIntoView(item);
        }
        /// <summary>
        /// Copies the selection to an array first, because removing an item also changes
        /// SelectedItems while the loop runs. Moved items go to the end of the target list, not
        /// back to their earlier place.
        /// </summary>
        private static void Transfer(ListBox from, ListBox to)
        {
            foreach (var item in from.SelectedItems.Cast<object>().ToArray()) { from.Items.Remove(item); to.Items.Add(item); }
        }
        /// <summary>
        /// ToString returns Title, so the list boxes display it; Id is the value that gets saved.
        /// </summary>
        private sealed class Entry { public string Id; public string Title; public override string ToString() { return Title; } }
    }
}
