/*
 * Runs as a command-line tool with three modes: merging a list of PDFs into one verified file,
 * running a background batch plot through the CAD console and reporting it, and copying a PDF
 * plotter settings file with its viewer option turned off. Main chooses the mode from the
 * arguments. The merge mode and the background job both end in Merge, which builds the combined
 * PDF in a temporary file, rereads it to check the page count, and only then renames it into
 * place. Outcomes are returned as exit code 0 for success and 1 for failure. They are also written
 * to a log or result file that is never overwritten.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace BrineRo.PdfMerge
{
internal static class Program
{
    /// <summary>
    /// Windows Forms dialogs and the COM shell object used by the background job run on this
    /// thread, which is set to a single-threaded apartment.
    /// </summary>
    [STAThread]
    private static int Main(string[] args)
    {
        // Declared outside the try so the catch can report errors to it. It stays null when no log
        // was requested or when the log path itself was rejected.
        string logPath = null;
        try
        {
            // The two special modes need an exact argument count. Any other argument list goes to
            // the option-pair parser below.
            if (args.Length == 2 && args[0] == "--background-job")
                return RunBackgroundJob(args[1], true);
            if (args.Length == 3 && args[0] == "--silent-pc3")
            {
                CreateSilentPlotter(args[1], args[2]);
                return 0;
            }
            string output = null, list = null;
            bool job = false;
            // Options come in name/value pairs, so i steps by two and an odd count fails. Each
            // option is accepted once, and --job and --list share the list slot, so only one of
            // them can be given.
            for (int i = 0; i < args.Length; i += 2)
            {
                if (i + 1 >= args.Length) throw new ArgumentException("Expected --output, --list and optional --log paths.");
                string option = args[i], value = args[i + 1];
                if (option == "--output" && output == null) output = value;
                else if (option == "--list" && list == null) list = value;
                else if (option == "--job" && list == null) { list = value; job = true; }
                else if (option == "--log" && logPath == null) logPath = value;
                else throw new ArgumentException("Unknown or repeated argument: " + option);
            }
            if (job)
            {
                if (output != null) throw new ArgumentException("Use either --job or --output with --list.");
                // In job mode the first line of the list file is the output path. The input loop
                // below skips that line.
                using (StreamReader reader = new StreamReader(list, Encoding.UTF8, true)) { output = reader.ReadLine(); }
            }
            if (string.IsNullOrEmpty(output) || list == null) throw new ArgumentException("Usage: RalneVex --output merged.pdf --list sheets.txt [--log result.txt]");
            // An existing log path is refused. The later write uses CreateNew and fails silently,
            // so the existing file is left untouched. The log also must not be the output or the
            // list; there logPath is cleared before throwing, so the catch does not write into
            // that file.
            if (logPath != null)
            {
                logPath = Path.GetFullPath(logPath);
                if (File.Exists(logPath)) throw new IOException("Log file already exists.");
                if (string.Equals(logPath, Path.GetFullPath(output), StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(logPath, Path.GetFullPath(list), StringComparison.OrdinalIgnoreCase))
                { logPath = null; throw new ArgumentException("Log must be separate from PDF and input list."); }
            }
            List<string> paths = new List<string>();
            using (StreamReader reader = new StreamReader(list, Encoding.UTF8, true))
            {
                if (job) reader.ReadLine();
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    // Blank lines are skipped. Each path is made absolute so it can be compared
                    // with the log path and passed to Merge in full.
                    if (line.Length == 0) continue;
                    string full = Path.GetFullPath(line);
                    if (logPath != null && string.Equals(logPath, full, StringComparison.OrdinalIgnoreCase))
                    { logPath = null; throw new ArgumentException("Log cannot be an input PDF."); }
                    paths.Add(full);
                }
            }
            int pages = Merge(paths, output);
            WriteLog(logPath, "OK: " + paths.Count + " file(s), " + pages + " page(s).\r\n" + Path.GetFullPath(output));
            return 0;
        }
        catch (Exception exception)
        {
            WriteLog(logPath, "ERROR: " + exception.Message);
            return 1;
        }
    }

    /// <summary>
    /// Reads a UTF-16 manifest. Its first eight lines give the console executable, the drawing
    /// passed after /i, the script passed after /s, the output folder, the merge target (empty for
    /// none), an open-results flag, a done-marker path and a script copy. Every later line names
    /// one expected PDF, so an 11-line manifest expects 3 sheets.
    /// </summary>
    internal static int RunBackgroundJob(string manifest, bool showResults)
    {
        string[] lines = File.ReadAllLines(manifest, Encoding.Unicode);
        if (lines.Length < 9) throw new InvalidDataException("Incomplete background plot job.");
        string accoreConsole = lines[0], drawing = lines[1], outputDir = lines[3], mergePath = lines[4];
        string doneMarker = lines[6], scriptCopy = lines[7];
        // console.log and result.txt are written beside the manifest.
        string consoleLog = Path.Combine(Path.GetDirectoryName(manifest), "console.log");
        string resultPath = Path.Combine(Path.GetDirectoryName(manifest), "result.txt");
        List<string> exported = new List<string>();
        bool merged = false;
        int expected = lines.Length - 8;
        // Starts at 1 so every exception path reports failure.
        int exitCode = 1;
        string message;
        try
        {
            ProcessStartInfo startInfo = new ProcessStartInfo(accoreConsole,
                "/i \"" + drawing + "\" /s \"" + lines[2] + "\" /l en-US");
            startInfo.UseShellExecute = false;
            startInfo.CreateNoWindow = true;
            startInfo.WindowStyle = ProcessWindowStyle.Hidden;
            startInfo.WorkingDirectory = Path.GetDirectoryName(drawing);
            startInfo.RedirectStandardOutput = true; startInfo.RedirectStandardError = true;
            startInfo.StandardOutputEncoding = Encoding.Unicode; startInfo.StandardErrorEncoding = Encoding.Unicode;
            using (StreamWriter writer = new StreamWriter(consoleLog, false, Encoding.Unicode))
            using (Process process = new Process { StartInfo = startInfo })
            {
                // Output and error events can arrive on different threads at once, so writes to
                // the shared writer are locked.
                process.OutputDataReceived += delegate(object sender, DataReceivedEventArgs e)
                { if (e.Data != null) { lock (writer) { writer.WriteLine(e.Data); } } };
                process.ErrorDataReceived += delegate(object sender, DataReceivedEventArgs e)
                { if (e.Data != null) { lock (writer) { writer.WriteLine(e.Data); } } };
                // A non-zero exit code skips sheet counting and goes straight to the catch with a
                // generic message.
                process.Start(); process.BeginOutputReadLine(); process.BeginErrorReadLine(); process.WaitForExit();
                if (process.ExitCode != 0)
                    throw new IOException("AutoCAD Core Console failed. See console.log.");
            }
            // Only files that exist and are non-empty count as exported; a zero-length PDF is
            // treated as a failed sheet.
            for (int i = 8; i < lines.Length; i++)
                if (File.Exists(lines[i]) && new FileInfo(lines[i]).Length > 0) exported.Add(lines[i]);
            bool success = File.Exists(doneMarker) && File.ReadAllText(doneMarker).Trim() == "OK" && exported.Count == expected;
            message = "Exported: " + exported.Count + "/" + expected + " sheets.";
            // A merge failure is caught so that the export count is still reported. In that case
            // merged stays false and the exit code becomes 1.
            if (success && mergePath.Length > 0)
            {
                try
                {
                    Merge(exported, mergePath);
                    merged = true;
                    message += "\r\nMerged PDF: " + Path.GetFileName(mergePath);
                }
                catch (Exception mergeError) { message += "\r\nMerge failed: " + mergeError.Message; }
            }
            if (!success) message += "\r\nSome sheets failed. Merge skipped. See console.log.";
            // For example, 3 of 3 sheets with the marker OK and no merge target gives 0, while the
            // same run with a failed merge gives 1.
            exitCode = success && (mergePath.Length == 0 || merged) ? 0 : 1;
        }
        catch (Exception exception)
        {
            message = "Background plot failed: " + exception.Message + "\r\nSee console.log.";
        }
        finally
        {
            // The drawing copy and the script copy are removed whether or not the run succeeded;
            // deletion errors are ignored.
            try { File.Delete(drawing); } catch {}
            try { File.Delete(scriptCopy); } catch {}
        }
        message += "\r\n\r\nOutput folder:\r\n" + outputDir;
        // Written before any UI so the outcome is on disk even if the dialog or opening fails. It
        // is rewritten below once open errors are known.
        File.WriteAllText(resultPath, message, Encoding.UTF8);
        if (showResults)
        {
            List<string> files = new List<string>();
            // With the flag set to "1", only the merged PDF is opened when a merge happened;
            // otherwise every exported sheet is opened.
            if (exported.Count > 0 && lines[5] == "1")
                foreach (string path in merged ? new List<string> { mergePath } : exported)
                {
                    string error = OpenResult(path);
                    if (error != null) files.Add(error);
                }
            if (files.Count > 0) message += "\r\n\r\n" + string.Join("\r\n", files);
            if (exitCode != 0 || files.Count > 0) message += "\r\n\r\nDetails: " + resultPath;
            File.WriteAllText(resultPath, message, Encoding.UTF8);
            // The dialog is modal, so the output folder opens only after the user closes it.
            ShowCompletion(message, exitCode == 0 && files.Count == 0,
                Path.Combine(Path.GetDirectoryName(accoreConsole), "acad.exe"));
            // The folder opens only when something was exported. If that fails, the error is
            // appended to the result file and shown in a second dialog.
            if (exported.Count > 0)
                try { OpenOutputFolder(outputDir); }
                catch (Exception error)
                {
                    string extra = "Could not open output folder:\r\n" + outputDir + "\r\n\r\n" + error.Message;
                    File.AppendAllText(resultPath, "\r\n\r\n" + extra, Encoding.UTF8);
                    ShowCompletion(extra, false, Path.Combine(Path.GetDirectoryName(accoreConsole), "acad.exe"));
                }
        }
        return exitCode;
    }

    /// <summary>
    /// Returns null on success and a message on failure, so the caller collects failures instead of
    /// stopping at the first one.
    /// </summary>
    private static string OpenResult(string path)
    {
        try { Process.Start(new ProcessStartInfo(path)
            { UseShellExecute = true, WindowStyle = ProcessWindowStyle.Normal }); return null; }
        catch (Exception error) { return "Could not open " + path + ": " + error.Message; }
    }

    /// <summary>
    /// Opens the folder through the Shell.Application COM object by late binding. GetTypeFromProgID
    /// throws if it is not registered, and the object is released in finally even when Open throws.
    /// </summary>
    internal static void OpenOutputFolder(string path)
    {
        path = Path.GetFullPath(path);
        if (!Directory.Exists(path)) throw new DirectoryNotFoundException(path);
        Type shellType = Type.GetTypeFromProgID("Shell.Application", true);
        object shell = Activator.CreateInstance(shellType);
        try { shell.GetType().InvokeMember("Open", BindingFlags.InvokeMethod, null, shell, new object[] { path }); }
        finally { Marshal.FinalReleaseComObject(shell); }
    }

    internal static void ShowCompletion(string message, bool success, string acadPath = null)
    {
        using (Icon icon = LoadAutoCadIcon(acadPath))
        using (Form form = new Form())
        {
            form.Text = success ? "BrineRo - Plot complete" : "BrineRo - Plot needs attention";
            // Keeps the dialog above other windows, since the tool runs in the background.
            form.TopMost = true;
            form.ShowInTaskbar = true;
            form.StartPosition = FormStartPosition.CenterScreen;
            form.FormBorderStyle = FormBorderStyle.FixedDialog;
            form.MaximizeBox = false;
            form.MinimizeBox = false;
            form.ClientSize = new System.Drawing.Size(470, 190);
            if (icon != null) form.Icon = icon;
            TextBox box = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
                Dock = DockStyle.Fill, Text = message, BackColor = System.Drawing.SystemColors.Window };
            FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 40,
                FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(5) };
            Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
            // The button panel is added after the fill text box, so it takes the bottom strip and
            // the box fills the rest.
            buttons.Controls.Add(ok); form.Controls.Add(box); form.Controls.Add(buttons);
            // OK is both accept and cancel button, so Enter and Esc both close the dialog.
            form.AcceptButton = ok; form.CancelButton = ok; form.ShowDialog();
        }
    }

    /// <summary>
    /// Takes the icon from the executable beside the console. A null or missing path, or any of the
    /// caught failures, gives null, and the form keeps its default icon.
    /// </summary>
    private static Icon LoadAutoCadIcon(string path)
    {
        try { return File.Exists(path) ? Icon.ExtractAssociatedIcon(path) : null; }
        catch (ArgumentException) { return null; }
        catch (IOException) { return null; }
        catch (Win32Exception) { return null; }
    }

    /// <summary>
    /// Decompresses the settings body, forces its single viewer option to FALSE, and writes a new
    /// file with a recompressed body and updated header fields.
    /// </summary>
    internal static void CreateSilentPlotter(string source, string destination)
    {
        byte[] file = File.ReadAllBytes(source);
        // 66 bytes is the smallest file that holds the 60-byte header, a 2-byte zlib header and a
        // 4-byte trailing checksum.
        if (file.Length < 66 || Encoding.ASCII.GetString(file, 0, 16).StartsWith("PIAFILEVERSION") == false)
            throw new InvalidDataException("Unsupported PC3 header.");
        byte[] plain;
        // DeflateStream reads raw deflate data, so the zlib header at offsets 60–61 and the
        // trailing checksum are left out of the window.
        using (MemoryStream raw = new MemoryStream(file, 62, file.Length - 66))
        using (DeflateStream deflate = new DeflateStream(raw, CompressionMode.Decompress))
        using (MemoryStream output = new MemoryStream()) { deflate.CopyTo(output); plain = output.ToArray(); }
        // Latin-1 maps every byte to one character and back, so non-text bytes survive the regex
        // round trip.
        Encoding latin = Encoding.GetEncoding(28591);
        string text = latin.GetString(plain);
        Regex viewer = new Regex("(name=\"View_New_File\\s+value=)(TRUE|FALSE)");
        // Exactly one match is required, so a file with none, or several, is refused instead of
        // being partly changed.
        if (viewer.Matches(text).Count != 1) throw new InvalidDataException("PDF plotter has no supported viewer option.");
        plain = latin.GetBytes(viewer.Replace(text, "$1FALSE"));
        byte[] compressed;
        using (MemoryStream body = new MemoryStream())
        {
            // The zlib header is written by hand around the raw deflate data. leaveOpen keeps body
            // usable after disposing the compressor, which flushes the last block.
            body.WriteByte(0x78); body.WriteByte(0x9c);
            using (DeflateStream stream = new DeflateStream(body, CompressionMode.Compress, true)) stream.Write(plain, 0, plain.Length);
            uint checksum = Adler32(plain);
            // The zlib trailer is the Adler-32 of the uncompressed data, stored most significant
            // byte first.
            for (int shift = 24; shift >= 0; shift -= 8) body.WriteByte((byte)(checksum >> shift));
            compressed = body.ToArray();
        }
        // The first 60 bytes are copied. The checksum of the compressed body and the two lengths
        // are then overwritten at offsets 48, 52 and 56, in little-endian order.
        byte[] head = new byte[60];
        Array.Copy(file, head, 60);
        Array.Copy(BitConverter.GetBytes(Adler32(compressed)), 0, head, 48, 4);
        Array.Copy(BitConverter.GetBytes(plain.Length), 0, head, 52, 4);
        Array.Copy(BitConverter.GetBytes(compressed.Length), 0, head, 56, 4);
        // CreateNew refuses an existing destination, so the source is never overwritten.
        using (FileStream output = new FileStream(destination, FileMode.CreateNew))
        {
            output.Write(head, 0, head.Length);
            output.Write(compressed, 0, compressed.Length);
        }
    }

    /// <summary>
    /// Both sums are reduced modulo 65521 after every byte, so they stay below 16 bits and cannot
    /// overflow. For example, the single byte 1 gives a=2, b=2, result 0x00020002; empty input
    /// gives 1.
    /// </summary>
    private static uint Adler32(byte[] bytes)
    {
        uint a = 1, b = 0;
        foreach (byte value in bytes) { a = (a + value) % 65521; b = (b + a) % 65521; }
        return (b << 16) | a;
    }

    internal static int Merge(IList<string> paths, string destination)
    {
        if (paths.Count == 0) throw new ArgumentException("No input PDFs.");
        destination = Path.GetFullPath(destination);
        // All checks run before anything is written, so a rejected call leaves the folder
        // unchanged.
        if (File.Exists(destination)) throw new IOException("Output already exists; choose a new filename.");
        if (!Directory.Exists(Path.GetDirectoryName(destination)))
            throw new DirectoryNotFoundException("Output folder does not exist.");
        foreach (string candidate in paths)
        {
            if (string.Equals(Path.GetFullPath(candidate), destination, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Output cannot replace an input PDF.");
            if (!File.Exists(candidate)) throw new FileNotFoundException("Missing input PDF", candidate);
        }
        // The temporary file sits in the destination folder with a unique hidden-style name, so
        // the final File.Move is a rename on the same volume.
        string temp = Path.Combine(Path.GetDirectoryName(destination), ".brinero-merge-" +
            Guid.NewGuid().ToString("N") + ".tmp");
        List<PdfDocument> inputs = new List<PdfDocument>();
        try
        {
            int total = 0;
            using (PdfDocument output = new PdfDocument())
            {
                output.Info.Creator = "RalneVex";
                foreach (string path in paths)
                {
                    // Import-mode documents are kept in inputs and disposed only in finally, after
                    // the output has been saved.
                    PdfDocument input = PdfReader.Open(path, PdfDocumentOpenMode.Import);
                    inputs.Add(input);
                    if (input.SecuritySettings.IsEncrypted)
                        throw new NotSupportedException("Encrypted PDF is not supported: " + Path.GetFileName(path));
                    if (input.PageCount == 0) throw new InvalidDataException("PDF contains no pages: " + Path.GetFileName(path));
                    // total counts pages as they are copied; inputs of 3 and 2 pages give 5.
                    for (int i = 0; i < input.PageCount; i++) { output.AddPage(input.Pages[i]); total++; }
                }
                using (FileStream stream = new FileStream(temp, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None))
                    output.Save(stream, false);
            }
            // Rereads the saved file and requires the same page count before the output is
            // published.
            using (PdfDocument verification = PdfReader.Open(temp, PdfDocumentOpenMode.Import))
                if (verification.PageCount != total) throw new InvalidDataException("Merged page count verification failed.");
            // File.Move fails if the destination appeared meanwhile. The temporary file then
            // remains and is deleted in finally.
            File.Move(temp, destination);
            return total;
        }
        finally
        {
            foreach (PdfDocument input in inputs) input.Dispose();
            // After a successful move the temporary file no longer exists; after any failure it is
            // removed here.
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    /// <summary>
    /// Does nothing for a null path. CreateNew never replaces a file, and all errors are swallowed
    /// so a failed log write does not change the exit code.
    /// </summary>
    private static void WriteLog(string path, string message)
    {
        if (path == null) return;
        try { using (FileStream stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read))
            using (StreamWriter writer = new StreamWriter(stream, Encoding.Unicode)) writer.Write(message); }
        catch {}
    }
}
}
