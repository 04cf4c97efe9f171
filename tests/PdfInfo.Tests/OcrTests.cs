using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using Calsatix.Pdf;
using Xunit;
using static Calsatix.PdfInfo.Tests.TestFiles;

namespace Calsatix.PdfInfo.Tests
{
    public class OcrTests
    {
        static readonly string[] Lines = { "PUMP STATION 12", "VALVE 630A CLOSED", "FEEDER LINE 3" };
        static string Stub => Path.Combine(Root, "stubs", "Umi-OCR", "Umi-OCR");

        /// <summary>A drawing of three text lines, two straight strokes and a circle.</summary>
        static Bitmap Drawing(string[] lines) => Picture(1000, 600, lines, g =>
        {
            using (var pen = new Pen(Color.Black, 3))
            {
                // Tracing fits a circle only within .65 pixel, which a smoothed stroke meets.
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.DrawLine(pen, 40, 300, 600, 300);
                g.DrawLine(pen, 800, 250, 800, 550);
                g.DrawEllipse(pen, 220, 370, 160, 160);
            }
        });

        static (string Folder, PdfRasterResult Result, string Path) Raster(string[] lines, string umi, string language = "English")
        {
            string folder = Folder();
            using (var picture = Drawing(lines))
            {
                string pdf = MakePdf(System.IO.Path.Combine(folder, "scan.pdf"), 841.89, 595.28, 0, Image(picture, 50, 50, 600, 360));
                var run = Run("--raster", Request(folder, new PdfRasterRequest { PdfPath = pdf, UmiExecutable = umi, OcrLanguage = language }));
                Assert.True(run.Code == 0, run.Error);
                return (folder, Result(run.Output), run.Output);
            }
        }

        static void AssertReadAsDrawn(PdfRasterResult result)
        {
            Assert.Equal("raster", result.Kind);
            var image = Assert.Single(result.Images);
            Assert.True(image.OcrCompleted);
            Assert.Equal(Lines, image.Texts.Select(t => t.Text));
            for (int i = 0; i < Lines.Length; i++)
            {
                // DrawString puts 30-pixel text lines 60 pixels apart from (40, 40).
                Assert.InRange(RasterOcr.MinX(image.Texts[i]), 35, 55);
                Assert.InRange(RasterOcr.MinY(image.Texts[i]), 40 + i * 60, 60 + i * 60);
            }
            Assert.Equal(image.Texts.Count(t => t.Review) + image.UncertainAreas.Count, image.ReviewCount);
            var circle = Assert.Single(image.Geometry, g => g.Kind == "circle");
            Assert.InRange(circle.Points[0], 297, 303);
            Assert.InRange(circle.Points[1], 447, 453);
            Assert.InRange(circle.Radius, 78, 82);
            Assert.Contains(image.Geometry, g => g.Kind == "line" && g.Points[1] > 297 && g.Points[1] < 303 && Math.Abs(g.Points[2] - g.Points[0]) > 540);
            Assert.Contains(image.Geometry, g => g.Kind == "line" && g.Points[0] > 797 && g.Points[0] < 803 && Math.Abs(g.Points[3] - g.Points[1]) > 280);
        }

        [Fact]
        public void ServiceStartedFromAnotherFolderReadsTextsAndTracesLines()
        {
            string alone = Folder(), copy = Path.Combine(alone, "Umi-OCR");
            File.Copy(Stub, copy);
            Process.Start("chmod", "+x " + copy).WaitForExit();
            try
            {
                var (folder, result, path) = Raster(Lines, copy);
                AssertReadAsDrawn(result);
                var replay = Run("--raster-replay-test", path);
                Assert.Equal((0, "Sample reprocessing passed: " + Path.Combine(folder, "out", "result.verified.json"), ""), replay);
                Assert.True(File.Exists(Path.Combine(folder, "out", "verified-image-1.png")));
            }
            finally { Process.Start("pkill", "-f " + copy).WaitForExit(); }
        }

        [Fact]
        public void EngineBesideUmiReadsTextsInTheRequestedLanguage()
        {
            AssertReadAsDrawn(Raster(Lines, Stub).Result);
            var russian = Raster(new[] { "НАСОСНАЯ СТАНЦИЯ", "ЗАДВИЖКА ЗАКРЫТА" }, Stub, "Русский").Result;
            Assert.Equal(new[] { "НАСОСНАЯ СТАНЦИЯ", "ЗАДВИЖКА ЗАКРЫТА" }, russian.Images[0].Texts.Select(t => t.Text));
        }
    }
}
