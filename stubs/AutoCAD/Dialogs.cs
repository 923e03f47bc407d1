/*
 * Stand-in for AutoCAD's colour and linetype dialogs (Autodesk.AutoCAD.Windows): plain Windows
 * Forms dialogs. The colour dialog takes an index colour, ByLayer, ByBlock or a true colour typed
 * as R,G,B; the linetype dialog lists the working drawing's linetypes and those of acadiso.lin,
 * and loads the one chosen when it is not loaded yet.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.AutoCAD.Windows
{
    public sealed class ColorDialog
    {
        public bool IncludeByBlockByLayer { get; set; }
        public Color Color { get; set; } = Color.FromColorIndex(ColorMethod.ByAci, 7);

        /// <summary>
        /// Unlike AutoCAD's Select Color dialog, with its index colour, true colour and colour book
        /// tabs, this stub asks for typed text in a combo box, and after a message it asks again
        /// until the text parses.
        /// </summary>
        public DialogResult ShowDialog()
        {
            var choices = Enumerable.Range(1, 255).Select(i => i.ToString()).ToList();
            if (IncludeByBlockByLayer) choices.InsertRange(0, new[] { "ByLayer", "ByBlock" });
            var box = new ComboBox { Dock = DockStyle.Top, DropDownStyle = ComboBoxStyle.DropDown };
            box.Items.AddRange(choices.ToArray());
            box.Text = Color.ColorMethod == ColorMethod.ByLayer ? "ByLayer" : Color.ColorMethod == ColorMethod.ByBlock ? "ByBlock" : Color.ToString();
            using (Form form = Dialog("Select Color", "Index colour, ByLayer, ByBlock or R,G,B:", box))
            {
                for (;;)
                {
                    if (form.ShowDialog() != DialogResult.OK) return DialogResult.Cancel;
                    Color chosen = Parse(box.Text.Trim());
                    if (chosen != null) { Color = chosen; return DialogResult.OK; }
                    MessageBox.Show(form, "Enter 1 to 255, ByLayer, ByBlock or R,G,B.", form.Text);
                }
            }
        }

        Color Parse(string text)
        {
            if (IncludeByBlockByLayer && text.Equals("ByLayer", StringComparison.OrdinalIgnoreCase)) return Color.FromColorIndex(ColorMethod.ByLayer, 256);
            if (IncludeByBlockByLayer && text.Equals("ByBlock", StringComparison.OrdinalIgnoreCase)) return Color.FromColorIndex(ColorMethod.ByBlock, 0);
            string[] parts = text.Split(',');
            if (parts.Length == 3 && parts.All(p => byte.TryParse(p.Trim(), out _))) return Color.FromRgb(byte.Parse(parts[0].Trim()), byte.Parse(parts[1].Trim()), byte.Parse(parts[2].Trim()));
            return short.TryParse(text, out short index) && index >= 1 && index <= 255 ? Color.FromColorIndex(ColorMethod.ByAci, index) : null;
        }

        /// <summary>A small OK/Cancel form with a caption above the given input.</summary>
        internal static Form Dialog(string title, string caption, Control input)
        {
            var form = new Form { Text = title, FormBorderStyle = FormBorderStyle.FixedDialog, MinimizeBox = false, MaximizeBox = false,
                StartPosition = FormStartPosition.CenterParent, ClientSize = new System.Drawing.Size(320, input is ListBox ? 260 : 110), Padding = new Padding(10) };
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 36 };
            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
            var ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
            buttons.Controls.Add(cancel); buttons.Controls.Add(ok);
            input.Dock = input is ListBox ? DockStyle.Fill : DockStyle.Top;
            form.Controls.Add(input); form.Controls.Add(new Label { Text = caption, Dock = DockStyle.Top }); form.Controls.Add(buttons);
            form.AcceptButton = ok; form.CancelButton = cancel;
            return form;
        }
    }

    public sealed class LinetypeDialog
    {
        public bool IncludeByBlockByLayer { get; set; }
        public ObjectId Linetype { get; set; }

        public DialogResult ShowDialog()
        {
            Database database = HostApplicationServices.WorkingDatabase;
            var table = (LinetypeTable)database.LinetypeTableId.Object;
            var names = table.Cast<ObjectId>().Select(id => ((LinetypeTableRecord)id.Object).Name)
                .Where(n => IncludeByBlockByLayer || (n != "ByLayer" && n != "ByBlock")).ToList();
            try
            {
                string file = HostApplicationServices.Current.FindFile("acadiso.lin", database, FindFileHint.Default);
                names.AddRange(File.ReadAllLines(file).Where(l => l.StartsWith("*")).Select(l => l.Substring(1).Split(',')[0].Trim())
                    .Where(n => !table.Has(n)));
            }
            catch (Runtime.Exception) { }
            var list = new ListBox();
            list.Items.AddRange(names.ToArray());
            if (!Linetype.IsNull) list.SelectedItem = ((LinetypeTableRecord)Linetype.Object).Name;
            using (Form form = ColorDialog.Dialog("Select Linetype", "Linetypes:", list))
            {
                if (form.ShowDialog() != DialogResult.OK || list.SelectedItem == null) return DialogResult.Cancel;
                string name = (string)list.SelectedItem;
                if (!table.Has(name)) database.LoadLineTypeFile(name, "acadiso.lin");
                Linetype = table[name];
                return DialogResult.OK;
            }
        }
    }
}
