/*
 * Exposes functions that AutoLISP code can call: a license check, a lookup of files beside a Lisp
 * tool, help display and help context, and a modal tank dialog whose inputs come back as a list.
 * String arguments are read through Argument, and bad input raises exceptions instead of returning
 * nil.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using System.Windows;

namespace CalsaLio
{
    public sealed class LispBridge
    {
        [LispFunction("CBLICENSEREQUIRE")]
        public static TypedValue LicenseRequire(ResultBuffer args)
        {
            // Returns the result of ActivationView.Require to Lisp as the integer 1 or 0.
            return new TypedValue((int)LispDataType.Int16, ActivationView.Require() ? 1 : 0);
        }

        /// <summary>
        /// A null buffer counts as empty, so any index then throws; a value that is present but not
        /// a string also throws.
        /// </summary>
        private static string Argument(ResultBuffer args, int index)
        {
            var values = args == null ? new TypedValue[0] : args.AsArray();
            if (index >= values.Length || !(values[index].Value is string))
                throw new ArgumentException("Expected a string argument.");
            return (string)values[index].Value;
        }

        [LispFunction("CBTOOLFILE")]
        public static TypedValue ToolFile(ResultBuffer args)
        {
            string id = Argument(args, 0);
            string name = Argument(args, 1);
            // Accepts only a bare file name. "sub/a.lsp" fails because GetFileName gives "a.lsp",
            // and any name containing ".." fails as well.
            if (name != Path.GetFileName(name) || name.Contains(".."))
                throw new ArgumentException("Invalid module asset name.");
            string relative;
            // The shared runtime script is the one asset not tied to a catalog tool. Any other id
            // must match a tool of kind lisp, and the name is looked up in that tool's own folder.
            if (id == "_shared" && name == "runtime.lsp") relative = "Lisp/_shared/runtime.lsp";
            else {
                XElement tool = Plugin.Catalog().Elements("panel").Elements("tool")
                    .FirstOrDefault(t => (string)t.Attribute("id") == id &&
                                         (string)t.Attribute("kind") == "lisp");
                if (tool == null) throw new ArgumentException("Unknown Lisp module.");
                relative = Path.Combine(Path.GetDirectoryName((string)tool.Attribute("file")), name);
            }
            string root = Path.GetDirectoryName(typeof(Plugin).Assembly.Location);
            string full = Path.GetFullPath(Path.Combine(root, relative));
            // The resolved path must start with the assembly folder plus a separator, compared
            // without regard to case, and the file must exist. Otherwise the thrown exception
            // carries the relative path.
            if (!full.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar) +
                                 Path.DirectorySeparatorChar,
                                 StringComparison.OrdinalIgnoreCase) || !File.Exists(full))
                throw new FileNotFoundException("Missing or invalid module asset", relative);
            return new TypedValue((int)LispDataType.Text, full);
        }

        [LispFunction("CBHELPTOPIC")]
        public static ResultBuffer HelpTopic(ResultBuffer args)
        {
            BrineroHelp.Show(Argument(args, 0), true);
            return null;
        }

        [LispFunction("CBHELPCONTEXT")]
        public static ResultBuffer HelpContext(ResultBuffer args)
        {
            BrineroHelp.DialogTopic = Argument(args, 0);
            return null;
        }


        [LispFunction("CBTANKPARAMETERS")]
        public static ResultBuffer TankParameters(ResultBuffer arguments)
        {
            var window = new TankProfileWindow();
            // Any result other than true, including closing the dialog without confirming, returns
            // nil to Lisp.
            if (Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(
                    window) != true) return null;

            // The list holds the dialog's numbers as reals, then "V" or "H", then each option as 1
            // or 0, so the Lisp caller must read the items in this order.
            var result = new ResultBuffer();
            foreach (double value in window.Values)
                result.Add(new TypedValue((int)LispDataType.Double, value));
            result.Add(new TypedValue((int)LispDataType.Text,
                window.Vertical ? "V" : "H"));
            foreach (bool value in window.Options)
                result.Add(new TypedValue((int)LispDataType.Int16,
                    (short)(value ? 1 : 0)));
            return result;
        }
    }
}
