/*
 * Builds a Lisp expression that loads a script only when its command is undefined or was loaded
 * under an older generation, and registers commands that each forward to the catalog runner under
 * the same name. Invalidate starts a new generation, so every script reloads on its next use.
 */
using System;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;

namespace CalsaLio
{
    internal static class LispDispatch
    {
        /// <summary>
        /// Load token. Invalidate replaces it, so every tool file reloads on its next call.
        /// </summary>
        private static string generation = Guid.NewGuid().ToString("N");
        internal static void Invalidate() { generation = Guid.NewGuid().ToString("N"); }

        internal static string LoadExpression(string path, string entry)
        {
            entry = (entry ?? "").Trim();
            // Only these characters are allowed, because the name is spliced unquoted into LISP
            // source.
            if (!Regex.IsMatch(entry, "^[A-Za-z0-9_:-]+$")) throw new ArgumentException("Invalid Lisp command");
            string value = "cbtool:loaded:" + entry;
            // Backslashes become forward slashes and quotes are escaped so the path fits inside a
            // LISP string literal.
            string file = path.Replace("\\", "/").Replace("\"", "\\\"");
            // Loads the file only if c:entry is undefined or its marker differs from the current
            // token. The marker is set only when loading defined c:entry. For example, entry FOO
            // uses the symbol cbtool:loaded:FOO.
            return "(if (not (and c:" + entry + " (equal " + value + " \"" + generation + "\"))) " +
                "(progn (load \"" + file + "\") (if c:" + entry + " (setq " + value + " \"" + generation + "\"))))";
        }
    }

    /// <summary>
    /// Each command passes its own name to the catalogue; the attribute name and the string must
    /// stay identical.
    /// </summary>
    public sealed class LispToolCommands
    {
        [CommandMethod("CB_BLOCK_EXPLODE")] public void BlockExplode()
        { Plugin.ExecuteCatalogCommand("CB_BLOCK_EXPLODE"); }
        [CommandMethod("CB_BLOCK_RENAME")] public void BlockRename()
        { Plugin.ExecuteCatalogCommand("CB_BLOCK_RENAME"); }
        [CommandMethod("CB_COLOR_CLEAN")] public void ColorClean()
        { Plugin.ExecuteCatalogCommand("CB_COLOR_CLEAN"); }
        [CommandMethod("CB_FLAT_2D")] public void Flat2D()
        { Plugin.ExecuteCatalogCommand("CB_FLAT_2D"); }
        [CommandMethod("CB_COLOR_MAP")] public void ColorMap()
        { Plugin.ExecuteCatalogCommand("CB_COLOR_MAP"); }
        [CommandMethod("CB_BATCH_PDF")] public void BatchPdf()
        { Plugin.ExecuteCatalogCommand("CB_BATCH_PDF"); }
        [CommandMethod("CB_TANK_PROFILE")] public void TankProfile()
        { Plugin.ExecuteCatalogCommand("CB_TANK_PROFILE"); }
    }
}
