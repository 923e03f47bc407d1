/*
 * Plain mutable holder of the flattening choices; every field is public and preset, so an
 * untouched instance already carries the defaults.
 */
namespace BravaTec;

using Autodesk.AutoCAD.DatabaseServices;


public sealed class ClassicOptions
{
    public int Destination;
    public int GroupMode;
    public bool Monochrome;
    public bool ShowHidden;
    public bool Tangencies;
    public bool PickBlock;
    /// <summary>
    /// Starts as ObjectId.Null, paired with the placeholder text in ReplacementName.
    /// </summary>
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
