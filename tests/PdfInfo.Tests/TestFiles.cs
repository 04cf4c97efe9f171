/*
 * Builds the test inputs and runs the program. PDFs are drawn with PdfSharp, pictures with
 * System.Drawing, and requests and results pass as JSON through Newtonsoft.Json. The static
 * constructor installs a PdfSharp font resolver before any member here is used, so every XFont
 * resolves to the one DejaVu file. Run starts the built assembly under mono and returns its exit
 * code with trimmed standard output and error.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Calsatix.Pdf;
using Newtonsoft.Json;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;

namespace Calsatix.PdfInfo.Tests
{
    /// <summary>Makes the PDFs, pictures and requests the tests feed to PdfInfo, and runs it.</summary>
    internal static class TestFiles
    {
        /// <summary>
        /// The resolver below returns this file for every family, bold or italic.
        /// </summary>
        internal const string Font = "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf";
        /// <summary>
        /// Five levels up from the folder of the test assembly; the stub Umi-OCR is located from
        /// here.
        /// </summary>
        internal static readonly string Root = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(TestFiles).Assembly.Location), "..", "..", "..", "..", ".."));

        sealed class DejaVu : IFontResolver
        {
            public FontResolverInfo ResolveTypeface(string family, bool bold, bool italic) => new FontResolverInfo("DejaVu");
            public byte[] GetFont(string face) => File.ReadAllBytes(Font);
        }

        /// <summary>
        /// GlobalFontSettings is process-wide, and a static constructor runs before the first use
        /// of any member, so MakePdf never draws text without the resolver.
        /// </summary>
        static TestFiles() { GlobalFontSettings.FontResolver = new DejaVu(); }

        internal static string Folder()
        {
            // A new Guid folder per call keeps tests apart; nothing here deletes it.
            string folder = Path.Combine(Path.GetTempPath(), "PdfInfo.Tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>One page per drawing, in points from the top left of an unrotated page.</summary>
        internal static string MakePdf(string path, double width, double height, int rotate, params Action<XGraphics>[] pages)
        {
            using (var document = new PdfDocument())
            {
                foreach (var draw in pages)
                {
                    var page = document.AddPage();
                    // Rotate only changes how the page is displayed; the drawing still uses the
                    // unrotated page's coordinates.
                    page.Width = XUnit.FromPoint(width); page.Height = XUnit.FromPoint(height); page.Rotate = rotate;
                    using (var graphics = XGraphics.FromPdfPage(page)) draw(graphics);
                }
                document.Save(path);
            }
            return path;
        }

        internal static Action<XGraphics> Text(double size, double x, double y, string line) =>
            g => g.DrawString(line, new XFont("DejaVu", size), XBrushes.Black, x, y);

        internal static Action<XGraphics> Image(Bitmap bitmap, double x, double y, double width, double height) => g =>
        {
            var stream = new MemoryStream();
            // The PNG is encoded each time the action runs, and rewinding lets XImage read it from
            // the start.
            bitmap.Save(stream, ImageFormat.Png);
            stream.Position = 0;
            g.DrawImage(XImage.FromStream(stream), x, y, width, height);
        };

        /// <summary>A white picture with black text lines at 60 pixels apart and the given strokes.</summary>
        internal static Bitmap Picture(int width, int height, string[] lines, Action<Graphics> strokes = null)
        {
            var bitmap = new Bitmap(width, height, PixelFormat.Format24bppRgb);
            using (var graphics = Graphics.FromImage(bitmap))
            using (var font = new Font("DejaVu Sans", 30, GraphicsUnit.Pixel))
            {
                graphics.Clear(Color.White);
                // Lines start at (40, 40) in a 30-pixel font, each 60 pixels below the last.
                for (int i = 0; i < lines.Length; i++) graphics.DrawString(lines[i], font, Brushes.Black, 40, 40 + i * 60);
                strokes?.Invoke(graphics);
            }
            return bitmap;
        }

        internal static string Request(string folder, PdfRasterRequest request)
        {
            // An OutputDirectory set by the caller is kept, else out inside the folder is used;
            // request.json is rewritten on each call for the same folder.
            request.OutputDirectory = request.OutputDirectory ?? Path.Combine(folder, "out");
            string path = Path.Combine(folder, "request.json");
            File.WriteAllText(path, JsonConvert.SerializeObject(request));
            return path;
        }

        internal static PdfRasterResult Result(string path) => JsonConvert.DeserializeObject<PdfRasterResult>(File.ReadAllText(path));

        /// <summary>Runs PdfInfo.exe under mono as the command line does.</summary>
        internal static (int Code, string Output, string Error) Run(params string[] args)
        {
            string exe = typeof(RasterPipeline).Assembly.Location;
            // Each argument is quoted, so paths with spaces stay one argument.
            var info = new ProcessStartInfo("mono", string.Join(" ", new[] { exe }.Concat(args).Select(a => "\"" + a + "\"")))
                { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (var process = Process.Start(info))
            {
                // Standard error is read in the background while standard output is read to the
                // end, so the child cannot stall with either pipe full.
                var error = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return (process.ExitCode, output.Trim(), error.Result.Trim());
            }
        }

        /// <summary>Maps pixel (x, y) through an image Transform into page millimetres.</summary>
        internal static double[] Millimetres(double[] t, double x, double y) => new[] { t[0] * x + t[2] * y + t[4], t[1] * x + t[3] * y + t[5] };
    }
}
