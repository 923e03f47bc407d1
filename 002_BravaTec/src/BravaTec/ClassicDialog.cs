/*
 * Builds the modal options form for the flatshot command: it loads values from a ClassicOptions
 * object, lets the user change them, and writes them back through Save before closing with OK or
 * Retry. The constructor lays out the controls and wires one refresh closure that keeps enabled
 * states and colour lists in step with the radio buttons and check box. Linetype combos are filled
 * from the working database's linetype table; each entry keeps its dash pattern and, where
 * possible, a preview bitmap drawn from shape data or an off-screen AutoCAD view. Colour and
 * linetype combos are owner-drawn, and their static draw handlers reach this instance's caches
 * through the combo's Tag.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.GraphicsSystem;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using AcadColor = Autodesk.AutoCAD.Colors.Color;
using AcadGeometry = Autodesk.AutoCAD.Geometry;

namespace BravaTec {
public sealed class ClassicDialog : Form {
    readonly ClassicOptions options;
    readonly Database database;
    /// <summary>
    /// Dash lengths per linetype name, compared case-insensitively. The linetype draw handler uses
    /// them when a name has no bitmap, and ValidType uses the key set to decide which names Create
    /// accepts.
    /// </summary>
    readonly Dictionary<string, double[]> typePatterns = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Preview bitmaps per linetype name, owned by this form and disposed in Dispose; a name whose
    /// preview failed has no entry here.
    /// </summary>
    readonly Dictionary<string, Bitmap> typeImages = new(StringComparer.OrdinalIgnoreCase);
    static readonly Color Accent = Color.FromArgb(35, 86, 146), HeadingInk = Color.FromArgb(32, 46, 63),
        BodyInk = Color.FromArgb(48, 60, 75), PanelSurface = Color.FromArgb(250, 251, 253), MutedInk = Color.FromArgb(90, 105, 123);
    /// <summary>
    /// Recurses through the whole control tree, so every nested panel and group box gets its
    /// colours from this one call on the root table.
    /// </summary>
    static void ApplyTheme(Control parent) {
        foreach (Control control in parent.Controls) {
            control.ForeColor = control is GroupBox ? HeadingInk : BodyInk;
            if (control is GroupBox) control.BackColor = PanelSurface;
            else if (control is Panel or Label or CheckBox or RadioButton) control.BackColor = Color.Transparent;
            else if (control is ComboBox or TextBox) control.BackColor = Color.White;
            if (control is Button button) {
                button.UseVisualStyleBackColor = false;
                button.FlatStyle = FlatStyle.Flat;
                button.BackColor = Color.White;
                button.FlatAppearance.BorderSize = 1;
                button.FlatAppearance.BorderColor = Color.FromArgb(192, 202, 215);
                button.FlatAppearance.MouseOverBackColor = Color.FromArgb(239, 243, 249);
                button.FlatAppearance.MouseDownBackColor = Color.FromArgb(226, 233, 243);
            }
            // The recursion runs for every control, including buttons and combos, so children of
            // any container are themed too.
            ApplyTheme(control);
        }
    }
    /// <summary>
    /// Catches F1 before the focused child control sees it, so help opens the same way from every
    /// field.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message message, Keys keyData) {
        if (keyData == Keys.F1) { ShowHelpGuide(); return true; }
        return base.ProcessCmdKey(ref message, keyData);
    }
    /// <summary>
    /// Blocks re-entry while help is already showing, for example when F1 is pressed again over the
    /// message box; the finally block clears it.
    /// </summary>
    bool helpOpen;
    void ShowHelpGuide() {
        if (helpOpen) return;
        helpOpen = true;
        try {
            // Searches every loaded assembly by reflection for a static HelpTopic(ResultBuffer)
            // method on a named bridge type, so help works without a compile-time reference; the
            // first match is called with the text topic and the method returns. If no assembly has
            // it, the built-in message box text is shown instead.
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies()) {
                Type lisp = assembly.GetType("CalsaLio.LispBridge", false);
                if (lisp == null) continue;
                MethodInfo help = lisp.GetMethod("HelpTopic", new[] {typeof(ResultBuffer)});
                if (help == null) continue;
                using var argument = new ResultBuffer(new TypedValue((int)LispDataType.Text, "flatshot"));
                help.Invoke(null, new object[] {argument});
                return;
            }
            MessageBox.Show(this,
                "Color Flatshot keeps source object colors. Mono Flatshot lets you choose foreground and obscured colors.\n\n" +
                "Choose Insert, Replace or Export. Replace changes every reference of the selected block definition.\n\n" +
                "Choose line styles; Other... opens AutoCAD's linetype picker. Enable Show for hidden edges.\n\n" +
                "Group output by source layer, source block or color. Click Create, select objects, then follow the prompts.\n\n" +
                "Use an orthographic view. Install BrineRo Ribbon for the full illustrated Vietnamese/English guide.",
                "BrineRo Help - Flatshot", MessageBoxButtons.OK, MessageBoxIcon.Information);
        } catch (Exception errorValue) {
            // Reflection wraps an exception thrown by the invoked method in an outer exception, so
            // the inner message is shown when there is one.
            Exception error = errorValue.InnerException ?? errorValue;
            MessageBox.Show(this, "Cannot open Flatshot Help.\n\n" + error.Message, "BrineRo Help",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        } finally { helpOpen = false; }
    }
    protected override void Dispose(bool disposing) {
        // The preview bitmaps are only ever created by this form, so they are released here
        // together with the form.
        if (disposing) { foreach (var image in typeImages.Values) image.Dispose(); typeImages.Clear(); }
        base.Dispose(disposing);
    }
    /// <summary>
    /// Draws one line with the given linetype in an off-screen 88 by 32 pixel AutoCAD view and
    /// returns it as an alpha mask. The line runs from -length to +length and the view width is
    /// length*2, so the line fills the image edge to edge.
    /// </summary>
    Bitmap RenderType(ObjectId id, double length) {
        KernelDescriptor descriptor = new();
        descriptor.addRequirement(Autodesk.AutoCAD.UniqueString.Intern("3D Drawing"));
        var manager = AcadApp.DocumentManager.MdiActiveDocument.GraphicsManager;
        // The graphics kernel is released in the outer finally even if device or view setup
        // throws.
        GraphicsKernel kernel = Manager.AcquireGraphicsKernel(descriptor);
        try {
            using Line line = new(new AcadGeometry.Point3d(-length, 0, 0), new AcadGeometry.Point3d(length, 0, 0));
            line.SetDatabaseDefaults(database);
            line.LinetypeId = id;
            line.LinetypeScale = 1;
            line.Color = AcadColor.FromRgb(0, 0, 0);
            using Device device = manager.GetOffScreenDevice(kernel);
            using Autodesk.AutoCAD.GraphicsSystem.View view = manager.CreateAutoCADView(kernel, line);
            // The device size must match the 88 by 32 snapshot rectangle, and the view height
            // length*2*32/88 keeps the same aspect ratio, so the pattern is not stretched.
            device.OnSize(new Size(88, 32)); device.BackgroundColor = Color.White; device.Add(view);
            try {
                view.SetView(new AcadGeometry.Point3d(0, 0, 10), AcadGeometry.Point3d.Origin,
                    AcadGeometry.Vector3d.YAxis, length * 2, length * 2 * 32 / 88);
                device.Update();
                using Bitmap white = view.GetSnapshot(new Rectangle(0, 0, 88, 32));
                Bitmap image = new(88, 32, PixelFormat.Format32bppArgb);
                for (int y = 0; y < 32; y++) for (int x = 0; x < 88; x++) {
                    Color pixel = white.GetPixel(x, y);
                    // Converts the black-on-white snapshot into black with alpha equal to 255
                    // minus the darkest channel: white (255,255,255) becomes alpha 0, black
                    // becomes alpha 255, and a grey of 128 becomes alpha 127. This lets the combo
                    // tint the preview to any text colour later.
                    image.SetPixel(x, y, Color.FromArgb(255 - Math.Min(pixel.R, Math.Min(pixel.G, pixel.B)), 0, 0, 0));
                }
                return image;
            } finally { device.Erase(view); }
        } finally { Manager.ReleaseGraphicsKernel(kernel); }
    }
    /// <summary>Extracts the line segments of one shape from an AutoCAD binary .shx file.</summary>
    static List<PointF[]> ShapeSegments(string path, int number) {
        // Reads a compiled shape file and returns the shape's vectors as two-point segments in
        // shape units, or null for a wrong header, a missing shape number, truncated data or an
        // opcode it does not handle. After the header, offset 28 holds the shape count; an index
        // of 4-byte entries (shape number, byte length) starts at 30; shape bodies follow the
        // index in the same order.
        byte[] data = File.ReadAllBytes(path);
        if (data.Length < 30 || System.Text.Encoding.ASCII.GetString(data, 0, 24) != "AutoCAD-86 shapes 1.0\r\n\u001A") return null;
        // p starts just past the index, and each non-matching entry adds its byte length, so when
        // the number matches, p points at that shape's body. For example, with 3 shapes and
        // lengths 10 and 14 before the match, p = 30 + 12 + 10 + 14 = 66.
        int count = BitConverter.ToUInt16(data, 28), p = 30 + count * 4, size = 0;
        for (int i = 0; i < count; i++) {
            int row = 30 + i * 4;
            if (row + 4 > data.Length) return null;
            int n = BitConverter.ToUInt16(data, row + 2);
            int key = BitConverter.ToUInt16(data, row);
            if (key == number) { size = n; break; }
            p += n;
        }
        // A size of zero means the number was not found, because a match always has a body length.
        if (size == 0 || p + size > data.Length) return null;
        // Each body starts with a zero-terminated name, which the loop below skips before the
        // opcodes begin.
        int end = p + size;
        while (p < end && data[p++] != 0) ;
        // The pen starts down at the origin with scale 1; move adds a segment only while the pen
        // is down and always advances the current point.
        float x = 0, y = 0, scale = 1; bool pen = true;
        var lines = new List<PointF[]>(); var stack = new Stack<PointF>();
        Action<float, float> move = (dx, dy) => {
            PointF next = new(x + dx * scale, y + dy * scale);
            if (pen) lines.Add(new[] {new PointF(x, y), next});
            x = next.X; y = next.Y;
        };
        // Direction tables for one-byte vectors, indexed by the low nibble: 16 directions
        // counter-clockwise from +X, where 0 is (1,0), 4 is (0,1), 8 is (-1,0) and 12 is (0,-1).
        // For example, byte 0x34 moves length 3 in direction 4, which is (0,3).
        var directionX = new[] {1,1,1,.5f,0,-.5f,-1,-1,-1,-1,-1,-.5f,0,.5f,1,1};
        var directionY = new[] {0,.5f,1,1,1,1,1,.5f,0,-.5f,-1,-1,-1,-1,-1,-.5f};
        while (p < end) {
            int c = data[p++]; if (c == 0) return lines;
            // Bytes of 0x10 and above encode length in the high nibble and direction in the low
            // nibble; lower values are opcodes: 1 and 2 raise and lower the pen, 3 and 4 divide or
            // multiply the scale by the next byte (a zero factor is rejected), and 5 and 6 push
            // and pop the position.
            if (c >= 0x10) { int n = c & 15; move(directionX[n] * (c >> 4), directionY[n] * (c >> 4)); }
            else if (c == 1) pen = true;
            else if (c == 2) pen = false;
            else if (c == 3 || c == 4) { if (p >= end || data[p] == 0) return null; scale = c == 3 ? scale / data[p++] : scale * data[p++]; }
            else if (c == 5) stack.Push(new PointF(x, y));
            else if (c == 6) { if (stack.Count == 0) return null; PointF saved = stack.Pop(); x = saved.X; y = saved.Y; }
            else if (c == 8 || c == 9) {
                // Opcode 8 reads one signed-byte displacement pair; opcode 9 reads pairs until a
                // (0,0) terminator. Both fail if a pair would run past the body.
                do {
                    if (p + 2 > end) return null;
                    int dx = (sbyte)data[p++], dy = (sbyte)data[p++];
                    if (c == 9 && dx == 0 && dy == 0) break;
                    move(dx, dy);
                    if (c == 8) break;
                } while (p < end);
            } else return null;
        }
        // Reaching the body end without the zero end byte is treated as malformed.
        return null;
    }
    /// <summary>
    /// Draws a linetype preview directly with GDI+ from its dash lengths and embedded shapes. It
    /// returns null, which makes the caller fall back to RenderType, when a shape cannot be read,
    /// an element uses a text string (shape style with shape number 0), or the total pattern length
    /// is zero.
    /// </summary>
    Bitmap RenderVectorType(LinetypeTableRecord record, Transaction tr) {
        var fileShapes = new Dictionary<int, List<PointF[]>>();
        double pattern = 0;
        for (int i = 0; i < record.NumDashes; i++) {
            pattern += Math.Abs(record.DashLengthAt(i));
            ObjectId style = record.ShapeStyleAt(i);
            if (style.IsNull) continue;
            // A shape style with shape number 0 marks a text element, which this renderer does not
            // draw.
            if (record.ShapeNumberAt(i) == 0) return null;
            var styleRecord = (TextStyleTableRecord)tr.GetObject(style, OpenMode.ForRead);
            string file = HostApplicationServices.Current.FindFile(styleRecord.FileName, database, FindFileHint.Default);
            var segments = ShapeSegments(file, record.ShapeNumberAt(i));
            if (segments == null) return null;
            fileShapes[i] = segments;
        }
        if (pattern <= 0) return null;
        // Plain dash patterns show 1.5 repeats; patterns with shapes show 2.2 repeats so the
        // symbols stay readable.
        double cycles = fileShapes.Count == 0 ? 1.5 : 2.2;
        Bitmap image = new(88, 32, PixelFormat.Format32bppArgb);
        using Graphics graphics = Graphics.FromImage(image);
        using Pen pen = new(Color.Black, 2);
        graphics.Clear(Color.Transparent);
        // Maps pattern units to the 88-pixel width. For example, dash 0.5 and gap -0.25 give
        // pattern 0.75, so scale = 88 / (0.75 * 1.5), about 78.2 pixels per unit; the loop then
        // draws repeats starting at 0 and 0.75, and stops at 1.5 because it is not below 1.125.
        float scale = (float)(88 / (pattern * cycles));
        // Drawing may run past the right edge on the last repeat; pixels outside the bitmap are
        // simply not drawn.
        for (double cycle = 0; cycle < pattern * cycles; cycle += pattern) {
            double position = cycle;
            for (int i = 0; i < record.NumDashes; i++) {
                double length = record.DashLengthAt(i); float x = (float)position * scale;
                if (length > 0) graphics.DrawLine(pen, x, 16, (float)(position + length) * scale, 16);
                else if (length == 0 && !fileShapes.ContainsKey(i)) graphics.DrawLine(pen, x, 16, x + 1, 16);
                if (fileShapes.TryGetValue(i, out var segments)) {
                    double rotation = record.ShapeRotationAt(i), shapeScale = record.ShapeScaleAt(i);
                    var offset = record.ShapeOffsetAt(i);
                    foreach (var segment in segments) {
                        var mapped = new PointF[2];
                        for (int j = 0; j < 2; j++) {
                            double px = segment[j].X * shapeScale, py = segment[j].Y * shapeScale;
                            // Each shape point is scaled, rotated by the element's rotation and
                            // shifted by its offset in pattern units, then mapped to pixels. Y is
                            // subtracted from the centre row 16 because screen Y grows downward.
                            mapped[j] = new(x + (float)(offset.X + px * Math.Cos(rotation) - py * Math.Sin(rotation)) * scale,
                                16 - (float)(offset.Y + px * Math.Sin(rotation) + py * Math.Cos(rotation)) * scale);
                        }
                        graphics.DrawLine(pen, mapped[0], mapped[1]);
                    }
                }
                position += Math.Abs(length);
            }
        }
        return image;
    }
    /// <summary>
    /// Dialog controls are fields so that Save, refresh and the event handlers can read them after
    /// construction.
    /// </summary>
    readonly RadioButton colorMode = new() { Text = "Color Flatshot", AutoSize = true };
    readonly RadioButton monoMode = new() { Text = "Mono Flatshot", AutoSize = true };
    readonly ComboBox grouping = Grouping();
    readonly RadioButton insert = new() { Text = "Insert as new block", AutoSize = true };
    readonly RadioButton replace = new() { Text = "Replace existing block", AutoSize = true };
    readonly RadioButton export = new() { Text = "Export to a file", AutoSize = true };
    readonly TextBox path = new() { Dock = DockStyle.Fill };
    readonly CheckBox hidden = new() { Text = "Show", AutoSize = true };
    readonly CheckBox tangent = new() { Text = "Include tangential lines", AutoSize = true };
    /// <summary>
    /// The foreground and obscured colour and linetype combos come from the owner-drawn factories
    /// below; the linetype combos are filled by the constructor.
    /// </summary>
    readonly ComboBox fgColor = Colors(), bgColor = Colors(), fgType = Types(), bgType = Types();

    /// <summary>
    /// The options object is both the input and the output: controls are loaded from it here, and
    /// Save, refresh and CommitType write back into it.
    /// </summary>
    public ClassicDialog(ClassicOptions value) {
        options = value; database = HostApplicationServices.WorkingDatabase;
        FillTypes(fgType, options.ForegroundType); FillTypes(bgType, options.HiddenType);
        // SelectionChangeCommitted fires only for user choices, not for code that sets
        // SelectedIndex, so refilling a combo does not re-run CommitType.
        fgType.SelectionChangeCommitted += (_, _) => CommitType(fgType, true);
        bgType.SelectionChangeCommitted += (_, _) => CommitType(bgType, false);
        Text = "BrineRo - Flatshot"; Font = new Font("Segoe UI", 9f);
        AutoScaleMode = AutoScaleMode.Font; AutoScaleDimensions = new SizeF(7f, 15f);
        AutoSize = true; AutoSizeMode = AutoSizeMode.GrowAndShrink;
        FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent; ClientSize = new Size(430, 510);
        MinimumSize = new Size(450, 0);
        TableLayoutPanel root = new() { Dock = DockStyle.Fill, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            MinimumSize = new Size(430, 0), Padding = new Padding(10), ColumnCount = 1, RowCount = 8 };
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        for (int i = 0; i < 8; i++) root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        Controls.Add(root);
        var modeGroup = new GroupBox { Text = "Flatshot mode", Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        var mode = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(10, 1, 10, 2),
            ColumnCount = 1, RowCount = 2 };
        mode.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); mode.RowStyles.Add(new RowStyle(SizeType.AutoSize)); mode.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        var choices = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = false };
        colorMode.Margin = new Padding(3, 3, 24, 3); choices.Controls.Add(colorMode); choices.Controls.Add(monoMode);
        // Exactly one mode button is checked from Monochrome; the CheckedChanged handlers wired
        // later react only to the button that becomes checked.
        colorMode.Checked = !options.Monochrome; monoMode.Checked = options.Monochrome;
        var modeHint = new Label { AutoSize = true, MaximumSize = new Size(380, 0), Margin = new Padding(3, 3, 3, 0) };
        mode.Controls.Add(choices); mode.Controls.Add(modeHint); modeGroup.Controls.Add(mode); root.Controls.Add(modeGroup);
        var group = new GroupBox { Text = "Destination", Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        root.Controls.Add(group);
        var destination = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(10, 1, 10, 2),
            ColumnCount = 1, RowCount = 4 };
        for (int i = 0; i < 4; i++) destination.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        group.Controls.Add(destination);
        destination.Controls.Add(insert);
        var replaceRow = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Top, WrapContents = false };
        var pick = new Button { Text = "Select block", AutoSize = true };
        replaceRow.Controls.Add(replace); replace.Margin = new Padding(3, 6, 8, 3); replaceRow.Controls.Add(pick);
        // The label shows the replacement block name stored in options; it does not change while
        // the dialog is open.
        replaceRow.Controls.Add(new Label { Text = options.ReplacementName, AutoSize = true, Margin = new Padding(8, 5, 0, 0), MaximumSize = new Size(140, 35) });
        destination.Controls.Add(replaceRow);
        destination.Controls.Add(export);
        var outputRow = new TableLayoutPanel { ColumnCount = 2, Dock = DockStyle.Top, AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink };
        outputRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); outputRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 34));
        path.Dock = DockStyle.None; path.Anchor = AnchorStyles.Left | AnchorStyles.Right; path.Margin = new Padding(3);
        var browse = new Button { Text = "...", Anchor = AnchorStyles.Left | AnchorStyles.Right, AutoSize = false,
            Height = path.PreferredHeight, Margin = new Padding(3) };
        outputRow.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        outputRow.Controls.Add(path, 0, 0); outputRow.Controls.Add(browse, 1, 0);
        destination.Controls.Add(outputRow);
        var fg = StyleGroup("Foreground lines", fgColor, fgType, null);
        var obscured = StyleGroup("Obscured lines", bgColor, bgType, hidden);
        root.Controls.Add(fg); root.Controls.Add(obscured); root.Controls.Add(tangent);
        var groupLayer = new GroupBox { Text = "Group output by", Dock = DockStyle.Top, AutoSize = true };
        var groupRows = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(10, 1, 10, 2), ColumnCount = 1 };
        grouping.Items.AddRange(new object[] { "None (current behavior)", "Source layer", "Source block (each outer insert)", "Color" });
        // Clamps a stored group mode into 0 to 3, the four listed choices, so an out-of-range
        // value cannot throw when it is assigned.
        grouping.SelectedIndex = Math.Max(0, Math.Min(3, options.GroupMode));
        groupRows.Controls.Add(grouping); groupLayer.Controls.Add(groupRows); root.Controls.Add(groupLayer);
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(0, 2, 0, 0),
            FlowDirection = FlowDirection.RightToLeft, WrapContents = false };
        var help = new Button { Text = "Help", AutoSize = true };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true };
        var create = new Button { Text = "Create", AutoSize = true };
        buttons.Controls.Add(help); buttons.Controls.Add(cancel); buttons.Controls.Add(create);
        root.Controls.Add(buttons);
        var footer = new Label { Text = "Version 1.3.2 | Updated 2026-10-28\nDeveloped by brineropro.example", AutoSize = true,
            Dock = DockStyle.Top, TextAlign = ContentAlignment.MiddleCenter, ForeColor = SystemColors.GrayText,
            Margin = new Padding(0, 4, 0, 0) };
        root.Controls.Add(footer);
        BackColor = Color.FromArgb(238, 242, 247); ApplyTheme(root);
        footer.ForeColor = MutedInk;
        create.BackColor = Accent; create.ForeColor = Color.White;
        create.FlatAppearance.BorderColor = Accent;
        create.FlatAppearance.MouseOverBackColor = Color.FromArgb(29, 73, 126);
        create.FlatAppearance.MouseDownBackColor = Color.FromArgb(24, 61, 106);
        AcceptButton = create; CancelButton = cancel;
        // Any Destination value other than 0, 1 or 2 leaves all three unchecked, and Save then
        // reads the result as 0 (insert).
        insert.Checked = options.Destination == 0; replace.Checked = options.Destination == 1; export.Checked = options.Destination == 2;
        path.Text = options.FileName; hidden.Checked = options.ShowHidden; tangent.Checked = options.Tangencies;
        fgType.Text = options.ForegroundType; bgType.Text = options.HiddenType;
        var monoForeground = ColorChoice.From(options.ForegroundColor, options.ForegroundRgb);
        var monoHidden = ColorChoice.From(options.HiddenColor, options.HiddenRgb);
        // Records which colour list is currently loaded: null before the first refresh, true for
        // the single source-colour item, and false for the mono palette.
        bool? displayedColorMode = null;
        Action refresh = () => {
            bool sourceColors = colorMode.Checked;
            root.SuspendLayout();
            // The colour lists are rebuilt only when the mode actually changes, so a refresh from
            // a destination or Show change keeps the user's current colour selection.
            if (displayedColorMode != sourceColors) {
                // Before the mono palette is replaced by the source-colour item, the chosen mono
                // colours are kept in the locals and in options, so switching back to Mono
                // restores them.
                if (displayedColorMode == false) {
                    monoForeground = (ColorChoice)fgColor.SelectedItem; monoHidden = (ColorChoice)bgColor.SelectedItem;
                    options.ForegroundColor = monoForeground.Index; options.ForegroundRgb = monoForeground.Rgb;
                    options.HiddenColor = monoHidden.Index; options.HiddenRgb = monoHidden.Rgb;
                }
                fgColor.Items.Clear(); bgColor.Items.Clear();
                if (sourceColors) {
                    fgColor.Items.Add("Source object color"); bgColor.Items.Add("Source object color");
                    fgColor.SelectedIndex = bgColor.SelectedIndex = 0;
                } else { FillColors(fgColor, monoForeground); FillColors(bgColor, monoHidden); }
                displayedColorMode = sourceColors;
            }
            modeHint.Text = sourceColors ? "Keeps source object colors." : "Uses the selected colors for visible and obscured lines.";
            // An empty path is replaced by a default drawing file on the desktop, so export always
            // starts with a usable name.
            if (string.IsNullOrWhiteSpace(path.Text)) path.Text = Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.DesktopDirectory), "BravaTec.dwg");
            // Block picking needs Replace, the path and browse button need Export, and the
            // obscured controls depend on Show; source-colour mode disables both colour combos.
            pick.Enabled = replace.Checked; path.Enabled = browse.Enabled = export.Checked;
            fgColor.Enabled = !sourceColors; bgColor.Enabled = !sourceColors && hidden.Checked;
            bgType.Enabled = hidden.Checked; obscured.ForeColor = hidden.Checked ? HeadingInk : MutedInk;
            root.ResumeLayout(true);
        };
        // Each mode button refreshes only when it becomes checked, so one mode change runs refresh
        // once, not twice.
        colorMode.CheckedChanged += (_, _) => { if (colorMode.Checked) refresh(); };
        monoMode.CheckedChanged += (_, _) => { if (monoMode.Checked) refresh(); };
        fgColor.SelectionChangeCommitted += (_, _) => { if (monoMode.Checked) monoForeground = CommitColor(fgColor, monoForeground); };
        bgColor.SelectionChangeCommitted += (_, _) => { if (monoMode.Checked) monoHidden = CommitColor(bgColor, monoHidden); };
        // The replace button sits in its own flow panel, so Windows Forms does not treat the three
        // destination buttons as one exclusive group; each handler clears the other two by hand.
        insert.CheckedChanged += (_, _) => { if (insert.Checked) { replace.Checked = export.Checked = false; } refresh(); };
        replace.CheckedChanged += (_, _) => { if (replace.Checked) { insert.Checked = export.Checked = false; } refresh(); };
        export.CheckedChanged += (_, _) => { if (export.Checked) { insert.Checked = replace.Checked = false; } refresh(); };
        hidden.CheckedChanged += (_, _) => refresh();
        refresh();
        // Saves the current choices and closes with Retry and PickBlock set, which keeps block
        // selection apart from a normal Create.
        pick.Click += (_, _) => { Save(); options.PickBlock = true; DialogResult = DialogResult.Retry; Close(); };
        browse.Click += (_, _) => {
            using SaveFileDialog dialog = new() { Filter = "AutoCAD drawing (*.dwg)|*.dwg", DefaultExt = "dwg",
                FileName = path.Text, OverwritePrompt = true };
            if (dialog.ShowDialog(this) == DialogResult.OK) path.Text = dialog.FileName;
        };
        // Save runs first, so the checks below see the values the user has on screen, and a failed
        // check leaves the dialog open.
        create.Click += (_, _) => {
            Save();
            // Replace needs a block already chosen in options, and Export needs a non-blank path.
            if (options.Destination == 1 && options.Replacement.IsNull) { MessageBox.Show(this, "Select a block to replace.", Text); return; }
            if (options.Destination == 2 && string.IsNullOrWhiteSpace(path.Text)) { MessageBox.Show(this, "Choose an output DWG file.", Text); return; }
            if (!ValidType(options.ForegroundType) || !ValidType(options.HiddenType)) { MessageBox.Show(this, "Choose a listed linetype.", Text); return; }
            DialogResult = DialogResult.OK; Close();
        };
        help.Click += (_, _) => ShowHelpGuide();
        HelpRequested += (_, e) => { e.Handled = true; ShowHelpGuide(); };
    }
    /// <summary>
    /// Copies the control state into options; the mono colour fields are written only in Mono mode,
    /// because in source-colour mode the combos hold a plain string rather than a ColorChoice.
    /// </summary>
    void Save() {
        options.Monochrome = monoMode.Checked; options.GroupMode = grouping.SelectedIndex;
        // Destination codes: 0 insert, 1 replace, 2 export, with insert as the result when nothing
        // else is checked.
        options.Destination = replace.Checked ? 1 : export.Checked ? 2 : 0;
        options.FileName = path.Text.Trim(); options.ShowHidden = hidden.Checked; options.Tangencies = tangent.Checked;
        if (options.Monochrome) {
            var foreground = (ColorChoice)fgColor.SelectedItem; var obscured = (ColorChoice)bgColor.SelectedItem;
            options.ForegroundColor = foreground.Index; options.ForegroundRgb = foreground.Rgb;
            options.HiddenColor = obscured.Index; options.HiddenRgb = obscured.Rgb;
        }
        options.ForegroundType = fgType.Text; options.HiddenType = bgType.Text;
    }
    /// <summary>
    /// Fills a colour combo with ByLayer, ByBlock and indices 1 to 7, then the selected colour if
    /// it is not among them, then the picker entry. For example, index 3 with Rgb -1 selects
    /// position 4, while a true colour is appended at position 9 and selected there.
    /// </summary>
    static void FillColors(ComboBox box, ColorChoice selected) {
        box.BeginUpdate(); box.Items.Clear();
        int selectedIndex = -1;
        // Index 256 is ByLayer and 0 is ByBlock, which is why they lead the list.
        foreach (short index in new short[] {256, 0, 1, 2, 3, 4, 5, 6, 7}) {
            if (selected.Rgb < 0 && selected.Index == index) selectedIndex = box.Items.Count;
            box.Items.Add(ColorChoice.From(index, -1));
        }
        // True colours (Rgb of 0 or more) never match a listed index, so they always take this
        // appended slot.
        if (selectedIndex < 0) { selectedIndex = box.Items.Count; box.Items.Add(selected); }
        box.Items.Add(new ColorChoice { Name = "Select Color...", Picker = true });
        box.SelectedIndex = selectedIndex; box.EndUpdate();
    }
    /// <summary>
    /// Returns the committed colour: a normal entry is returned as chosen, and the picker entry
    /// opens the AutoCAD colour dialog. The list is rebuilt around the result, so the picker row
    /// never stays selected, and a cancelled dialog restores the previous colour.
    /// </summary>
    static ColorChoice CommitColor(ComboBox box, ColorChoice previous) {
        if (box.SelectedItem is not ColorChoice selected) return previous;
        if (!selected.Picker) return selected;
        // The drop-down is closed before the modal dialog opens.
        box.DroppedDown = false;
        Autodesk.AutoCAD.Windows.ColorDialog dialog = new() { IncludeByBlockByLayer = true, Color = previous.CadColor() };
        if (dialog.ShowDialog() == DialogResult.OK) {
            AcadColor color = dialog.Color;
            // A true colour is stored as index 7 plus packed RGB, for example (255,128,0) gives
            // 0xFF8000; any other method is stored as its colour index with Rgb -1.
            previous = color.ColorMethod == Autodesk.AutoCAD.Colors.ColorMethod.ByColor
                ? ColorChoice.From(7, color.ColorValue.ToArgb() & 0xFFFFFF)
                : ColorChoice.From(color.ColorIndex, -1);
        }
        FillColors(box, previous); return previous;
    }
    /// <summary>
    /// Builds the grouping combo as a fixed list whose items are drawn with left padding and an
    /// ellipsis, at least 30 pixels tall.
    /// </summary>
    static ComboBox Grouping() {
        var box = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill,
            DrawMode = DrawMode.OwnerDrawFixed, MaxDropDownItems = 4 };
        // Item height follows the font, so the fixed height is recalculated whenever the font
        // changes, including the form-level font set later.
        Action size = () => box.ItemHeight = Math.Max(box.Font.Height + 14, 30);
        box.FontChanged += (_, _) => size(); size();
        box.DrawItem += (_, e) => {
            e.DrawBackground(); if (e.Index < 0) return;
            Rectangle text = new(e.Bounds.Left + 6, e.Bounds.Top, Math.Max(0, e.Bounds.Width - 12), e.Bounds.Height);
            TextRenderer.DrawText(e.Graphics, box.Items[e.Index].ToString(), box.Font, text,
                box.Enabled ? e.ForeColor : SystemColors.GrayText, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
            e.DrawFocusRectangle();
        };
        return box;
    }
    /// <summary>
    /// One colour entry: either an index colour (Rgb -1), a true colour (packed RGB), or the picker
    /// marker; Name is what the combo shows.
    /// </summary>
    sealed class ColorChoice {
        public string Name; public short Index; public int Rgb = -1; public bool Picker;
        public override string ToString() => Name;
        /// <summary>
        /// Names true colours as "R,G,B", 256 as ByLayer, 0 to 7 by their names, and other indices
        /// as "Color n"; for example, From(3, -1) is Green and From(7, 0x0A141E) is "10,20,30".
        /// </summary>
        internal static ColorChoice From(short index, int rgb) {
            string[] systemNames = {"ByBlock", "Red", "Yellow", "Green", "Cyan", "Blue", "Magenta", "White"};
            return new ColorChoice {
                Index = index, Rgb = rgb,
                Name = rgb >= 0 ? ((rgb >> 16) & 255) + "," + ((rgb >> 8) & 255) + "," + (rgb & 255)
                    : index == 256 ? "ByLayer" : index is >= 0 and <= 7 ? systemNames[index] : "Color " + index
            };
        }
        /// <summary>
        /// Converts back to an AutoCAD colour, using RGB when it is set and otherwise the index.
        /// </summary>
        internal AcadColor CadColor() => Rgb >= 0
            ? AcadColor.FromRgb((byte)(Rgb >> 16), (byte)(Rgb >> 8), (byte)Rgb)
            : AcadColor.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, Index);
        /// <summary>
        /// ByBlock and ByLayer have no fixed colour, so their swatch is drawn white.
        /// </summary>
        internal Color Swatch() { if (Rgb >= 0) return Color.FromArgb((Rgb >> 16) & 255, (Rgb >> 8) & 255, Rgb & 255);
            if (Index == 0 || Index == 256) return Color.White;
            using AcadColor color = CadColor(); return color.ColorValue; }
    }
    /// <summary>
    /// Builds an owner-drawn colour combo; ColorChoice items get a square swatch before the text,
    /// and plain strings such as the source-colour item are drawn as text only.
    /// </summary>
    static ComboBox Colors() {
        var box = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Anchor = AnchorStyles.Right,
            Width = 200, DrawMode = DrawMode.OwnerDrawFixed, MaxDropDownItems = 12 };
        Action size = () => box.ItemHeight = Math.Max(box.Font.Height + 6, 22);
        box.FontChanged += (_, _) => size(); size();
        box.DrawItem += (_, e) => {
            e.DrawBackground();
            if (e.Index < 0) return;
            object item = box.Items[e.Index];
            var choice = item as ColorChoice; var bounds = e.Bounds; int left = bounds.Left + 3;
            if (choice != null) {
                // The swatch is 10 to 16 pixels, fitted to the item height minus a 2-pixel margin
                // each side.
                int size = Math.Max(10, Math.Min(bounds.Height - 4, 16));
                Rectangle sample = new(left, bounds.Top + (bounds.Height - size) / 2, size, size);
                if (choice.Picker) {
                    // The picker entry is drawn as four coloured quadrants; using size - half for
                    // the far quadrants covers an odd size with no gap.
                    int half = size / 2;
                    e.Graphics.FillRectangle(Brushes.Red, sample.Left, sample.Top, half, half);
                    e.Graphics.FillRectangle(Brushes.Yellow, sample.Left + half, sample.Top, size - half, half);
                    e.Graphics.FillRectangle(Brushes.Blue, sample.Left, sample.Top + half, half, size - half);
                    e.Graphics.FillRectangle(Brushes.Lime, sample.Left + half, sample.Top + half, size - half, size - half);
                } else using (var brush = new SolidBrush(choice.Swatch())) e.Graphics.FillRectangle(brush, sample);
                e.Graphics.DrawRectangle(SystemPens.ControlDark, sample);
                left = sample.Right + 5;
            }
            TextRenderer.DrawText(e.Graphics, item.ToString(), box.Font,
                new Rectangle(left, bounds.Top, bounds.Right - left, bounds.Height),
                box.Enabled ? e.ForeColor : SystemColors.GrayText, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
            e.DrawFocusRectangle();
        };
        return box;
    }
    /// <summary>
    /// Fills a linetype combo from the working database and caches each linetype's dash pattern and
    /// preview. The list is ByLayer, ByBlock, the other names sorted, then "Other..."; the
    /// selection is the given name, else Continuous.
    /// </summary>
    void FillTypes(ComboBox box, string selected) {
        // The draw handler is static, so the Tag carries this form to it and gives it access to
        // typePatterns and typeImages.
        box.Tag = this;
        var names = new List<string>();
        using (var transaction = database.TransactionManager.StartOpenCloseTransaction()) {
            var table = (LinetypeTable)transaction.GetObject(database.LinetypeTableId, OpenMode.ForRead);
            foreach (ObjectId id in table) {
                var record = (LinetypeTableRecord)transaction.GetObject(id, OpenMode.ForRead);
                // Linetypes that depend on an external reference are left out of the list and the
                // caches.
                if (record.IsDependent) continue;
                names.Add(record.Name);
                var pattern = new double[record.NumDashes];
                for (int i = 0; i < pattern.Length; i++) pattern[i] = record.DashLengthAt(i);
                typePatterns[record.Name] = pattern;
                // A preview is built once per name across refills; continuous types (no dashes)
                // get none and are drawn as a solid line.
                if (pattern.Length > 0 && !typeImages.ContainsKey(record.Name)) {
                    double length = 0; foreach (var value in pattern) length += Math.Abs(value);
                    try {
                        // The direct renderer is tried first and the off-screen render is the
                        // fallback; a length of at least 0.001 avoids a zero-size view. A failure
                        // is only traced, so the entry falls back to drawing its dash pattern.
                        typeImages[record.Name] = RenderVectorType(record, transaction)
                            ?? RenderType(id, Math.Max(length, .001) * 1.25);
                    } catch (Exception ex) { Trace.WriteLine("Flatshot linetype preview " + record.Name + ": " + ex); }
                }
            }
        }
        names.Sort(StringComparer.CurrentCultureIgnoreCase);
        // ByLayer and ByBlock are removed after sorting and put back at the top, so they always
        // lead the list whatever their sorted position.
        names.RemoveAll(n => n.Equals("ByLayer", StringComparison.OrdinalIgnoreCase) || n.Equals("ByBlock", StringComparison.OrdinalIgnoreCase));
        names.Insert(0, "ByBlock"); names.Insert(0, "ByLayer");
        box.BeginUpdate(); box.Items.Clear();
        foreach (string name in names) box.Items.Add(name);
        box.Items.Add("Other...");
        int found = names.FindIndex(n => n.Equals(selected, StringComparison.OrdinalIgnoreCase));
        // If neither the name nor Continuous is in the list, the index is -1 and the combo has no
        // selection.
        box.SelectedIndex = found >= 0 ? found : names.FindIndex(n => n.Equals("Continuous", StringComparison.OrdinalIgnoreCase));
        int width = box.Width;
        // The drop-down is widened to the longest name plus 76 pixels, enough for the preview
        // sample and padding.
        foreach (string name in names) width = Math.Max(width, TextRenderer.MeasureText(name, box.Font).Width + 76);
        box.DropDownWidth = width; box.EndUpdate();
    }
    /// <summary>
    /// Records a committed linetype choice in options. "Other..." opens AutoCAD's linetype dialog,
    /// starting on the current type, then refills both combos, so a linetype added to the table
    /// appears in each.
    /// </summary>
    void CommitType(ComboBox box, bool foreground) {
        string current = foreground ? options.ForegroundType : options.HiddenType;
        if (box.Text == "Other...") {
            box.DroppedDown = false;
            try {
                var dialog = new Autodesk.AutoCAD.Windows.LinetypeDialog { IncludeByBlockByLayer = true };
                using (var transaction = database.TransactionManager.StartOpenCloseTransaction()) {
                    var table = (LinetypeTable)transaction.GetObject(database.LinetypeTableId, OpenMode.ForRead);
                    // Only a name present in the table can preselect the dialog; otherwise it
                    // opens with its own default.
                    if (table.Has(current)) dialog.Linetype = table[current];
                }
                if (dialog.ShowDialog() == DialogResult.OK && !dialog.Linetype.IsNull) using (var transaction = database.TransactionManager.StartOpenCloseTransaction())
                    current = ((LinetypeTableRecord)transaction.GetObject(dialog.Linetype, OpenMode.ForRead)).Name;
            } catch (Exception ex) { MessageBox.Show(this, ex.Message, Text); }
            // On cancel or error, current still holds the previous type, so the refill selects it
            // again instead of leaving "Other..." selected. The other combo keeps its own
            // selection.
            FillTypes(box, current); FillTypes(foreground ? bgType : fgType, foreground ? bgType.Text : fgType.Text);
        }
        // box.Text is read after any refill, so options get the resolved name and not "Other...".
        if (foreground) options.ForegroundType = box.Text; else options.HiddenType = box.Text;
    }
    /// <summary>
    /// Builds an owner-drawn linetype combo: each name gets a DPI-scaled sample, a cached preview
    /// tinted to the text colour or the dash pattern drawn as lines, before the text.
    /// </summary>
    static ComboBox Types() {
        var box = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Anchor = AnchorStyles.Right,
            Width = 200, DrawMode = DrawMode.OwnerDrawFixed }; box.MaxDropDownItems = 20; box.IntegralHeight = true;
        Action sizeItems = () => box.ItemHeight = Math.Max(box.Font.Height + 6, 22);
        box.FontChanged += (_, _) => sizeItems(); sizeItems();
        box.DrawItem += (_, e) => {
            e.DrawBackground();
            if (e.Index < 0) return;
            string name = (string)box.Items[e.Index];
            Color color = box.Enabled ? e.ForeColor : SystemColors.GrayText;
            // The sample is 44 pixels at 96 DPI and grows with the display DPI, for example 66
            // pixels at 144 DPI.
            int sampleWidth = (int)(44f * e.Graphics.DpiX / 96f);
            float left = e.Bounds.Left + 4, right = left + sampleWidth;
            int textLeft = (int)right + 6;
            Rectangle textBounds = new(textLeft, e.Bounds.Top, Math.Max(0, e.Bounds.Right - textLeft - 3), e.Bounds.Height);
            TextRenderer.DrawText(e.Graphics, name, box.Font, textBounds, color,
                TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
            if (right > left && name != "Other...") using (var pen = new Pen(color, Math.Max(1, e.Graphics.DpiX / 96f))) {
                float center = e.Bounds.Top + e.Bounds.Height / 2f;
                // Without a form in Tag, no cache is available and every entry is drawn as a solid
                // line.
                var pattern = box.Tag is ClassicDialog classic ? classic.typePatterns : null;
                if (box.Tag is ClassicDialog dialog && dialog.typeImages.TryGetValue(name, out var image)) {
                    using ImageAttributes attributes = new(); ColorMatrix matrix = new();
                    // The preview pixels are black with varying alpha, and this translation row
                    // adds the text colour to them, so the preview takes the item's text or
                    // disabled colour and keeps its alpha.
                    matrix.Matrix40 = color.R / 255f; matrix.Matrix41 = color.G / 255f; matrix.Matrix42 = color.B / 255f;
                    attributes.SetColorMatrix(matrix);
                    var destination = new Rectangle((int)left, (int)(center - 8 * e.Graphics.DpiY / 96f),
                        sampleWidth, (int)(16 * e.Graphics.DpiY / 96f));
                    e.Graphics.DrawImage(image, destination, 0, 0, image.Width, image.Height, GraphicsUnit.Pixel, attributes);
                } else if (pattern != null && pattern.TryGetValue(name, out var dash) && dash.Length > 0) {
                    double total = 0; foreach (var value in dash) total += Math.Abs(value);
                    if (total > 0) {
                        // Scales the pattern so 1.5 repeats fill the sample. For example, dash 0.5
                        // and gap -0.25 at width 44 give about 39.1 pixels per unit: a 19.6-pixel
                        // dash and a 9.8-pixel gap. Each element advances at least 2 pixels, which
                        // keeps the loop moving for zero lengths.
                        double scale = (right - left) / (total * 1.5); float position = left; int index = 0;
                        while (position < right) {
                            double length = dash[index++ % dash.Length];
                            float visual = (float)Math.Max(2, Math.Abs(length) * scale);
                            // Negative lengths are gaps and draw nothing; a zero-length dot is
                            // drawn 1 pixel long, and every dash is cut off at the sample edge.
                            if (length >= 0) e.Graphics.DrawLine(pen, position, center, Math.Min(right, position + (length == 0 ? 1 : visual)), center);
                            position += visual;
                        }
                    } else e.Graphics.DrawLine(pen, left, center, right, center);
                } else e.Graphics.DrawLine(pen, left, center, right, center);
            }
            e.DrawFocusRectangle();
        };
        return box;
    }
    /// <summary>
    /// Accepts only names read from the linetype table, so an empty selection or "Other..." blocks
    /// Create.
    /// </summary>
    bool ValidType(string value) => value != "Other..." && typePatterns.ContainsKey(value);
    /// <summary>
    /// Builds a titled group with a fixed 78-pixel label column; when a Show check box is given, it
    /// takes the first row across both columns and the colour and linetype rows move down one.
    /// </summary>
    static GroupBox StyleGroup(string title, ComboBox color, ComboBox type, CheckBox show) {
        var group = new GroupBox { Text = title, Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        var table = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(10, 1, 10, 2),
            ColumnCount = 2, RowCount = show == null ? 2 : 3 };
        for (int i = 0; i < table.RowCount; i++) table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 78)); table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        group.Controls.Add(table);
        int row = 0;
        if (show != null) { table.Controls.Add(show, 0, row++); table.SetColumnSpan(show, 2); }
        table.Controls.Add(new Label { Text = "Color:", AutoSize = true }, 0, row);
        table.Controls.Add(color, 1, row++);
        table.Controls.Add(new Label { Text = "Linetype:", AutoSize = true }, 0, row);
        table.Controls.Add(type, 1, row);
        return group;
    }
}
}
