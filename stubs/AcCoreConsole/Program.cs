/*
 * Stand-in for AutoCAD Core Console (accoreconsole.exe), the host program that RalneVex starts for
 * a background plot. It is no CAD system: it takes /i drawing /s script /l lang, prints each
 * script line it carries out in UTF-16, as the real console does, and understands two plain lines:
 *   PLOT <layout> "<pdf path>"   writes a one-page PDF that names the drawing and the layout
 *   WRITE "<file>" <text>        appends the text as a line to the file
 * Any other line prints an error and the console exits 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;

namespace AcCoreConsole
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            var output = new StreamWriter(Console.OpenStandardOutput(), new UnicodeEncoding(false, false)) { AutoFlush = true };
            var options = new Dictionary<string, string>();
            for (int i = 0; i + 1 < args.Length; i += 2) options[args[i].ToLowerInvariant()] = args[i + 1];
            if (!options.TryGetValue("/i", out string drawing) || !options.TryGetValue("/s", out string script))
            { output.WriteLine("Usage: AcCoreConsole /i drawing /s script [/l lang]"); return 1; }
            if (!File.Exists(drawing)) { output.WriteLine("Cannot open drawing: " + drawing); return 1; }
            output.WriteLine("Opening drawing: " + drawing);
            foreach (string line in File.ReadAllLines(script))
            {
                if (line.Trim().Length == 0) continue;
                output.WriteLine("Command: " + line);
                Match plot = Regex.Match(line, "^PLOT\\s+(\\S+)\\s+\"([^\"]+)\"\\s*$", RegexOptions.IgnoreCase);
                Match write = Regex.Match(line, "^WRITE\\s+\"([^\"]+)\"\\s?(.*)$", RegexOptions.IgnoreCase);
                if (plot.Success) Plot(drawing, plot.Groups[1].Value, plot.Groups[2].Value);
                else if (write.Success) File.AppendAllText(write.Groups[1].Value, write.Groups[2].Value + Environment.NewLine);
                else { output.WriteLine("Unknown command: " + line); return 1; }
            }
            return 0;
        }

        /// <summary>
        /// Writes the page text with the standard Helvetica font, which every PDF viewer has, so no
        /// font file is needed.
        /// </summary>
        private static void Plot(string drawing, string layout, string pdf)
        {
            using (var document = new PdfDocument())
            {
                document.Info.Title = Path.GetFileName(drawing) + " - " + layout;
                PdfPage page = document.AddPage();
                var font = new PdfDictionary(document);
                font.Elements.SetName("/Type", "/Font");
                font.Elements.SetName("/Subtype", "/Type1");
                font.Elements.SetName("/BaseFont", "/Helvetica");
                document.Internals.AddObject(font);
                var fonts = new PdfDictionary(document);
                fonts.Elements["/F1"] = font.Reference;
                page.Resources.Elements["/Font"] = fonts;
                string text = ("Drawing: " + Path.GetFileName(drawing) + "   Layout: " + layout)
                    .Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");
                page.Contents.AppendContent().CreateStream(Encoding.ASCII.GetBytes("BT /F1 14 Tf 50 780 Td (" + text + ") Tj ET"));
                document.Save(pdf);
            }
        }
    }
}
