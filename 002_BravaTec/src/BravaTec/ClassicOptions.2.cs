/*
 * Holds the settings the Classic dialog reads at open and writes back through Save. Destination is
 * 0 for insert, 1 for replace and 2 for export. Mono colors are an index plus an RGB value that is
 * -1 when unused. Linetypes are names that Create accepts only from the dialog's four listed
 * names.
 */
namespace BravaTec
{
    using Autodesk.AutoCAD.ApplicationServices;
    using Autodesk.AutoCAD.DatabaseServices;
    using Autodesk.AutoCAD.EditorInput;
    using Autodesk.AutoCAD.Geometry;
    using Autodesk.AutoCAD.PlottingServices;
    using Autodesk.AutoCAD.Runtime;

    public sealed class ClassicOptions
    {
        public int Destination;
        public int GroupMode;
        public bool Monochrome;
        public bool ShowHidden;
        public bool Tangencies;
        public bool PickBlock;
        public ObjectId Replacement = ObjectId.Null;
        public string ReplacementName = "(No block selected)";
        public string FileName = "";
        public short ForegroundColor = 7;
        public short HiddenColor = 7;
        public int ForegroundRgb = -1;
        public int HiddenRgb = -1;
        public string ForegroundType = "Continuous";
        public string HiddenType = "Continuous";
    }
}
