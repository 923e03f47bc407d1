/*
 * Exposes Lisp-callable functions that let drawing scripts drive WPF windows and look up bundled
 * script files. Each function reads its arguments from a ResultBuffer and works against the active
 * document or the plug-in root. It hands back a ResultBuffer, a single TypedValue or null. Batch
 * PDF progress keeps one foreground progress window per document in a shared dictionary: a "start"
 * call creates it, and later calls update it until "close" is sent or the window closes.
 * Background plots instead get a window that polls a progress file on a timer and closes itself
 * once a result file appears beside it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using Autodesk.AutoCAD.DatabaseServices;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Application;

namespace CalsaLio
{
    public sealed class LispBridge
    {
        /// <summary>
        /// Keyed by document, so each drawing has at most one foreground progress window. Entries
        /// are removed only by the window's Closed handler.
        /// </summary>
        internal static readonly Dictionary<Autodesk.AutoCAD.ApplicationServices.Document, BatchPdfProgressWindow> ForegroundPlots = new();

        /// <summary>
        /// The first argument selects the action, and the later arguments depend on it. Unknown
        /// actions, and update actions that arrive with no foreground window for the active
        /// document, do nothing and return null.
        /// </summary>
        [Autodesk.AutoCAD.Runtime.LispFunction("CBPDFPROGRESS")]
        public static Autodesk.AutoCAD.DatabaseServices.ResultBuffer? BatchPdfProgress(Autodesk.AutoCAD.DatabaseServices.ResultBuffer args)
        {
            var values = args.AsArray();
            var action = (string)values[0].Value;
            var document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            // Looked up before the action is examined, so that "start" can close a window still
            // open from an earlier run in the same document.
            ForegroundPlots.TryGetValue(document, out var foreground);
            if (action == "background")
            {
                // Background windows are not stored in the dictionary. They track themselves by
                // polling the progress file passed as the third argument.
                BatchPdfWindow.ShowOwnedByAutoCAD(new BatchPdfProgressWindow(Count(values[1]), (string)values[2].Value));
                return null;
            }
            if (action == "start")
            {
                foreground?.Close();
                var window = new BatchPdfProgressWindow(Count(values[1]), null);
                ForegroundPlots[document] = window;
                // Removing on Closed covers every way the window ends: the "close" action, the
                // user, or a later "start".
                window.Closed += (_, _) => ForegroundPlots.Remove(document);
                BatchPdfWindow.ShowOwnedByAutoCAD(window);
                // Forces layout and rendering now, so the window is drawn before control returns
                // to the calling script.
                window.PaintBeforePlot();
                // A single typed value of 1, the only non-null result this function produces.
                return new Autodesk.AutoCAD.DatabaseServices.ResultBuffer(new Autodesk.AutoCAD.DatabaseServices.TypedValue((int)LispDataType.Int16, (short)1));
            }
            if (foreground is not null)
            {
                switch (action)
                {
                    case "sheet":
                        // The sheet index is zero-based. Index 2 with Total 5 shows "Printing
                        // sheet 3/5" and sets the batch bar to 2 completed. The third argument is
                        // the sheet name, shown with a .pdf suffix.
                        int sheetIndex = Count(values[1]);
                        foreground.UpdateProgress(sheetIndex, $"Printing sheet {sheetIndex + 1}/{foreground.Total}  ·  {(string)values[2].Value}.pdf", true);
                        break;
                    case "processed": foreground.UpdateProgress(Count(values[1]), "Sheet processed", false); break;
                    case "merge": foreground.UpdateProgress(Count(values[1]), "Merging PDFs…", false); break;
                    case "close": foreground.Close(); break;
                }
                // After "close" the window is gone, so only windows that are still open are
                // repainted.
                if (action != "close")
                    foreground.PaintBeforePlot();
            }
            return null;
        }

        /// <summary>
        /// Accepts any value Convert can turn into an int, so a script may pass an integer or a
        /// real, and a real is rounded. A non-numeric value throws.
        /// </summary>
        static int Count(Autodesk.AutoCAD.DatabaseServices.TypedValue value) =>
            Convert.ToInt32(value.Value, CultureInfo.InvariantCulture);

        [Autodesk.AutoCAD.Runtime.LispFunction("CBPDFUIREQUEST")]
        public static Autodesk.AutoCAD.DatabaseServices.ResultBuffer? BatchPdfRequest(Autodesk.AutoCAD.DatabaseServices.ResultBuffer args) =>
            DialogUi.Result(BatchPdfWindow.Request(AcadApp.DocumentManager.MdiActiveDocument));

        [Autodesk.AutoCAD.Runtime.LispFunction("CBPDFUIPUBLISH")]
        public static Autodesk.AutoCAD.DatabaseServices.ResultBuffer? BatchPdfPublish(Autodesk.AutoCAD.DatabaseServices.ResultBuffer args)
        {
            BatchPdfWindow.Publish(AcadApp.DocumentManager.MdiActiveDocument, args.AsArray());
            return null;
        }

        [Autodesk.AutoCAD.Runtime.LispFunction("CBPDFUIERROR")]
        public static Autodesk.AutoCAD.DatabaseServices.ResultBuffer? BatchPdfError(Autodesk.AutoCAD.DatabaseServices.ResultBuffer args)
        {
            BatchPdfWindow.Recover(AcadApp.DocumentManager.MdiActiveDocument);
            return null;
        }

        /// <summary>
        /// Returns 1 when ActivationView.Require succeeds and 0 otherwise, as a bare typed value
        /// rather than a buffer.
        /// </summary>
        [Autodesk.AutoCAD.Runtime.LispFunction("CBLICENSEREQUIRE")]
        public static Autodesk.AutoCAD.DatabaseServices.TypedValue LicenseRequire(Autodesk.AutoCAD.DatabaseServices.ResultBuffer args) =>
            new Autodesk.AutoCAD.DatabaseServices.TypedValue(5003, ActivationView.Require() ? 1 : 0);

        /// <summary>
        /// A missing buffer, an index past the end and a non-string value all throw the same
        /// ArgumentException, so callers never receive null.
        /// </summary>
        static string Argument(Autodesk.AutoCAD.DatabaseServices.ResultBuffer? args, int index)
        {
            var values = args?.AsArray() ?? Array.Empty<Autodesk.AutoCAD.DatabaseServices.TypedValue>();
            if (index >= values.Length || values[index].Value is not string value)
                throw new ArgumentException("Expected a string argument.");
            return value;
        }

        [Autodesk.AutoCAD.Runtime.LispFunction("CBTOOLFILE")]
        public static Autodesk.AutoCAD.DatabaseServices.TypedValue ToolFile(Autodesk.AutoCAD.DatabaseServices.ResultBuffer args)
        {
            var moduleId = Argument(args, 0);
            var assetName = Argument(args, 1);
            // Rejects any directory part or "..", so the asset must be a file directly inside the
            // module's folder. "sub/x.lsp" fails because its file name is only "x.lsp".
            if (assetName != Path.GetFileName(assetName) || assetName.Contains(".."))
                throw new ArgumentException("Invalid module asset name.");

            string assetPath;
            // The shared runtime has no catalog entry, so it gets a fixed relative path.
            if (moduleId == "_shared" && assetName == "runtime.lsp")
            {
                assetPath = "Lisp/_shared/runtime.lsp";
            }
            else
            {
                // Finds the catalog tool with this id whose kind is lisp. The asset is looked up
                // in the same folder as that tool's file attribute.
                var tool = Plugin.Catalog().Elements("panel").Elements("tool")
                    .FirstOrDefault(t => (string?)t.Attribute("id") == moduleId && (string?)t.Attribute("kind") == "lisp");
                if (tool is null)
                    throw new ArgumentException("Unknown Lisp module.");
                assetPath = Path.Combine(Path.GetDirectoryName((string)tool.Attribute("file")!)!, assetName);
            }
            var root = Plugin.Root;
            var path = Path.GetFullPath(Path.Combine(root, assetPath));
            // Requires the full path to stay under the root plus a trailing separator, compared
            // without regard to case. With this rule a root named Plug does not accept
            // PlugX\a.lsp.
            if (!path.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new FileNotFoundException("Invalid module asset", assetPath);

            // A missing .lsp falls back to a .fas, then to a .vlx, with the same base name. Other
            // extensions get no fallback.
            if (!File.Exists(path) && string.Equals(Path.GetExtension(path), ".lsp", StringComparison.OrdinalIgnoreCase))
            {
                var compiled = Path.ChangeExtension(path, ".fas");
                if (!File.Exists(compiled))
                    compiled = Path.ChangeExtension(path, ".vlx");
                if (File.Exists(compiled))
                    path = compiled;
            }
            if (!File.Exists(path))
                throw new FileNotFoundException("Missing or invalid module asset", assetPath);

            // Returns the resolved full path as a single string typed value.
            return new((int)LispDataType.Text, path);
        }

        [Autodesk.AutoCAD.Runtime.LispFunction("CBHELPTOPIC")]
        public static Autodesk.AutoCAD.DatabaseServices.ResultBuffer? HelpTopic(Autodesk.AutoCAD.DatabaseServices.ResultBuffer args)
        {
            BrineroHelp.Show(Argument(args, 0), true);
            return null;
        }

        [Autodesk.AutoCAD.Runtime.LispFunction("CBHELPCONTEXT")]
        public static Autodesk.AutoCAD.DatabaseServices.ResultBuffer? HelpContext(Autodesk.AutoCAD.DatabaseServices.ResultBuffer args)
        {
            // Only records the topic for later dialogs; nothing is shown here.
            BrineroHelp.DialogTopic = Argument(args, 0);
            return null;
        }

        [Autodesk.AutoCAD.Runtime.LispFunction("CBCOLORMAPDIALOG")]
        public static Autodesk.AutoCAD.DatabaseServices.ResultBuffer? ColorMapDialog(Autodesk.AutoCAD.DatabaseServices.ResultBuffer arguments)
        {
            // Every argument becomes an invariant-culture string, so a real such as 1.5 reaches
            // the window as "1.5" whatever the locale. Exactly nine values are required.
            var values = arguments!.AsArray().Select(v => Convert.ToString(v.Value, CultureInfo.InvariantCulture)!).ToArray();
            if (values.Length != 9)
                throw new ArgumentException("Expected nine Color Map settings.");
            var window = new ColorMapWindow(values);
            // A cancelled or closed dialog returns null. Only a true dialog result returns the
            // window's settings.
            return AcadApp.ShowModalWindow(window) == true ? DialogUi.Result(window.Settings) : null;
        }

        [Autodesk.AutoCAD.Runtime.LispFunction("CBBLOCKRENAMEDIALOG")]
        public static Autodesk.AutoCAD.DatabaseServices.ResultBuffer? BlockRenameDialog(Autodesk.AutoCAD.DatabaseServices.ResultBuffer arguments)
        {
            var values = arguments!.AsArray().Select(v => Convert.ToString(v.Value, CultureInfo.InvariantCulture)!).ToArray();
            // Exactly twelve strings are required. Any other count throws before a window opens.
            if (values.Length != 12)
                throw new ArgumentException("Expected twelve Block Rename settings.");
            var window = new BlockRenameWindow(values);
            return AcadApp.ShowModalWindow(window) == true ? DialogUi.Result(window.Settings) : null;
        }

        [Autodesk.AutoCAD.Runtime.LispFunction("CBTANKPARAMETERS")]
        public static Autodesk.AutoCAD.DatabaseServices.ResultBuffer? TankParameters(Autodesk.AutoCAD.DatabaseServices.ResultBuffer arguments)
        {
            // Takes no input; the arguments buffer is ignored.
            var window = new TankProfileWindow();
            if (AcadApp.ShowModalWindow(window) != true)
                return null;
            // The result order is fixed, so the script reads it by position: every value from
            // Values, then "V" or "H" for orientation, then one 1 or 0 per option.
            var result = new Autodesk.AutoCAD.DatabaseServices.ResultBuffer();
            foreach (var value in window.Values)
                result.Add(new((int)LispDataType.Double, value));
            result.Add(new((int)LispDataType.Text, window.Vertical ? "V" : "H"));
            foreach (var option in window.Options)
                result.Add(new((int)LispDataType.Int16, (short)(option ? 1 : 0)));
            return result;
        }
    }

    /// <summary>
    /// Shows batch and per-sheet progress without taking focus. In foreground mode the Lisp bridge
    /// pushes updates. In background mode, when a progress file path is given, a timer reads that
    /// file instead.
    /// </summary>
    internal sealed class BatchPdfProgressWindow : Window
    {
        readonly string? progressFile;
        readonly System.Windows.Threading.DispatcherTimer? timer;
        /// <summary>
        /// The number of sheets in the batch. UpdateProgress and the file poller clamp or validate
        /// counts against it.
        /// </summary>
        internal int Total { get; private set; }
        readonly System.Windows.Controls.ProgressBar batch = new() { Height = 14 };
        readonly System.Windows.Controls.ProgressBar currentSheet = new() { Height = 10 };
        readonly System.Windows.Controls.TextBlock status = new() { TextTrimming = TextTrimming.CharacterEllipsis };
        readonly System.Windows.Controls.TextBlock batchCount = new();

        internal BatchPdfProgressWindow(int total, string? progressFile)
        {
            Total = total;
            this.progressFile = progressFile;
            Title = "BrineRo - Batch PDF Progress";
            Width = 345;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            ShowActivated = false;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background = DialogTheme.Surface;
            Foreground = DialogTheme.Ink;
            FontSize = 12;
            var panel = new System.Windows.Controls.StackPanel { Margin = new Thickness(14) };
            Content = panel;
            status.Margin = new Thickness(0, 0, 0, 6);
            panel.Children.Add(status);
            panel.Children.Add(currentSheet);
            batchCount.Margin = new Thickness(0, 8, 0, 4);
            panel.Children.Add(batchCount);
            // Kept at least 1 so an empty batch still has a valid bar range.
            batch.Maximum = Math.Max(1, total);
            panel.Children.Add(batch);
            UpdateProgress(0, progressFile is null ? "Preparing to print…" : "Starting background plot…", false);
            if (progressFile is not null)
            {
                // Polls every 400 ms. The timer stops when the window closes, so no ticks run
                // against a closed window.
                timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
                timer.Tick += PollBackgroundJob;
                timer.Start();
                Closed += (_, _) => timer.Stop();
            }
        }

        internal void UpdateProgress(int completed, string label, bool printing)
        {
            // Clamped to 0..Total, so completed 7 with Total 5 shows 5/5, and -1 shows 0/5.
            batch.Value = Math.Min(Total, Math.Max(0, completed));
            batchCount.Text = $"Batch progress  ·  {(int)batch.Value}/{Total} sheets processed";
            status.Text = label;
            status.ToolTip = label;
            // An indeterminate current-sheet bar marks a sheet that is printing; otherwise the bar
            // is shown empty.
            currentSheet.IsIndeterminate = printing;
            currentSheet.Value = 0;
        }

        internal void PaintBeforePlot()
        {
            UpdateLayout();
            // Invoking an empty action at Render priority returns only after queued work of higher
            // priority, including layout, has run. That lets the latest text paint immediately.
            Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Render, () => { });
        }

        void PollBackgroundJob(object? sender, EventArgs e)
        {
            // A result.txt beside the progress file marks the background job as finished. It is
            // checked first, so the window closes even while progress lines remain.
            if (File.Exists(Path.Combine(Path.GetDirectoryName(progressFile!)!, "result.txt")))
            {
                Close();
                return;
            }
            if (!File.Exists(progressFile!))
                return;
            try
            {
                var lines = File.ReadAllLines(progressFile!);
                // Scans from the last line backwards, so the newest valid record wins and partial
                // or malformed lines are skipped.
                for (int index = lines.Length - 1; index >= 0; index--)
                {
                    var values = lines[index].Split(' ');
                    // A record is two space-separated integers, completed and the sheet now
                    // printing, both within 0..Total. With Total 5, "2 3" shows "Printing sheet
                    // 3/5" with 2 done, "5 0" shows finalizing, and "2 0" shows waiting.
                    if (values.Length == 2 && int.TryParse(values[0], out int completed) && int.TryParse(values[1], out int printing)
                        && completed >= 0 && completed <= Total && printing >= 0 && printing <= Total)
                    {
                        string label = printing > 0
                            ? $"Printing sheet {printing}/{Total}"
                            : completed == Total ? "Finalizing PDFs…" : "Waiting for next sheet…";
                        UpdateProgress(completed, label, printing > 0);
                        return;
                    }
                }
            }
            catch (IOException)
            {
                // A read clash with the writer is treated as passing, and the next tick tries
                // again.
                return;
            }
            catch (UnauthorizedAccessException)
            {
                // Access denial stops polling for good and leaves a message. From then on the
                // window no longer closes itself.
                timer!.Stop();
                status.Text = "Progress is unavailable. The background plot is still running.";
            }
        }
    }
}
