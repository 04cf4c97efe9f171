/*
 * Tests text recognition on raster pages in two ways. End to end, the program runs on a PDF that
 * places Drawing as an image, with Umi-OCR taken from the stubs folder under Root. Directly,
 * RasterOcr.Recognize and RasterPipeline.CompleteImage are fed hand-built replies and texts.
 * Raster makes the PDF and returns the parsed result. AssertReadAsDrawn checks the texts, their
 * pixel positions, the review count and the traced line and circle against what Drawing drew.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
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
                // The horizontal stroke spans 560 pixels at y 300 and the vertical one 300 pixels
                // at x 800. The circle's 160-pixel box at (220, 370) puts its centre at (300, 450)
                // with radius 80, the values asserted below within a few pixels.
                g.DrawLine(pen, 40, 300, 600, 300);
                g.DrawLine(pen, 800, 250, 800, 550);
                g.DrawEllipse(pen, 220, 370, 160, 160);
            }
        });

        static PdfRasterResult Raster(string[] lines, string umi, string language = "English")
        {
            string folder = Folder();
            using (var picture = Drawing(lines))
            {
                // The 1000 x 600 picture is shown as 600 x 360 points at (50, 50) on a landscape
                // A4 page.
                string pdf = MakePdf(Path.Combine(folder, "scan.pdf"), 841.89, 595.28, 0, Image(picture, 50, 50, 600, 360));
                var run = Run("--raster", Request(folder, new PdfRasterRequest { PdfPath = pdf, UmiExecutable = umi, OcrLanguage = language }));
                Assert.True(run.Code == 0, run.Error);
                return Result(run.Output);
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
            // ReviewCount must equal the texts flagged for review plus the uncertain areas.
            Assert.Equal(image.Texts.Count(t => t.Review) + image.UncertainAreas.Count, image.ReviewCount);
            // Geometry is in the picture's own pixels, so it compares directly with the
            // coordinates used in Drawing.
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
            // The copy runs from a folder of its own, so the service must start outside its usual
            // folder. chmod makes the copy executable, and pkill in finally stops anything started
            // from it.
            File.Copy(Stub, copy);
            Process.Start("chmod", "+x " + copy).WaitForExit();
            try
            {
                AssertReadAsDrawn(Raster(Lines, copy));
            }
            finally { Process.Start("pkill", "-f " + copy).WaitForExit(); }
        }

        [Fact]
        public void EngineBesideUmiReadsTextsInTheRequestedLanguage()
        {
            AssertReadAsDrawn(Raster(Lines, Stub));
            // The request's OCR language decides the script; the Russian lines must come back as
            // drawn and in order.
            var russian = Raster(new[] { "НАСОСНАЯ СТАНЦИЯ", "ЗАДВИЖКА ЗАКРЫТА" }, Stub, "Русский");
            Assert.Equal(new[] { "НАСОСНАЯ СТАНЦИЯ", "ЗАДВИЖКА ЗАКРЫТА" }, russian.Images[0].Texts.Select(t => t.Text));
        }

        [Fact]
        public void PageWithoutUmiOrWithoutTextKeepsTheImageWithAWarning()
        {
            string missing = Path.Combine(Folder(), "Umi-OCR");
            var result = Raster(Lines, missing);
            Assert.Contains("未找到 Umi-OCR，请将 Umi-OCR 复制到插件安装目录。原图已保留。", result.Warnings);
            // Without OCR there is no tracing either, so the image has OcrCompleted false and no
            // geometry.
            Assert.False(result.Images[0].OcrCompleted);
            Assert.Empty(result.Images[0].Geometry);
            // With strokes but no text, OCR completes with nothing read, and tracing is still
            // withheld.
            result = Raster(new string[0], Stub);
            Assert.Contains("图片 1 未识别到文字；未自动矢量化，请先核对清晰度和 OCR 模型。", result.Warnings);
            Assert.True(result.Images[0].OcrCompleted);
            Assert.Empty(result.Images[0].Texts);
            Assert.Empty(result.Images[0].Geometry);
        }

        /// <summary>
        /// The reply has the shape Recognize expects: code 100 and a data array of entries whose
        /// box lists four corners, top left then clockwise.
        /// </summary>
        static JObject Reply(params object[] entries) => JObject.FromObject(new { code = 100, data = entries });
        static object Entry(string text, double score, double left, double top, double right, double bottom) =>
            new { text, score, box = new[] { new[] { left, top }, new[] { right, top }, new[] { right, bottom }, new[] { left, bottom } } };

        [Fact]
        public void RecognizeMapsTileBoxesBackDropsCutOnesAndFlagsWeakOnes()
        {
            // Tiles of 1200 with overlap 200 start at x 0 and 800; each is sent enlarged twice. A
            // box cut by an inner edge is dropped only when it fits in the overlap.
            var sizes = new System.Collections.Generic.List<Size>();
            // Coordinates are in the enlarged tile's pixels. The blank text and the three-point
            // box must vanish. WEAK, for its low score, and BAD, for its replacement character,
            // are kept but flagged.
            var reply = Reply(
                Entry("KEEP", .9, 100, 100, 300, 140),
                Entry("EDGE", .95, 2300, 100, 2399, 140),
                Entry("LONG", .9, 1400, 200, 2399, 240),
                Entry("LEFT", .9, 0, 300, 1000, 340),
                Entry("WEAK", .5, 1000, 400, 1200, 440),
                Entry("BAD\uFFFD", .99, 1000, 500, 1200, 540),
                Entry("  ", .9, 0, 0, 50, 50),
                new { text = "THREE", score = .9, box = new[] { new[] { 0, 0 }, new[] { 9, 0 }, new[] { 9, 9 } } });
            using (var bitmap = new Bitmap(2000, 300))
            {
                var texts = RasterOcr.Recognize(bitmap, new PdfRasterRequest(), s => { }, png =>
                {
                    using (var tile = new Bitmap(new MemoryStream(png))) sizes.Add(tile.Size);
                    return (JObject)reply.DeepClone();
                });
                Assert.Equal(new[] { new Size(2400, 600), new Size(2400, 600) }, sizes);
                // KEEP at 100 in the enlarged tile is 50, giving 50 in the first tile and 850 in
                // the second. EDGE ends at 1199.5 against the first tile's inner edge, so only the
                // second tile's copy at 1950 survives, as that tile's right edge is the bitmap
                // border. LONG and LEFT span 500 pixels, more than the overlap, so both copies
                // stay.
                Assert.Equal(new[] { "KEEP 50,50", "KEEP 850,50", "EDGE 1950,50", "LONG 700,100", "LONG 1500,100", "LEFT 0,150", "LEFT 800,150", "WEAK 500,200 review", "WEAK 1300,200 review", "BAD\uFFFD 500,250 review", "BAD\uFFFD 1300,250 review" },
                    texts.Select(t => t.Text + " " + t.Box[0] + "," + t.Box[1] + (t.Review ? " review" : "")));
                // Code 101 yields an empty result, not an error.
                Assert.Empty(RasterOcr.Recognize(bitmap, new PdfRasterRequest(), s => { }, png => new JObject { ["code"] = 101, ["data"] = "" }));
                // Any other code throws with the code and data in the message, and code 100 whose
                // data is not an array is invalid data.
                var error = Assert.Throws<InvalidOperationException>(() => RasterOcr.Recognize(bitmap, new PdfRasterRequest(), s => { }, png => new JObject { ["code"] = 102, ["data"] = "busy" }));
                Assert.Equal("Umi-OCR 返回 102: busy", error.Message);
                Assert.Throws<InvalidDataException>(() => RasterOcr.Recognize(bitmap, new PdfRasterRequest(), s => { }, png => new JObject { ["code"] = 100, ["data"] = "none" }));
            }
        }

        [Fact]
        public void CompleteImageSetsWeakTextsAsideAndGroupsParagraphs()
        {
            const string Long = "THE QUICK BROWN FOX JUMPS OVER THE LAZY DOG";
            // Each line is 20 pixels high, with Review set as for a score below .85.
            PdfRasterText Line(string text, double score, double top) => new PdfRasterText { Text = text, Score = score, Review = score < .85, Box = new[] { 10, top, 400, top, 400, top + 20, 10, top + 20 } };
            // The first three lines sit 10 pixels apart; SHORT, the dashes and FAINT each stand
            // well below the rest.
            var image = new PdfRasterImage { Texts = { Line(Long, .9, 0), Line(Long, .8, 30), Line(Long + " AGAIN", .95, 60), Line("SHORT", .99, 200), Line("--", .99, 300), Line("FAINT", .4, 400) } };
            RasterPipeline.CompleteImage(null, image, new PdfRasterRequest { Vectorize = false }, s => { });
            // The three close lines merge into one paragraph that takes their lowest score, .8,
            // and the review flag; SHORT stays one line, and the dashes and FAINT leave Texts.
            Assert.Equal(new[] { (3, .8, true), (1, .99, false) }, image.Texts.Select(t => (t.LineCount, t.Score, t.Review)));
            Assert.Equal(Long + "\n" + Long + "\n" + Long + " AGAIN", image.Texts[0].Text);
            Assert.Equal(new[] { 10.0, 0, 400, 0, 400, 80, 10, 80 }, image.Texts[0].Box);
            // Two uncertain areas remain, so ReviewCount is the one flagged paragraph plus these
            // two.
            Assert.Equal(2, image.UncertainAreas.Count);
            Assert.Equal(3, image.ReviewCount);
        }
    }
}
