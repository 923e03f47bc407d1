/*
 * Runs the PDF merge program end to end inside a fresh temporary folder per test instance.
 * Command-line tests call Program's non-public Main through reflection, build input PDFs with
 * PdfSharp, and check exit codes, page counts and the UTF-16 log. Background-job tests write a
 * plot script and a UTF-16 manifest by hand, then call RunBackgroundJob and read result.txt and
 * console.log. Plotter tests assemble a compressed plotter file byte by byte and check
 * CreateSilentPlotter's rewrite of it. xUnit creates one instance per test, so each test gets its
 * own folder, and Dispose deletes it with everything in it.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using BrineRo.PdfMerge;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using Xunit;

namespace BrineRo.Tests
{
    public sealed class RalneVexTests : IDisposable
    {
        /// <summary>
        /// A new GUID in "N" form gives each instance a folder name no other run shares.
        /// </summary>
        readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "ralnevex-" + Guid.NewGuid().ToString("N"))).FullName;

        public void Dispose() { Directory.Delete(folder, true); }

        string PathOf(string name) => Path.Combine(folder, name);

        string Pdf(string name, int pages)
        {
            using (var document = new PdfDocument())
            {
                for (int i = 0; i < pages; i++) document.AddPage();
                document.Save(PathOf(name));
            }
            return PathOf(name);
        }

        static int Pages(string path) { using (var document = PdfReader.Open(path, PdfDocumentOpenMode.Import)) return document.PageCount; }

        /// <summary>
        /// The string[] arguments are wrapped in an object[] so Invoke passes them as Main's single
        /// parameter, and the boxed result is unboxed as the exit code.
        /// </summary>
        static int Main(params string[] args) =>
            (int)typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { args });

        /// <summary>
        /// The program's log is read as UTF-16, so it must be written in that encoding for these
        /// comparisons to match.
        /// </summary>
        static string Log(string path) => File.ReadAllText(path, Encoding.Unicode);

        [Fact]
        public void MergesTheListedPdfsAndLogsTheCount()
        {
            // The blank line in the list is skipped, so the log counts 2 files and 3 + 2 = 5
            // pages.
            File.WriteAllLines(PathOf("list.txt"), new[] { Pdf("a.pdf", 3), "", Pdf("b.pdf", 2) });
            Assert.Equal(0, Main("--output", PathOf("out.pdf"), "--list", PathOf("list.txt"), "--log", PathOf("log.txt")));
            Assert.Equal(5, Pages(PathOf("out.pdf")));
            Assert.StartsWith("OK: 2 file(s), 5 page(s).", Log(PathOf("log.txt")));
        }

        [Fact]
        public void JobFileNamesTheOutputOnItsFirstLine()
        {
            // In a job file the first line names the output and every later line is an input.
            File.WriteAllLines(PathOf("job.txt"), new[] { PathOf("out.pdf"), Pdf("a.pdf", 1), Pdf("b.pdf", 2) });
            Assert.Equal(0, Main("--job", PathOf("job.txt")));
            Assert.Equal(3, Pages(PathOf("out.pdf")));
        }

        [Fact]
        public void RejectsBadArgumentsAndWritesTheErrorToTheLog()
        {
            File.WriteAllLines(PathOf("list.txt"), new[] { Pdf("a.pdf", 1) });
            // A trailing --log with no value fails with exit code 1 before any log can be written.
            Assert.Equal(1, Main("--output", PathOf("out.pdf"), "--list", PathOf("list.txt"), "--log"));
            Assert.Equal(1, Main("--output", PathOf("out.pdf"), "--list", PathOf("list.txt"), "--log", PathOf("odd.txt"), "--verbose", "1"));
            Assert.StartsWith("ERROR: Unknown or repeated argument: --verbose", Log(PathOf("odd.txt")));
            // The message names the option that repeats, whatever its position among the
            // arguments.
            Assert.Equal(1, Main("--log", PathOf("twice.txt"), "--output", PathOf("out.pdf"), "--output", PathOf("out2.pdf"), "--list", PathOf("list.txt")));
            Assert.StartsWith("ERROR: Unknown or repeated argument: --output", Log(PathOf("twice.txt")));
            // --job cannot be combined with --output; the log holds exactly this line.
            Assert.Equal(1, Main("--job", PathOf("list.txt"), "--output", PathOf("out.pdf"), "--log", PathOf("both.txt")));
            Assert.Equal("ERROR: Use either --job or --output with --list.", Log(PathOf("both.txt")));
            // None of the refused runs above created the output.
            Assert.False(File.Exists(PathOf("out.pdf")));
        }

        [Fact]
        public void LogMustBeNewAndApartFromEveryOtherFile()
        {
            string input = Pdf("a.pdf", 1), list = PathOf("list.txt");
            File.WriteAllLines(list, new[] { input });
            File.WriteAllText(PathOf("old.txt"), "old");
            // A log file that already exists is refused and keeps its old text.
            Assert.Equal(1, Main("--output", PathOf("out.pdf"), "--list", list, "--log", PathOf("old.txt")));
            Assert.Equal("old", File.ReadAllText(PathOf("old.txt")));
            // A log path equal to the output, the list or an input is refused, and the list and
            // the input keep their exact contents.
            Assert.Equal(1, Main("--output", PathOf("out.pdf"), "--list", list, "--log", PathOf("out.pdf")));
            Assert.False(File.Exists(PathOf("out.pdf")));
            Assert.Equal(1, Main("--output", PathOf("out.pdf"), "--list", list, "--log", list));
            Assert.Equal(input, File.ReadAllText(list).Trim());
            byte[] before = File.ReadAllBytes(input);
            Assert.Equal(1, Main("--output", PathOf("out.pdf"), "--list", list, "--log", input));
            Assert.Equal(before, File.ReadAllBytes(input));
            Assert.False(File.Exists(PathOf("out.pdf")));
        }

        [Fact]
        public void MissingInputOrExistingOutputWritesNothing()
        {
            // One missing input stops the whole merge, so no partial output is produced.
            File.WriteAllLines(PathOf("list.txt"), new[] { Pdf("a.pdf", 1), PathOf("gone.pdf") });
            Assert.Equal(1, Main("--output", PathOf("out.pdf"), "--list", PathOf("list.txt"), "--log", PathOf("missing.txt")));
            Assert.Equal("ERROR: Missing input PDF", Log(PathOf("missing.txt")));
            Assert.False(File.Exists(PathOf("out.pdf")));
            File.WriteAllLines(PathOf("list.txt"), new[] { PathOf("a.pdf") });
            File.WriteAllText(PathOf("out.pdf"), "keep");
            Assert.Equal(1, Main("--output", PathOf("out.pdf"), "--list", PathOf("list.txt"), "--log", PathOf("exists.txt")));
            Assert.Equal("ERROR: Output already exists; choose a new filename.", Log(PathOf("exists.txt")));
            Assert.Equal("keep", File.ReadAllText(PathOf("out.pdf")));
            // No temporary files with this prefix remain in the folder after the failed runs.
            Assert.Empty(Directory.GetFiles(folder, ".brinero-merge-*"));
        }

        /// <summary>
        /// Writes the script and the UTF-16 manifest that the batch tool leaves for a background
        /// plot of the given layouts, and returns the manifest's path.
        /// </summary>
        string Manifest(string merge, string[] scriptLines, params string[] layouts)
        {
            File.WriteAllText(PathOf("drawing.dwg"), "drawing");
            File.WriteAllLines(PathOf("plot.scr"), scriptLines);
            File.WriteAllText(PathOf("plot.scr.bak"), "copy");
            // Manifest lines in order: console executable, drawing, script, output folder, merged
            // PDF path (empty for no merge), a "0" field, the done marker, the script backup, then
            // one expected PDF path per layout.
            var lines = new[] { Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AcCoreConsole.exe"), PathOf("drawing.dwg"),
                PathOf("plot.scr"), folder, merge, "0", PathOf("done.txt"), PathOf("plot.scr.bak") }
                .Concat(layouts.Select(layout => PathOf(layout + ".pdf")));
            File.WriteAllLines(PathOf("job.manifest"), lines, Encoding.Unicode);
            return PathOf("job.manifest");
        }

        /// <summary>
        /// For layout "A1" this gives PLOT A1 "{0}A1.pdf", and Script later fills {0} with the
        /// folder path.
        /// </summary>
        static string[] Plots(params string[] layouts) => layouts.Select(layout => "PLOT " + layout + " \"{0}" + layout + ".pdf\"").ToArray();

        /// <summary>
        /// Every line goes through string.Format, so a literal brace in a script line would break
        /// it. When done is true, a closing WRITE line creates done.txt containing OK.
        /// </summary>
        string[] Script(string[] lines, bool done) =>
            lines.Select(line => string.Format(line, folder + Path.DirectorySeparatorChar)).Concat(done ? new[] { "WRITE \"" + PathOf("done.txt") + "\" OK" } : new string[0]).ToArray();

        [Fact]
        public void BackgroundJobPlotsEverySheetAndMerges()
        {
            string manifest = Manifest(PathOf("all.pdf"), Script(Plots("A1", "A2", "A3"), true), "A1", "A2", "A3");
            Assert.Equal(0, Program.RunBackgroundJob(manifest, false));
            Assert.Equal(3, Pages(PathOf("all.pdf")));
            // The report uses CRLF line ends and gives only the merged file's name, but the folder
            // in full.
            Assert.Equal("Exported: 3/3 sheets.\r\nMerged PDF: all.pdf\r\n\r\nOutput folder:\r\n" + folder, File.ReadAllText(PathOf("result.txt")));
            // A successful job deletes the drawing and the script backup and keeps the console's
            // UTF-16 output in console.log.
            Assert.False(File.Exists(PathOf("plot.scr.bak")));
            Assert.False(File.Exists(PathOf("drawing.dwg")));
            Assert.Contains("PLOT A3", File.ReadAllText(PathOf("console.log"), Encoding.Unicode));
        }

        [Fact]
        public void BackgroundJobReportsMissingSheetsAndConsoleFailure()
        {
            // The script plots only A1 while the manifest expects A1 and A2, so the job returns 1
            // and creates no merged file.
            string manifest = Manifest(PathOf("all.pdf"), Script(Plots("A1"), true), "A1", "A2");
            Assert.Equal(1, Program.RunBackgroundJob(manifest, false));
            Assert.Contains("Exported: 1/2 sheets.\r\nSome sheets failed. Merge skipped.", File.ReadAllText(PathOf("result.txt")));
            Assert.False(File.Exists(PathOf("all.pdf")));
            // Deleting the report makes sure the second assertion reads only the second run's
            // text.
            File.Delete(PathOf("result.txt"));
            // With no PLOT lines and no done marker, the job reports a console failure, and the
            // empty merge path asks for no merge.
            manifest = Manifest("", Script(new[] { "ZOOM E" }, false), "A1");
            Assert.Equal(1, Program.RunBackgroundJob(manifest, false));
            Assert.StartsWith("Background plot failed: AutoCAD Core Console failed.", File.ReadAllText(PathOf("result.txt")));
        }

        /// <summary>
        /// Standard Adler-32 with modulus 65521. For the single byte 1: a = 2, b = 2, result
        /// 0x00020002.
        /// </summary>
        static uint Adler32(byte[] bytes)
        {
            uint a = 1, b = 0;
            foreach (byte value in bytes) { a = (a + value) % 65521; b = (b + a) % 65521; }
            return (b << 16) | a;
        }

        /// <summary>
        /// A plotter file: a 48-byte text header, then the checksum and lengths that
        /// CreateSilentPlotter rewrites, then a zlib stream of the settings text.
        /// </summary>
        string Pc3(string name, string settings)
        {
            byte[] plain = Encoding.ASCII.GetBytes(settings);
            var body = new MemoryStream();
            // 0x78 0x9C is a zlib header. DeflateStream writes raw deflate data, so the header
            // here and the trailer below are added by hand, and leaveOpen keeps body writable
            // afterwards.
            body.WriteByte(0x78); body.WriteByte(0x9c);
            using (var deflate = new DeflateStream(body, CompressionMode.Compress, true)) deflate.Write(plain, 0, plain.Length);
            uint sum = Adler32(plain);
            // The Adler-32 of the uncompressed settings is appended most significant byte first,
            // as the zlib trailer.
            for (int shift = 24; shift >= 0; shift -= 8) body.WriteByte((byte)(sum >> shift));
            byte[] zlib = body.ToArray();
            // The 48-byte ASCII header is followed by three 4-byte fields in BitConverter's byte
            // order (the zlib stream's Adler-32, the plain length and the zlib length), so the
            // zlib data starts at byte 60.
            var file = Encoding.ASCII.GetBytes("PIAFILEVERSION_2.0,PC3VER1,compress\r\npmzlibcodec").Concat(BitConverter.GetBytes(Adler32(zlib)))
                .Concat(BitConverter.GetBytes(plain.Length)).Concat(BitConverter.GetBytes(zlib.Length)).Concat(zlib).ToArray();
            File.WriteAllBytes(PathOf(name), file);
            return PathOf(name);
        }

        [Fact]
        public void SilentPlotterTurnsTheViewerOffWithAValidHeader()
        {
            string source = Pc3("dwg.pc3", "meta{\n name=\"View_New_File value=TRUE\n driver=pdf\n}");
            Assert.Equal(0, Main("--silent-pc3", source, PathOf("silent.pc3")));
            byte[] file = File.ReadAllBytes(PathOf("silent.pc3"));
            // Skipping the 60-byte header and then the zlib stream's 2-byte header and 4-byte
            // trailer leaves raw deflate data for DeflateStream.
            byte[] zlib = file.Skip(60).ToArray();
            byte[] plain;
            using (var inflate = new DeflateStream(new MemoryStream(zlib, 2, zlib.Length - 6), CompressionMode.Decompress))
            using (var output = new MemoryStream()) { inflate.CopyTo(output); plain = output.ToArray(); }
            // Only TRUE becomes FALSE; the rest of the settings text is unchanged.
            Assert.Equal("meta{\n name=\"View_New_File value=FALSE\n driver=pdf\n}", Encoding.ASCII.GetString(plain));
            Assert.Equal(Encoding.ASCII.GetBytes("PIAFILEVERSION_2.0,PC3VER1,compress\r\npmzlibcodec"), file.Take(48).ToArray());
            // All three header fields and the zlib trailer must describe the rewritten stream, not
            // the source's.
            Assert.Equal(Adler32(zlib), BitConverter.ToUInt32(file, 48));
            Assert.Equal(plain.Length, BitConverter.ToInt32(file, 52));
            Assert.Equal(zlib.Length, BitConverter.ToInt32(file, 56));
            Assert.Equal(Adler32(plain), (uint)(zlib[zlib.Length - 4] << 24 | zlib[zlib.Length - 3] << 16 | zlib[zlib.Length - 2] << 8 | zlib[zlib.Length - 1]));
        }

        [Fact]
        public void SilentPlotterRefusesAFileWithoutTheOptionOrAnExistingDestination()
        {
            string plain = Pc3("plain.pc3", "meta{\n driver=pdf\n}");
            // A plotter file without the View_New_File option is refused, and no destination file
            // is created.
            Assert.Throws<InvalidDataException>(() => Program.CreateSilentPlotter(plain, PathOf("silent.pc3")));
            Assert.False(File.Exists(PathOf("silent.pc3")));
            string source = Pc3("dwg.pc3", "name=\"View_New_File value=TRUE");
            File.WriteAllText(PathOf("taken.pc3"), "keep");
            // An existing destination is refused with an IOException and keeps its contents.
            Assert.Throws<IOException>(() => Program.CreateSilentPlotter(source, PathOf("taken.pc3")));
            Assert.Equal("keep", File.ReadAllText(PathOf("taken.pc3")));
        }
    }
}
