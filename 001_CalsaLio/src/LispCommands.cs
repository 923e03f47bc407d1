/*
 * Builds a Lisp expression that loads a script only when its command is undefined or was loaded
 * under an older generation, and registers commands that each forward to the catalog runner under
 * the same name. Invalidate starts a new generation, so every script reloads on its next use.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using System.Text.RegularExpressions;

namespace CalsaLio {
    internal static class LispDispatch {
        /// <summary>
        /// A random hex token per session, stored per command in a Lisp variable to mark which
        /// generation loaded it.
        /// </summary>
        static string generation=Guid.NewGuid().ToString("N");
        internal static void Invalidate(){generation=Guid.NewGuid().ToString("N");}
        internal static string LoadExpression(string path,string entry){
            entry=(entry??"").Trim();
            // The entry is spliced into Lisp symbol names, so only letters, digits, underscore,
            // colon and hyphen are accepted; empty or null input throws.
            if(!Regex.IsMatch(entry,"^[A-Za-z0-9_:-]+$"))throw new ArgumentException("Invalid Lisp command");
            // For entry FOO, the expression loads the file unless c:FOO exists and
            // cbtool:loaded:FOO equals the current generation. The marker is set only if c:FOO is
            // defined after loading, so a load that fails to define it is retried next time.
            // Backslashes become forward slashes and quotes are escaped so the path fits inside a
            // Lisp string.
            string token="cbtool:loaded:"+entry; var safe=path.Replace("\\","/").Replace("\"","\\\""); return "(if (not (and c:"+entry+" (equal "+token+" \""+generation+"\"))) (progn (load \""+safe+"\") (if c:"+entry+" (setq "+token+" \""+generation+"\"))))";
        }
    }

    public sealed class LispToolCommands {
        [CommandMethod("CB_BLOCK_EXPLODE")] public void BlockExplode() { Plugin.ExecuteCatalogCommand("CB_BLOCK_EXPLODE"); }
        [CommandMethod("CB_BLOCK_RENAME")] public void BlockRename() { Plugin.ExecuteCatalogCommand("CB_BLOCK_RENAME"); }
        [CommandMethod("CB_COLOR_CLEAN")] public void ColorClean() { Plugin.ExecuteCatalogCommand("CB_COLOR_CLEAN"); }
        [CommandMethod("CB_FLAT_2D")] public void Flat2D() { Plugin.ExecuteCatalogCommand("CB_FLAT_2D"); }
        [CommandMethod("CB_COLOR_MAP")] public void ColorMap() { Plugin.ExecuteCatalogCommand("CB_COLOR_MAP"); }
        [CommandMethod("CB_BATCH_PDF")] public void BatchPdf() { Plugin.ExecuteCatalogCommand("CB_BATCH_PDF"); }
        [CommandMethod("CB_TANK_PROFILE")] public void TankProfile() { Plugin.ExecuteCatalogCommand("CB_TANK_PROFILE"); }
    }
}
