/*
 * Tests the BravaTec flattening command and its ClassicDialog against the one active document,
 * whose database every test shares. Each instance takes a fresh name suffix from a static counter
 * so that its layers and blocks never clash with those of earlier tests. It also captures
 * Console.Out so that printed messages can be asserted. Drawing builds the fixture, Generate feeds
 * typed answers through Console.In to the private Commands.Generate, and Output, Contents and
 * Lowest read the resulting block back. Dialog tests set ClassicDialog's private controls through
 * the WinForms helper, and ShapeSegments is run on a shape file written to a temporary path.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using BravaTec;
using Xunit;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Document = Autodesk.AutoCAD.ApplicationServices.Document;

namespace BrineRo.Tests
{
    public sealed class BravaTecTests : IDisposable
    {
        /// <summary>
        /// The counter is shared by every instance, so each test gets a higher number; because ++
        /// comes first, the first suffix is _1.
        /// </summary>
        static int drawings;
        readonly Document document = Application.DocumentManager.MdiActiveDocument;
        readonly Database database;
        /// <summary>
        /// Layers and blocks go into one shared database, and names such as A_3 or DOOR_3 keep this
        /// test's records apart from those of earlier tests.
        /// </summary>
        readonly string suffix = "_" + ++drawings;
        readonly StringWriter output = new StringWriter();
        readonly TextWriter console = Console.Out;
        /// <summary>
        /// Drawing sets these; vertical is kept out of the returned selection and is selected alone
        /// by ASelectionThatProjectsNothingLeavesNoBlock.
        /// </summary>
        ObjectId lineA, lineB, door, doorBlock, vertical;

        public BravaTecTests()
        {
            database = document.Database;
            // From here on, every Console write by the command lands in output, until Dispose puts
            // the old writer back.
            Console.SetOut(output);
        }

        /// <summary>
        /// Console.In is left empty, so no unread typed text from this test remains for a later
        /// one.
        /// </summary>
        public void Dispose() { Console.SetOut(console); Console.SetIn(new StringReader("")); }

        /// <summary>
        /// Two lines on layers A and B, red and green, and a reference at (25,5) to a block with base
        /// point (1,1) holding a blue line from its base point, all in model space, plus a vertical
        /// line that projects to a point.
        /// </summary>
        ObjectId[] Drawing()
        {
            using (Transaction tr = database.TransactionManager.StartTransaction())
            {
                var layers = (LayerTable)tr.GetObject(database.LayerTableId, OpenMode.ForWrite);
                foreach (string name in new[] { "A", "B" }) layers.Add(new LayerTableRecord { Name = name + suffix });
                var blocks = (BlockTable)tr.GetObject(database.BlockTableId, OpenMode.ForWrite);
                // The base point (1,1) is the start of the blue line, so in the reference at
                // (25,5) the line runs from (25,5) to (27,5) once the base point is subtracted.
                var definition = new BlockTableRecord { Name = "DOOR" + suffix, Origin = new Point3d(1, 1, 0) };
                doorBlock = blocks.Add(definition);
                definition.AppendEntity(Line(1, 1, 0, 3, 1, 0, "B", 5));
                var space = (BlockTableRecord)tr.GetObject(database.CurrentSpaceId, OpenMode.ForWrite);
                // lineA lies at height 1 and lineB climbs from z 0 to 3, so flattening has Z to
                // drop on both.
                lineA = space.AppendEntity(Line(5, 5, 1, 15, 5, 1, "A", 1));
                lineB = space.AppendEntity(Line(5, 5, 0, 5, 10, 3, "B", 3));
                door = space.AppendEntity(new BlockReference(new Point3d(25, 5, 0), doorBlock));
                // Only its Z changes, so it projects to a single point.
                vertical = space.AppendEntity(Line(40, 40, 0, 40, 40, 9, "A", 1));
                tr.Commit();
            }
            return new[] { lineA, lineB, door };
        }

        Line Line(double x1, double y1, double z1, double x2, double y2, double z2, string layer, short color)
        {
            var line = new Line(new Point3d(x1, y1, z1), new Point3d(x2, y2, z2));
            // Defaults are applied first, so the layer and colour set below are not overwritten by
            // them.
            line.SetDatabaseDefaults(database);
            line.Layer = layer + suffix;
            // ColorIndex 1, 3 and 5 are ACI red, green and blue, which grouping mode 3 turns into
            // _RGB_255_0_0, _RGB_0_255_0 and _RGB_0_0_255.
            line.ColorIndex = color;
            return line;
        }

        void Generate(ObjectId[] selected, ClassicOptions options, string typed = "")
        {
            // The command reads its prompts from Console.In, so typed holds each answer followed
            // by a newline, such as an insertion point; an empty string gives end of input.
            Console.SetIn(new StringReader(typed));
            // Commands.Generate is private and static, so it is reached by reflection; an
            // exception thrown inside it surfaces as TargetInvocationException.
            typeof(Commands).GetMethod("Generate", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { document, selected, options });
        }

        /// <summary>
        /// Each record is opened in its own short transaction through Ids.Open.
        /// </summary>
        List<string> BlockNames() => ((BlockTable)database.BlockTableId.Open()).Cast<ObjectId>().Select(id => ((BlockTableRecord)id.Open()).Name).ToList();

        static List<Entity> Contents(BlockTableRecord block) => block.Cast<ObjectId>().Select(id => (Entity)id.Open()).ToList();

        /// <summary>
        /// Earlier tests leave their own CBF_..._2D blocks in the shared database; the last match
        /// in table order is taken as this test's result.
        /// </summary>
        BlockTableRecord Output() => (BlockTableRecord)BlockNames().Where(n => n.StartsWith("CBF_") && n.EndsWith("_2D")).Select(n => ((BlockTable)database.BlockTableId.Open())[n].Open()).Last();

        /// <summary>
        /// Minimum X and minimum Y are taken separately over all Line endpoints, so the point need
        /// not be an endpoint; other entity types are ignored, and a set with no lines makes Min
        /// throw.
        /// </summary>
        static Point3d Lowest(IEnumerable<Entity> entities) =>
            new Point3d(entities.OfType<Line>().Min(l => Math.Min(l.StartPoint.X, l.EndPoint.X)), entities.OfType<Line>().Min(l => Math.Min(l.StartPoint.Y, l.EndPoint.Y)), 0);

        [Fact]
        public void BravatecRefusesWithoutALicenceAndLeavesTheDrawingAlone()
        {
            Drawing();
            int blocks = BlockNames().Count, entities = Contents((BlockTableRecord)database.CurrentSpaceId.Open()).Count;
            // Run is called without activation; CloseMessageBoxes dismisses each box and returns
            // the texts, and exactly one is expected.
            string[] shown = WinForms.CloseMessageBoxes(() => new Commands().Run());
            Assert.Single(shown);
            Assert.Contains("Activate BrineRo Tools using CBLICENSE before running Flatshot.", shown[0]);
            Assert.Contains("Not activated", shown[0]);
            // Counting block records and model space entities before and after shows that the
            // refusal added nothing.
            Assert.Equal(blocks, BlockNames().Count);
            Assert.Equal(entities, Contents((BlockTableRecord)database.CurrentSpaceId.Open()).Count);
        }

        [Fact]
        public void InsertsTheFlattenedCopyAtTheTypedPoint()
        {
            ObjectId[] selected = Drawing();
            // 10,20,0 answers the insertion point prompt.
            Generate(selected, new ClassicOptions(), "10,20,0\n");
            BlockTableRecord block = Output();
            var lines = Contents(block).Cast<Line>().ToList();
            Assert.Equal(3, lines.Count);
            Assert.All(lines, l => Assert.True(l.StartPoint.Z == 0 && l.EndPoint.Z == 0));
            // Worked case: the lowest X of the three projected lines is 5 and the lowest Y is 5,
            // so moving that corner to the origin takes the door line from (25,5)-(27,5) to
            // (20,0)-(22,0).
            Assert.Equal(new Point3d(0, 0, 0), Lowest(lines));
            Assert.Contains(lines, l => l.StartPoint.DistanceTo(new Point3d(20, 0, 0)) < 1e-9 && l.EndPoint.DistanceTo(new Point3d(22, 0, 0)) < 1e-9);
            // The last block reference in model space is the insert of the new block at the typed
            // point.
            var reference = Contents((BlockTableRecord)database.CurrentSpaceId.Open()).OfType<BlockReference>().Last();
            Assert.Equal(block.ObjectId, reference.BlockTableRecord);
            Assert.Equal(new Point3d(10, 20, 0), reference.Position);
            Assert.Contains("BRAVATEC_RESULT: 3 curves; native visible=3, hidden=0", output.ToString());
            // Names beginning with *U are AutoCAD anonymous blocks; the run must not leave any.
            Assert.DoesNotContain(BlockNames(), n => n.StartsWith("*U"));
            Assert.Equal((short)10, Application.GetSystemVariable("SAVETIME"));
        }

        [Fact]
        public void ReplacesTheContentsOfTheChosenBlock()
        {
            ObjectId[] selected = Drawing();
            ObjectId target;
            using (Transaction tr = database.TransactionManager.StartTransaction())
            {
                // The block has base point (1,1) and already holds one line, so the checks below
                // show both that the old content is gone (3 entities, not 4) and that the new
                // content has its lowest corner at the base point.
                var definition = new BlockTableRecord { Name = "TARGET" + suffix, Origin = new Point3d(1, 1, 0) };
                target = ((BlockTable)tr.GetObject(database.BlockTableId, OpenMode.ForWrite)).Add(definition);
                definition.AppendEntity(Line(0, 0, 0, 9, 9, 0, "A", 1));
                tr.Commit();
            }
            int before = BlockNames().Count;
            Generate(selected, new ClassicOptions { Destination = 1, Replacement = target });
            var contents = Contents((BlockTableRecord)target.Open());
            Assert.Equal(3, contents.Count);
            Assert.Equal(new Point3d(1, 1, 0), Lowest(contents));
            // Replacing reuses the chosen block, so the block table does not grow.
            Assert.Equal(before, BlockNames().Count);
        }

        [Fact]
        public void ExportsToAFileAndLeavesNoBlockBehind()
        {
            ObjectId[] selected = Drawing();
            int before = BlockNames().Count;
            // A GUID in the name keeps runs from sharing a file; finally deletes it even when an
            // assertion fails.
            string file = Path.Combine(Path.GetTempPath(), "bravatec-" + Guid.NewGuid().ToString("N") + ".dwg");
            try
            {
                Generate(selected, new ClassicOptions { Destination = 2, FileName = file, GroupMode = 2 });
                // The saved file is read back as text and searched for model space, the door's
                // group block and three LINE entries.
                string listing = File.ReadAllText(file);
                Assert.Contains("BLOCK *Model_Space", listing);
                Assert.Contains("_Block_DOOR" + suffix + "_", listing);
                Assert.Equal(3, listing.Split('\n').Count(l => l.Contains("LINE from")));
                // The flattened copy goes only to the file; no new block stays in the working
                // drawing.
                Assert.Equal(before, BlockNames().Count);
                Assert.Contains("Exported: " + file, output.ToString());
            }
            finally { File.Delete(file); }
        }

        /// <summary>
        /// Mode 1 groups by layer, mode 2 separates loose objects from each block reference, and
        /// mode 3 groups by colour; each expected name is a prefix that follows the output block's
        /// own name.
        /// </summary>
        [Theory]
        [InlineData(1, new[] { "_Layer_A", "_Layer_B" })]
        [InlineData(2, new[] { "_Loose_objects", "_Block_DOOR" })]
        [InlineData(3, new[] { "_RGB_255_0_0", "_RGB_0_255_0", "_RGB_0_0_255" })]
        public void GroupsTheOutputIntoChildBlocks(int mode, string[] groups)
        {
            ObjectId[] selected = Drawing();
            Generate(selected, new ClassicOptions { GroupMode = mode }, "0,0\n");
            BlockTableRecord output = Output();
            var children = Contents(output).Cast<BlockReference>().Select(r => (BlockTableRecord)r.BlockTableRecord.Open()).ToList();
            Assert.Equal(groups.Length, children.Count);
            foreach (string group in groups) Assert.Contains(children, c => c.Name.StartsWith(output.Name + group));
            // Grouping splits the three lines among the children without losing or duplicating
            // any.
            Assert.Equal(3, children.Sum(c => Contents(c).Count));
            // In mode 2 the door group's name ends with the reference's handle and holds only the
            // door's line, so the two loose lines share the other group.
            if (mode == 2) Assert.Contains(children, c => c.Name == output.Name + "_Block_DOOR" + suffix + "_" + door.Handle && Contents(c).Count == 1);
        }

        [Fact]
        public void MonoColoursTakeTheRgbOverride()
        {
            ObjectId[] selected = Drawing();
            // Worked case: 0x3366CC splits into the bytes 0x33, 0x66 and 0xCC, that is 51, 102 and
            // 204; the RGB override wins over ForegroundColor 2, so every line gets a ByColor true
            // colour.
            Generate(selected, new ClassicOptions { Monochrome = true, ForegroundColor = 2, ForegroundRgb = 0x3366CC }, "0,0\n");
            var lines = Contents(Output()).Cast<Line>().ToList();
            Assert.Equal(3, lines.Count);
            Assert.All(lines, l => Assert.Equal(ColorMethod.ByColor, l.Color.ColorMethod));
            Assert.All(lines, l => Assert.Equal(System.Drawing.Color.FromArgb(51, 102, 204).ToArgb(), l.Color.ColorValue.ToArgb()));
        }

        [Fact]
        public void ASelectionThatProjectsNothingLeavesNoBlock()
        {
            Drawing();
            int before = BlockNames().Count;
            // Only the vertical line is selected; the engine counts it as visible, but no curve
            // remains, so no block may be created.
            Generate(new[] { vertical }, new ClassicOptions(), "0,0\n");
            Assert.Equal(before, BlockNames().Count);
            Assert.Contains("Projection returned no projected curves. Selected=1; native visible=1, hidden=0", output.ToString());
        }

        ClassicDialog Dialog(ClassicOptions options)
        {
            // HIDDEN is loaded when absent, before the dialog is built, because
            // CreateStoresTheDialogChoices selects it by name in fgType.
            var linetypes = (LinetypeTable)database.LinetypeTableId.Open();
            if (!linetypes.Has("HIDDEN")) database.LoadLineTypeFile("HIDDEN", "acadiso.lin");
            return new ClassicDialog(options);
        }

        [Fact]
        public void CreateStoresTheDialogChoices()
        {
            var options = new ClassicOptions();
            using (ClassicDialog dialog = Dialog(options))
            {
                WinForms.Field<RadioButton>(dialog, "monoMode").Checked = true;
                // The assertions below expect index 3 of fgColor to store colour 2 and index 6 of
                // bgColor to store colour 5.
                WinForms.Field<ComboBox>(dialog, "fgColor").SelectedIndex = 3;
                WinForms.Field<ComboBox>(dialog, "bgColor").SelectedIndex = 6;
                WinForms.Field<RadioButton>(dialog, "export").Checked = true;
                WinForms.Field<TextBox>(dialog, "path").Text = "/tmp/flat.dwg";
                WinForms.Field<CheckBox>(dialog, "hidden").Checked = true;
                WinForms.Field<CheckBox>(dialog, "tangent").Checked = true;
                WinForms.Field<ComboBox>(dialog, "grouping").SelectedIndex = 2;
                WinForms.Field<ComboBox>(dialog, "fgType").SelectedItem = "HIDDEN";
                WinForms.Click(WinForms.Button(dialog, "Create"));
                Assert.Equal(DialogResult.OK, dialog.DialogResult);
            }
            Assert.True(options.Monochrome);
            Assert.Equal(2, options.Destination);
            Assert.Equal("/tmp/flat.dwg", options.FileName);
            Assert.True(options.ShowHidden && options.Tangencies);
            Assert.Equal(2, options.GroupMode);
            Assert.Equal((short)2, options.ForegroundColor);
            Assert.Equal((short)5, options.HiddenColor);
            Assert.Equal(-1, options.ForegroundRgb);
            Assert.Equal("HIDDEN", options.ForegroundType);
            // bgType is never touched here, so HiddenType is expected to stay Continuous.
            Assert.Equal("Continuous", options.HiddenType);
        }

        [Fact]
        public void CreateRefusesIncompleteChoices()
        {
            using (ClassicDialog dialog = Dialog(new ClassicOptions()))
            {
                // Show lays the form out, so ClientSize and the first control's PreferredSize can
                // be compared.
                dialog.Show();
                Assert.True(dialog.ClientSize.Width >= dialog.Controls[0].PreferredSize.Width, "The dialog is narrower than its contents.");
                Button create = WinForms.Button(dialog, "Create");
                WinForms.Field<RadioButton>(dialog, "replace").Checked = true;
                // Each refused click must raise exactly one message box with the stated text.
                Assert.Equal(new[] { "Select a block to replace." }, WinForms.CloseMessageBoxes(() => WinForms.Click(create)));
                WinForms.Field<RadioButton>(dialog, "export").Checked = true;
                WinForms.Field<TextBox>(dialog, "path").Text = " ";
                Assert.Equal(new[] { "Choose an output DWG file." }, WinForms.CloseMessageBoxes(() => WinForms.Click(create)));
                WinForms.Field<TextBox>(dialog, "path").Text = "/tmp/flat.dwg";
                var types = WinForms.Field<ComboBox>(dialog, "bgType");
                // The test expects the last entry of bgType to be refused as not a listed
                // linetype.
                types.SelectedIndex = types.Items.Count - 1;
                Assert.Equal(new[] { "Choose a listed linetype." }, WinForms.CloseMessageBoxes(() => WinForms.Click(create)));
                // None of the three refused clicks may have closed the dialog with OK.
                Assert.NotEqual(DialogResult.OK, dialog.DialogResult);
            }
        }

        /// <summary>
        /// A compiled shape file with shapes 7 and 9: 7 draws up 1, lifts the pen, moves right 1,
        /// doubles the scale and draws the offset (1,-1); 9 pops a position it never pushed.
        /// </summary>
        static List<PointF[]> Shape(int number)
        {
            // A GUID keeps the temporary file name unique; finally deletes the file even when
            // ShapeSegments throws.
            string path = Path.Combine(Path.GetTempPath(), "shapes-" + Guid.NewGuid().ToString("N") + ".shx");
            byte[] seven = { (byte)'A', 0, 0x14, 0x02, 0x10, 0x01, 0x05, 0x04, 0x02, 0x08, 0x01, 0xFF, 0x06, 0x14, 0x00 };
            byte[] nine = { (byte)'B', 0, 0x06, 0x00 };
            var data = new List<byte>(System.Text.Encoding.ASCII.GetBytes("AutoCAD-86 shapes 1.0\r\n\u001A"));
            data.AddRange(new byte[] { 7, 0, 9, 0, 2, 0, 7, 0, (byte)seven.Length, 0, 9, 0, (byte)nine.Length, 0 });
            data.AddRange(seven); data.AddRange(nine);
            File.WriteAllBytes(path, data.ToArray());
            // ShapeSegments is private and static in ClassicDialog, so it is reached by reflection
            // with the path and the shape number.
            try { return (List<PointF[]>)typeof(ClassicDialog).GetMethod("ShapeSegments", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { path, number }); }
            finally { File.Delete(path); }
        }

        [Fact]
        public void ShapeSegmentsFollowsThePen()
        {
            List<PointF[]> segments = Shape(7);
            // Tracing the summary for shape 7: up 1 from the origin gives 0,0-0,1, the lifted move
            // right ends at (1,1), and the offset (1,-1) at double scale adds (2,-2), ending at
            // (3,-1).
            Assert.Equal(new[] { "0,0-0,1", "1,1-3,-1", "1,1-1,3" }, segments.Select(s => s[0].X + "," + s[0].Y + "-" + s[1].X + "," + s[1].Y));
            // Shape 9 fails on its pop and shape 8 is not in the file; both give null rather than
            // an exception.
            Assert.Null(Shape(9));
            Assert.Null(Shape(8));
        }
    }

    static class Ids
    {
        /// <summary>Opens an object outside a transaction, as a test reads the drawing.</summary>
        internal static DBObject Open(this ObjectId id)
        {
            // The transaction ends without Commit and the object is handed back after it, so
            // callers here only read from it.
            using (Transaction tr = id.Database.TransactionManager.StartTransaction()) return tr.GetObject(id, OpenMode.ForRead);
        }
    }
}
