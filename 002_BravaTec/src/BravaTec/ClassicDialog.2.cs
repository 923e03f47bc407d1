/*
 * Shows a modal options form for the Classic flatshot stage. It loads its controls from a
 * ClassicOptions instance and writes them back through Save before Create or Select block closes
 * it. A single refresh delegate runs once at construction and again from the mode, destination and
 * Show handlers. It rebuilds the color lists only when the color/mono mode changes, and it
 * re-applies every enabled state. Color combos hold ColorChoice items built by FillColors and
 * updated by CommitColor, which opens the AutoCAD color picker; linetype combos hold plain strings
 * drawn with a dashed preview.
 */
namespace BravaTec
{
    using System;
    using System.Drawing;
    using System.IO;
    using System.Windows.Forms;

    /// <summary>
    /// Compact, familiar dialog for the Classic stage.
    /// </summary>
    public sealed class ClassicDialog : Form
    {
        /// <summary>
        /// Shared with the caller: the constructor reads it, and Save, refresh and the pick handler
        /// write back into it while the form is open.
        /// </summary>
        private readonly ClassicOptions options;
        private readonly RadioButton colorMode = new RadioButton { Text = "Color Flatshot", AutoSize = true };
        private readonly RadioButton monoMode = new RadioButton { Text = "Mono Flatshot", AutoSize = true };
        private readonly ComboBox grouping = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
        private readonly RadioButton insert = new RadioButton { Text = "Insert as new block", AutoSize = true };
        private readonly RadioButton replace = new RadioButton { Text = "Replace existing block", AutoSize = true };
        private readonly RadioButton export = new RadioButton { Text = "Export to a file", AutoSize = true };
        private readonly TextBox path = new TextBox { Dock = DockStyle.Fill };
        private readonly CheckBox hidden = new CheckBox { Text = "Show", AutoSize = true };
        private readonly CheckBox tangent = new CheckBox { Text = "Include tangential lines", AutoSize = true };
        /// <summary>
        /// Starts empty. In color mode refresh fills it with a single string entry, and in mono
        /// mode with ColorChoice items, so code that casts SelectedItem must check the mode first.
        /// </summary>
        private readonly ComboBox fgColor = Colors();
        private readonly ComboBox bgColor = Colors();
        private readonly ComboBox fgType = Types();
        private readonly ComboBox bgType = Types();

        public ClassicDialog(ClassicOptions value)
        {
            options = value;
            Text = "BrineRo - Flatshot";
            Font = new Font("Segoe UI", 9);
            AutoScaleMode = AutoScaleMode.Font;
            AutoScaleDimensions = new SizeF(7F, 15F);
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(430, 510);
            MinimumSize = new Size(450, 0);

            // Eight auto-sized rows, one for each section added below: mode, destination, the two
            // style groups, the tangent checkbox, grouping, the buttons and the label under them.
            // Adding a section needs another row style.
            var root = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, MinimumSize = new Size(430, 0), Padding = new Padding(10), ColumnCount = 1, RowCount = 8 };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            for (var i = 0; i < 8; i++)
            {
                root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            }

            Controls.Add(root);
            var mode = new GroupBox { Text = "Flatshot mode", Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
            var modeLayout = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(10, 1, 10, 2), ColumnCount = 1, RowCount = 2 };
            modeLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            modeLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            modeLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            var choices = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = false };
            colorMode.Margin = new Padding(3, 3, 24, 3);
            choices.Controls.Add(colorMode);
            choices.Controls.Add(monoMode);
            // Exactly one of the pair is set true. Both sit in the same FlowLayoutPanel, so
            // WinForms keeps them mutually exclusive without extra handlers.
            colorMode.Checked = !options.Monochrome;
            monoMode.Checked = options.Monochrome;
            var modeHint = new Label { AutoSize = true, MaximumSize = new Size(380, 0), Margin = new Padding(3, 3, 3, 0) };
            modeLayout.Controls.Add(choices);
            modeLayout.Controls.Add(modeHint);
            mode.Controls.Add(modeLayout);
            root.Controls.Add(mode);

            var destination = new GroupBox { Text = "Destination", Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
            root.Controls.Add(destination);
            var dry = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(10, 1, 10, 2), ColumnCount = 1, RowCount = 4 };
            for (var i = 0; i < 4; i++)
            {
                dry.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            }

            destination.Controls.Add(dry);

            // Insert and export are children of this panel while replace sits in replaceLine, so
            // WinForms radio grouping does not link all three. The CheckedChanged handlers below
            // clear the other two by hand.
            dry.Controls.Add(insert);
            var replaceLine = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Top, WrapContents = false };
            var pick = new Button { Text = "Select block", AutoSize = true };
            replaceLine.Controls.Add(replace);
            replace.Margin = new Padding(3, 6, 8, 3);
            replaceLine.Controls.Add(pick);
            // The label is set once from options, so it shows the block named before this dialog
            // opened, not anything picked while it is open.
            replaceLine.Controls.Add(new Label { Text = options.ReplacementName, AutoSize = true, Margin = new Padding(8, 5, 0, 0), MaximumSize = new Size(140, 35) });
            dry.Controls.Add(replaceLine);
            dry.Controls.Add(export);
            var filePanel = new TableLayoutPanel { ColumnCount = 2, Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
            filePanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            filePanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 34));
            path.Dock = DockStyle.None;
            path.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            path.Margin = new Padding(3);
            // Height is copied from the text box so the browse button lines up with it in the
            // fixed 34-pixel column.
            var browse = new Button { Text = "...", Anchor = AnchorStyles.Left | AnchorStyles.Right, AutoSize = false, Height = path.PreferredHeight, Margin = new Padding(3) };
            filePanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            filePanel.Controls.Add(path, 0, 0);
            filePanel.Controls.Add(browse, 1, 0);
            dry.Controls.Add(filePanel);

            var foreground = StyleGroup("Foreground lines", fgColor, fgType, null);
            // Only the obscured group gets the Show checkbox, which refresh uses to enable that
            // group's color and linetype.
            var background = StyleGroup("Obscured lines", bgColor, bgType, hidden);
            root.Controls.Add(foreground);
            root.Controls.Add(background);
            root.Controls.Add(tangent);

            // This local GroupBox shadows the grouping field. The this.grouping lines below refer
            // to the combo box, and the bare name refers to the GroupBox.
            var grouping = new GroupBox { Text = "Group output by", Dock = DockStyle.Top, AutoSize = true };
            var groupingLayout = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(10, 1, 10, 2), ColumnCount = 1 };
            this.grouping.Items.AddRange(new object[] { "None (current behavior)", "Source layer", "Source block (each outer insert)", "Color" });
            // Clamps a stored GroupMode to the four items, e.g. 5 becomes 3 and -1 becomes 0.
            this.grouping.SelectedIndex = Math.Max(0, Math.Min(3, options.GroupMode));
            groupingLayout.Controls.Add(this.grouping);
            grouping.Controls.Add(groupingLayout);
            root.Controls.Add(grouping);

            var buttons = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(0, 2, 0, 0), FlowDirection = FlowDirection.RightToLeft, WrapContents = false };
            var help = new Button { Text = "Help", AutoSize = true };
            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true };
            var create = new Button { Text = "Create", AutoSize = true };
            buttons.Controls.Add(help);
            buttons.Controls.Add(cancel);
            buttons.Controls.Add(create);
            root.Controls.Add(buttons);
            var version = new Label { Text = "Version 1.3.2 | Updated 2026-10-28\nDeveloped by brineropro.example", AutoSize = true, Dock = DockStyle.Top, TextAlign = System.Drawing.ContentAlignment.MiddleCenter, ForeColor = SystemColors.GrayText, Margin = new Padding(0, 4, 0, 0) };
            root.Controls.Add(version);
            AcceptButton = create;
            CancelButton = cancel;

            // A Destination outside 0..2 leaves all three unchecked; Save then reads that state as
            // 0 (insert).
            insert.Checked = options.Destination == 0;
            replace.Checked = options.Destination == 1;
            export.Checked = options.Destination == 2;
            path.Text = options.FileName;
            hidden.Checked = options.ShowHidden;
            tangent.Checked = options.Tangencies;
            fgType.Text = options.ForegroundType;
            bgType.Text = options.HiddenType;
            // Mono colors are kept in these locals, apart from the combo boxes, so they survive a
            // switch to color mode, where the combos hold only a placeholder string.
            var monoForeground = ColorChoice.From(options.ForegroundColor, options.ForegroundRgb);
            var monoHidden = ColorChoice.From(options.HiddenColor, options.HiddenRgb);

            // Records which list the color combos currently hold: null before the first refresh,
            // true for color mode, false for mono. refresh compares it with the radio state so it
            // rebuilds only on a change.
            Nullable<bool> displayedColorMode = null;
            Action refresh = delegate
            {
                var color = colorMode.Checked;
                root.SuspendLayout();
                if (displayedColorMode != color)
                {
                    // Leaving mono mode: the combos still hold ColorChoice items, so their current
                    // picks are copied into the locals and options before the lists are cleared.
                    // On the first call the value is null and nothing is copied.
                    if (displayedColorMode != null && displayedColorMode == false)
                    {
                        monoForeground = (ColorChoice)fgColor.SelectedItem;
                        monoHidden = (ColorChoice)bgColor.SelectedItem;
                        options.ForegroundColor = monoForeground.Index;
                        options.ForegroundRgb = monoForeground.Rgb;
                        options.HiddenColor = monoHidden.Index;
                        options.HiddenRgb = monoHidden.Rgb;
                    }

                    fgColor.Items.Clear();
                    bgColor.Items.Clear();
                    if (color)
                    {
                        fgColor.Items.Add("Source object color");
                        bgColor.Items.Add("Source object color");
                        // In color mode the combos are disabled and hold one string. Save does not
                        // read them then, because Monochrome is false.
                        fgColor.SelectedIndex = bgColor.SelectedIndex = 0;
                    }
                    else
                    {
                        // Rebuilds the mono lists around the remembered choices, so returning to
                        // mono restores the last picks, including custom RGB colors.
                        FillColors(fgColor, monoForeground);
                        FillColors(bgColor, monoHidden);
                    }

                    displayedColorMode = color;
                }
                modeHint.Text = color ? "Keeps source object colors." : "Uses the selected colors for visible and obscured lines.";
                // A blank path is refilled with Desktop\BravaTec.dwg on every refresh, not only at
                // open.
                if (string.IsNullOrWhiteSpace(path.Text))
                {
                    path.Text = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "BravaTec.dwg");
                }

                // Enabled states follow the current radios and Show on every call. For example,
                // the obscured color is enabled only in mono mode with Show checked, while its
                // linetype needs only Show.
                pick.Enabled = replace.Checked;
                path.Enabled = browse.Enabled = export.Checked;
                fgColor.Enabled = !color;
                bgColor.Enabled = !color && hidden.Checked;
                bgType.Enabled = hidden.Checked;
                root.ResumeLayout(true);
            };
            // Each mode handler acts only when its button becomes checked. A mode switch fires
            // CheckedChanged on both buttons, so refresh runs once.
            colorMode.CheckedChanged += delegate
            {
                if (colorMode.Checked)
                {
                    refresh();
                }
            };
            monoMode.CheckedChanged += delegate
            {
                if (monoMode.Checked)
                {
                    refresh();
                }
            };
            // SelectionChangeCommitted fires only for user choices, not for SelectedIndex set in
            // code, so the refill inside FillColors does not re-enter CommitColor.
            fgColor.SelectionChangeCommitted += delegate
            {
                if (monoMode.Checked)
                {
                    monoForeground = CommitColor(fgColor, monoForeground);
                }
            };
            bgColor.SelectionChangeCommitted += delegate
            {
                if (monoMode.Checked)
                {
                    monoHidden = CommitColor(bgColor, monoHidden);
                }
            };
            // Unchecking the others re-enters their handlers, so one click can run refresh several
            // times. refresh rebuilds lists only on a mode change, so the repeat calls are cheap.
            insert.CheckedChanged += delegate
            {
                if (insert.Checked)
                {
                    replace.Checked = export.Checked = false;
                }

                refresh();
            };
            replace.CheckedChanged += delegate
            {
                if (replace.Checked)
                {
                    insert.Checked = export.Checked = false;
                }

                refresh();
            };
            export.CheckedChanged += delegate
            {
                if (export.Checked)
                {
                    insert.Checked = replace.Checked = false;
                }

                refresh();
            };
            hidden.CheckedChanged += delegate { refresh(); };
            refresh();

            // Saves the current state and asks for a block pick by setting PickBlock and closing
            // with Retry instead of OK or Cancel.
            pick.Click += delegate
            {
                Save();
                options.PickBlock = true;
                DialogResult = DialogResult.Retry;
                Close();
            };
            browse.Click += delegate
            {
                // Starts from the current path; cancelling leaves the text box unchanged.
                using (var dialog = new SaveFileDialog { Filter = "AutoCAD drawing (*.dwg)|*.dwg", DefaultExt = "dwg", FileName = path.Text, OverwritePrompt = true })
                {
                    if (dialog.ShowDialog(this) == DialogResult.OK)
                    {
                        path.Text = dialog.FileName;
                    }
                }
            };
            create.Click += delegate
            {
                // Save runs before validation, so options keep the edited values even when a check
                // fails and the dialog stays open.
                Save();
                // Replacement is not set anywhere in this dialog, so replace passes only if
                // options arrived with a block already chosen.
                if (options.Destination == 1 && options.Replacement.IsNull)
                {
                    MessageBox.Show(this, "Select a block to replace.", Text);
                    return;
                }

                // path.Text is checked untrimmed here, though refresh refills a blank path
                // whenever it runs.
                if (options.Destination == 2 && string.IsNullOrWhiteSpace(path.Text))
                {
                    MessageBox.Show(this, "Choose an output DWG file.", Text);
                    return;
                }

                // Rejects any linetype name other than the four that the Types combos list.
                if (!ValidType(options.ForegroundType) || !ValidType(options.HiddenType))
                {
                    MessageBox.Show(this, "Choose a listed linetype.", Text);
                    return;
                }

                DialogResult = DialogResult.OK;
                Close();
            };
            // The help text follows whichever mode radio is checked.
            help.Click += delegate
            {
                MessageBox.Show(this, monoMode.Checked
                    ? "Mono Flatshot uses the selected foreground and obscured line colors.\nEnable Show to include obscured lines and choose their color.\nDestination, linetypes and grouping work the same as Color Flatshot."
                    : "Projects objects and blocks into a 2D drawing.\nPreserves source entity colors, including ByLayer, ByBlock and TrueColor.\nVisible and obscured lines both keep source colors.\nUse an orthographic view. Targets AutoCAD 2023 through 2026.\nReplace updates all references of the selected block definition.", Text);
            };
        }

        /// <summary>
        /// Copies every control into options. Colors are copied only in mono mode, because only
        /// then do the color combos hold ColorChoice items. In color mode the previously stored
        /// mono colors stay as they were.
        /// </summary>
        private void Save()
        {
            options.Monochrome = monoMode.Checked;
            options.GroupMode = grouping.SelectedIndex;
            // Checks replace before export and falls back to insert, so with none checked the
            // result is 0.
            options.Destination = replace.Checked ? 1 : export.Checked ? 2 : 0;
            options.FileName = path.Text.Trim();
            options.ShowHidden = hidden.Checked;
            options.Tangencies = tangent.Checked;
            if (options.Monochrome)
            {
                var foreground = (ColorChoice)fgColor.SelectedItem;
                var background = (ColorChoice)bgColor.SelectedItem;
                options.ForegroundColor = foreground.Index;
                options.ForegroundRgb = foreground.Rgb;
                options.HiddenColor = background.Index;
                options.HiddenRgb = background.Rgb;
            }

            options.ForegroundType = fgType.Text;
            options.HiddenType = bgType.Text;
        }

        /// <summary>
        /// Lists ByLayer (256) and indices 0 to 7, then the selected choice if it is not one of
        /// them, then the picker entry. A standard index matches only when Rgb is negative. An RGB
        /// choice such as 255,128,0 is appended after the standard entries and selected there.
        /// </summary>
        private static void FillColors(ComboBox box, ColorChoice selected)
        {
            box.BeginUpdate();
            box.Items.Clear();
            var selection = -1;
            foreach (var index in new short[] { 256, 0, 1, 2, 3, 4, 5, 6, 7 })
            {
                if (selected.Rgb < 0 && selected.Index == index)
                {
                    selection = box.Items.Count;
                }

                box.Items.Add(ColorChoice.From(index, -1));
            }

            if (selection < 0)
            {
                selection = box.Items.Count;
                box.Items.Add(selected);
            }

            box.Items.Add(new ColorChoice { Name = "Select Color...", Picker = true });
            box.SelectedIndex = selection;
            box.EndUpdate();
        }

        /// <summary>
        /// Returns the choice to remember for a mono combo. A plain pick is returned as is. The
        /// picker entry opens the AutoCAD color dialog and returns the new color, or the previous
        /// one on cancel. Both picker outcomes refill the list, so the selection moves off the
        /// Select Color entry.
        /// </summary>
        private static ColorChoice CommitColor(ComboBox box, ColorChoice previous)
        {
            var selected = box.SelectedItem as ColorChoice;
            if (selected == null)
            {
                return previous;
            }

            if (!selected.Picker)
            {
                return selected;
            }

            // Closes the dropdown before the modal color dialog opens over it.
            box.DroppedDown = false;
            var picker = new Autodesk.AutoCAD.Windows.ColorDialog { IncludeByBlockByLayer = true, Color = previous.CadColor() };
            if (picker.ShowDialog() == DialogResult.OK)
            {
                var color = picker.Color;
                if (color.ColorMethod == Autodesk.AutoCAD.Colors.ColorMethod.ByColor)
                {
                    var value = color.ColorValue;
                    // True colors are packed as 0xRRGGBB, e.g. R 255, G 128, B 0 gives 0xFF8000.
                    // The index is set to 7, but Rgb takes priority wherever a choice is named,
                    // drawn or converted.
                    previous = ColorChoice.From(7, (value.R << 16) | (value.G << 8) | value.B);
                }
                else
                {
                    // ByLayer, ByBlock and index colors keep only the index, with Rgb -1 marking
                    // the absence of a true color.
                    previous = ColorChoice.From(color.ColorIndex, -1);
                }
            }

            FillColors(box, previous);
            return previous;
        }

        /// <summary>
        /// Builds an owner-drawn color combo that paints a swatch before each ColorChoice's text.
        /// Other items, such as the color-mode placeholder string, are drawn as text only.
        /// </summary>
        private static ComboBox Colors()
        {
            var box = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill, DrawMode = DrawMode.OwnerDrawFixed, MaxDropDownItems = 12 };
            // Item height tracks the font with a 20-pixel floor, and it is recalculated whenever
            // the font changes.
            Action sizeItems = delegate { box.ItemHeight = Math.Max(box.Font.Height + 4, 20); };
            box.FontChanged += delegate { sizeItems(); };
            sizeItems();
            box.DrawItem += delegate(Object sender, DrawItemEventArgs e)
            {
                e.DrawBackground();
                if (e.Index < 0) { return; }
                var item = box.Items[e.Index];
                var choice = item as ColorChoice;
                var source = e.Bounds;
                var x = source.Left + 3;
                if (choice != null)
                {
                    // The swatch side is the row height minus 4, clamped to 10..16. For a 20-pixel
                    // row the side is 16 and the top offset is (20 - 16) / 2 = 2.
                    var sw = Math.Max(10, Math.Min(source.Height - 4, 16));
                    var rect = new Rectangle(x, source.Top + ((source.Height - sw) / 2), sw, sw);
                    if (choice.Picker)
                    {
                        // The picker swatch is drawn as four quadrants. With an odd side such as
                        // 15, h is 7 and the right and bottom quadrants take the extra pixel.
                        var h = sw / 2;
                        e.Graphics.FillRectangle(Brushes.Red, rect.Left, rect.Top, h, h);
                        e.Graphics.FillRectangle(Brushes.Yellow, rect.Left + h, rect.Top, sw - h, h);
                        e.Graphics.FillRectangle(Brushes.Blue, rect.Left, rect.Top + h, h, sw - h);
                        e.Graphics.FillRectangle(Brushes.Lime, rect.Left + h, rect.Top + h, sw - h, sw - h);
                    }
                    else
                    {
                        using (var brush = new SolidBrush(choice.Swatch()))
                        {
                            e.Graphics.FillRectangle(brush, rect);
                        }
                    }
                    e.Graphics.DrawRectangle(SystemPens.ControlDark, rect);
                    x = rect.Right + 5;
                }
                // Text starts 5 pixels after the swatch, or at the 3-pixel inset when there is no
                // swatch, and turns gray while the combo is disabled.
                TextRenderer.DrawText(e.Graphics, item.ToString(), box.Font,
                    new Rectangle(x, source.Top, source.Right - x, source.Height),
                    box.Enabled ? e.ForeColor : SystemColors.GrayText,
                    TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
                e.DrawFocusRectangle();
            };
            return box;
        }

        /// <summary>
        /// One color entry. It is an index color when Rgb is -1, a true color when Rgb holds
        /// 0xRRGGBB (Index is then ignored for naming, drawing and conversion), or the picker entry
        /// flagged by Picker.
        /// </summary>
        private sealed class ColorChoice
        {
            public string Name;
            public short Index;
            public int Rgb = -1;
            public bool Picker;
            public override string ToString() { return Name; }
            /// <summary>
            /// Names a choice from its values. An RGB value becomes "r,g,b", e.g. 0xFF8000 gives
            /// 255,128,0. Otherwise 256 is ByLayer, 0 to 7 take names from the table, and any other
            /// index reads "Color n", e.g. Color 42.
            /// </summary>
            internal static ColorChoice From(short index, int rgb)
            {
                var names = new[] { "ByBlock", "Red", "Yellow", "Green", "Cyan", "Blue", "Magenta", "White" };
                return new ColorChoice
                {
                    Index = index,
                    Rgb = rgb,
                    Name = rgb >= 0 ? ((rgb >> 16) & 255) + "," + ((rgb >> 8) & 255) + "," + (rgb & 255)
                        : index == 256 ? "ByLayer" : index >= 0 && index <= 7 ? names[index] : "Color " + index
                };
            }

            internal Autodesk.AutoCAD.Colors.Color CadColor()
            {
                return Rgb >= 0
                    ? Autodesk.AutoCAD.Colors.Color.FromRgb((byte)(Rgb >> 16), (byte)(Rgb >> 8), (byte)Rgb)
                    : Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, Index);
            }

            /// <summary>
            /// Screen color for the swatch. RGB wins; ByBlock (0) and ByLayer (256) have no fixed
            /// color and show white; other indices are resolved through the AutoCAD color.
            /// </summary>
            internal System.Drawing.Color Swatch()
            {
                if (Rgb >= 0)
                {
                    return System.Drawing.Color.FromArgb((Rgb >> 16) & 255, (Rgb >> 8) & 255, Rgb & 255);
                }

                if (Index == 0 || Index == 256)
                {
                    return System.Drawing.Color.White;
                }

                using (var color = CadColor())
                {
                    return color.ColorValue;
                }
            }
        }

        /// <summary>
        /// Must match the names added in Types. Create rejects anything else, and the comparison is
        /// case-sensitive.
        /// </summary>
        private static bool ValidType(string value)
        {
            return value == "Continuous" || value == "HIDDEN" || value == "DASHED" || value == "CENTER";
        }

        /// <summary>
        /// Builds the linetype combo, drawing each name in a fixed-width column followed by a line
        /// preview. SelectedIndex 0 makes Continuous the default.
        /// </summary>
        private static ComboBox Types()
        {
            var box = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill, DrawMode = DrawMode.OwnerDrawFixed };
            box.Items.AddRange(new object[] { "Continuous", "HIDDEN", "DASHED", "CENTER" });
            Action sizeItems = delegate { box.ItemHeight = Math.Max(box.Font.Height + 6, 22); };
            box.FontChanged += delegate { sizeItems(); };
            sizeItems();
            box.DrawItem += delegate(Object sender, DrawItemEventArgs e)
            {
                e.DrawBackground();
                if (e.Index < 0) { return; }
                var item = (String)box.Items[e.Index];
                var color = box.Enabled ? e.ForeColor : SystemColors.GrayText;
                // The text column is sized from "Continuous" plus 18 pixels, so every preview line
                // starts at the same x.
                var width = TextRenderer.MeasureText("Continuous", box.Font).Width + 18;
                var text = new Rectangle(e.Bounds.Left + 4, e.Bounds.Top, width, e.Bounds.Height);
                TextRenderer.DrawText(e.Graphics, item, box.Font, text, color,
                    TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
                float left = text.Right + 8, right = e.Bounds.Right - 14;
                if (right > left)
                {
                    // Pen width scales with DPI: 1 at 96 DPI and 1.5 at 144. Dash patterns are
                    // multiples of the pen width, so previews keep their proportions.
                    using (var pen = new Pen(color, Math.Max(1f, e.Graphics.DpiX / 96f)))
                    {
                        if (item == "HIDDEN") { pen.DashPattern = new float[] { 4f, 3f }; }
                        else if (item == "DASHED") { pen.DashPattern = new float[] { 9f, 5f }; }
                        else if (item == "CENTER") { pen.DashPattern = new float[] { 14f, 4f, 3f, 4f }; }
                        float y = e.Bounds.Top + (e.Bounds.Height / 2f);
                        e.Graphics.DrawLine(pen, left, y, right, y);
                    }
                }
                e.DrawFocusRectangle();
            };
            box.SelectedIndex = 0;
            return box;
        }

        /// <summary>
        /// Builds a titled two-column group: an optional checkbox spanning the first row, then
        /// Color and Linetype rows with labels in a 78-pixel column. With no checkbox the layout
        /// has two rows, otherwise three.
        /// </summary>
        private static GroupBox StyleGroup(string title, ComboBox color, ComboBox type, CheckBox show)
        {
            var box = new GroupBox { Text = title, Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
            var layout = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(10, 1, 10, 2), ColumnCount = 2, RowCount = show == null ? 2 : 3 };
            for (var i = 0; i < layout.RowCount; i++)
            {
                layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            }

            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 78));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            box.Controls.Add(layout);
            var headerRow = 0;
            if (show != null)
            {
                layout.Controls.Add(show, 0, headerRow++);
                layout.SetColumnSpan(show, 2);
            }

            layout.Controls.Add(new Label { Text = "Color:", AutoSize = true }, 0, headerRow);
            layout.Controls.Add(color, 1, headerRow++);
            layout.Controls.Add(new Label { Text = "Linetype:", AutoSize = true }, 0, headerRow);
            layout.Controls.Add(type, 1, headerRow);
            return box;
        }
    }
}
