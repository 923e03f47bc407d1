/*
 * Builds the shared look and structure of the add-in's WPF dialogs, and turns string lists into
 * Lisp text results. Setup styles a window, wires F1 to the given help topic and returns an empty
 * root panel. Callers fill that panel with the Text, Input, Row, Group and Button helpers, then
 * call Footer last so the action buttons and info lines sit below everything else. Result is
 * separate: it packs strings into a ResultBuffer for return to Lisp.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
namespace CalsaLio {
    internal static class DialogUi {
        /// <summary>
        /// Each string becomes one Lisp text TypedValue, in input order; an empty sequence yields
        /// an empty buffer.
        /// </summary>
        internal static ResultBuffer Result(IEnumerable<string> values) {
            var result = new ResultBuffer();
            foreach (var value in values) result.Add(new TypedValue((int)LispDataType.Text, value));
            return result;
        }
        internal static StackPanel Setup(Window window, string title, string topic) {
            window.Title = "BrineRo - " + title;
            window.FontFamily = new FontFamily("Segoe UI");
            window.FontSize = 12.0;
            window.Background = DialogTheme.Background;
            window.Foreground = DialogTheme.Ink;
            // With NoResize, the window's size comes only from its content, so the dialog grows to
            // fit whatever the caller adds to the panel.
            window.SizeToContent = SizeToContent.WidthAndHeight;
            window.ResizeMode = ResizeMode.NoResize;
            window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            // PreviewKeyDown tunnels from the window down, so F1 is caught even while a text box
            // has focus. Marking it handled keeps the focused control from also acting on it.
            // Skipping repeats stops a held key from opening help again and again.
            window.PreviewKeyDown += (sender, e) => {
                if (e.Key == System.Windows.Input.Key.F1) {
                    e.Handled = true;
                    if (!e.IsRepeat) BrineroHelp.Show(topic, true);
                }
            };
            // This replaces any existing window content; everything the caller adds to the
            // returned panel gets the 12-unit outer margin.
            var panel = new StackPanel { Margin = new Thickness(12.0) };
            window.Content = panel;
            return panel;
        }
        internal static TextBlock Text(string value) {
            return new TextBlock { Text = value, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0.0, 3.0, 0.0, 3.0) };
        }
        internal static TextBox Input(string value) {
            return new TextBox {
                Text = value,
                BorderBrush = DialogTheme.Outline,
                MinHeight = 27.0,
                Padding = new Thickness(5.0, 3.0, 5.0, 3.0),
                Margin = new Thickness(0.0, 3.0, 0.0, 3.0),
                VerticalContentAlignment = VerticalAlignment.Center
            };
        }
        /// <summary>
        /// The label column has a fixed width and the input gets the remaining star-sized column,
        /// so rows that share a labelWidth line up. Setting the column changes the passed input
        /// element itself.
        /// </summary>
        internal static void Row(Panel panel, string name, UIElement input, double labelWidth) {
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(labelWidth) });
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            var label = Text(name);
            label.VerticalAlignment = VerticalAlignment.Center;
            grid.Children.Add(label);
            Grid.SetColumn(input, 1);
            grid.Children.Add(input);
            panel.Children.Add(grid);
        }
        /// <summary>
        /// The 9-unit bottom margin spaces stacked groups; the group is returned so the caller can
        /// adjust it further.
        /// </summary>
        internal static GroupBox Group(Panel parent, string title, UIElement content) {
            var group = DialogTheme.Group(title, content);
            group.Margin = new Thickness(0.0, 0.0, 0.0, 9.0);
            parent.Children.Add(group);
            return group;
        }
        internal static Button Button(string title, bool primary = false) {
            return DialogTheme.ActionButton(title, primary);
        }
        /// <summary>
        /// No click handler is attached to accept here, so the caller must wire it. Call this after
        /// all content has been added, because it appends to the end of root.
        /// </summary>
        internal static void Footer(Panel root, Window window, Button accept, string topic, string updated) {
            var actions = new StackPanel {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0.0, 4.0, 0.0, 4.0)
            };
            accept.Height = 34.0;
            accept.Width = 100.0;
            // IsDefault makes Enter click accept; IsCancel on the next button makes Esc close a
            // window shown with ShowDialog.
            accept.IsDefault = true;
            actions.Children.Add(accept);
            var cancel = Button(UiLanguage.Text("Cancel", "Hủy"), false);
            cancel.Height = 34.0;
            cancel.Width = 100.0;
            cancel.IsCancel = true;
            actions.Children.Add(cancel);
            var help = Button("Help / F1", false);
            help.Height = 34.0;
            help.Width = 100.0;
            help.Click += (sender, e) => BrineroHelp.Show(topic, true);
            actions.Children.Add(help);
            root.Children.Add(actions);
            // Two small, centred, muted lines are appended below the button row.
            foreach (var label in new[] {
                "Version 1.0.0 | Updated " + updated,
                "Developed by toolvendor.example"
            }) {
                var text = Text(label);
                text.FontSize = 11.0;
                text.Foreground = DialogTheme.Muted;
                text.HorizontalAlignment = HorizontalAlignment.Center;
                root.Children.Add(text);
            }
        }
    }
}
