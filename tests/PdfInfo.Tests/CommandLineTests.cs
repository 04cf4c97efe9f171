/*
 * Runs PdfInfo as a child process through TestFiles.Run and checks the exit code, standard output
 * and standard error of each command-line mode. The modes covered are page count, the two
 * self-tests, raster analysis, extraction of a placed image without OCR, refusal of images that
 * cannot be placed as drawn, and replay of a saved result. Each test draws its PDF with MakePdf in
 * a fresh temporary folder and writes the request with Request. It then reads the JSON result back
 * with Result from the path the program prints.
 */
using System.Drawing;
using System.IO;
using System.Linq;
using Calsatix.Pdf;
using PdfSharp.Drawing;
using Xunit;
using static Calsatix.PdfInfo.Tests.TestFiles;

namespace Calsatix.PdfInfo.Tests
{
    public class CommandLineTests
    {
        /// <summary>
        /// A4 sides in points: 841.89 / 72 * 25.4 gives 297 mm and 595.28 gives 210 mm, and passing
        /// the long side as the width makes a landscape page.
        /// </summary>
        const double A4Long = 841.89, A4Short = 595.28;

        [Fact]
        public void PageCountAndMissingFile()
        {
            string folder = Folder();
            string pdf = MakePdf(Path.Combine(folder, "three-page.pdf"), A4Short, A4Long, 0, g => { }, g => { }, g => { });
            // A bare PDF path prints the page count, three here because MakePdf adds one page per
            // drawing action, even an empty one.
            Assert.Equal((0, "3", ""), Run(pdf));
            // A missing file and no argument at all both exit with code 1 and the same message on
            // standard error, with nothing on standard output.
            Assert.Equal((1, "", "PDF 文件不存在。"), Run(Path.Combine(folder, "missing.pdf")));
            Assert.Equal((1, "", "PDF 文件不存在。"), Run());
        }

        [Fact]
        public void SelfTests()
        {
            Assert.Equal((0, "2", ""), Run("--self-test"));
            Assert.Equal((0, "Raster self-tests passed.", ""), Run("--raster-self-test"));
        }

        [Fact]
        public void AnalyzeOnlyTellsKindAndDisplayedSize()
        {
            string folder = Folder();
            using (var picture = Picture(200, 100, new string[0]))
            {
                var image = Image(picture, 100, 100, 400, 200);
                var drawing = Text(20, 100, 100, "Plan");
                // Page 1 holds only the placed image, page 2 only text and a stroke, page 3 both;
                // the tuples below expect raster, vector and mixed.
                string pdf = MakePdf(Path.Combine(folder, "kinds.pdf"), A4Long, A4Short, 0, image, g => { drawing(g); g.DrawLine(XPens.Black, 50, 50, 300, 50); }, g => { image(g); drawing(g); });
                // Rotating the landscape page by 90 degrees swaps the displayed size, so its
                // expected width and height are 210 and 297 mm.
                string rotated = MakePdf(Path.Combine(folder, "rotated.pdf"), A4Long, A4Short, 90, image);
                foreach (var (path, page, kind, width, height) in new[] { (pdf, 1, "raster", 297.0, 210.0), (pdf, 2, "vector", 297, 210), (pdf, 3, "mixed", 297, 210), (rotated, 1, "raster", 210, 297) })
                {
                    // AnalyzeOnly still writes result.json with kind, size and hash, but extracts
                    // no images.
                    var run = Run("--raster", Request(folder, new PdfRasterRequest { PdfPath = path, Page = page, AnalyzeOnly = true }));
                    Assert.Equal(0, run.Code);
                    // Standard output carries only the result path, inside the out folder that
                    // Request sets as OutputDirectory.
                    Assert.Equal(Path.Combine(folder, "out", "result.json"), run.Output);
                    var result = Result(run.Output);
                    Assert.Equal(kind, result.Kind);
                    Assert.Equal(width, result.WidthMm, 0);
                    Assert.Equal(height, result.HeightMm, 0);
                    Assert.Matches("^[0-9A-F]{64}$", result.SourceHash);
                    Assert.Empty(result.Images);
                }
                // An unknown Protocol and a page past the third are refused with exit code 1,
                // empty standard output and the message on standard error.
                Assert.Equal((1, "", "图片识别请求无效。"), Run("--raster", Request(folder, new PdfRasterRequest { Protocol = 2, PdfPath = pdf })));
                Assert.Equal((1, "", "PDF 页码无效。"), Run("--raster", Request(folder, new PdfRasterRequest { PdfPath = pdf, Page = 4 })));
            }
        }

        [Fact]
        public void RasterWithoutOcrExtractsThePlacedImage()
        {
            string folder = Folder();
            using (var picture = Picture(300, 150, new string[0], g => g.DrawLine(new Pen(Color.Black, 4), 20, 75, 280, 75)))
            {
                // 300 x 150 pixels on 150 x 75 points, whose top left lies 72 points from the left
                // and 144 points from the top of an A4 landscape page.
                string pdf = MakePdf(Path.Combine(folder, "raster.pdf"), A4Long, A4Short, 0, Image(picture, 72, 144, 150, 75));
                // With Ocr off the image is kept as it was, not vectorised, and the reason is
                // listed among the warnings.
                var run = Run("--raster", Request(folder, new PdfRasterRequest { PdfPath = pdf, Ocr = false }));
                Assert.Equal(0, run.Code);
                var result = Result(run.Output);
                var image = Assert.Single(result.Images);
                Assert.Equal("raster", result.Kind);
                Assert.Equal((300, 150, false), (image.Width, image.Height, image.OcrCompleted));
                Assert.Contains("未启用文字识别，仅保留原图；为避免文字笔画被转成线路，未自动矢量化。", result.Warnings);
                Assert.Equal(Path.Combine(folder, "out", "page-1-image-1.png"), image.OriginalPath);
                Assert.True(File.Exists(Path.Combine(folder, "out", "page-1-image-1-preview.png")));
                using (var saved = new Bitmap(image.OriginalPath)) Assert.Equal(new Size(300, 150), saved.Size);
                // The left edge at 72 pt is 25.4 mm and the right at 222 pt is 78.3 mm. Because y
                // runs up from the page bottom, the top at 144 pt is (595.28 - 144) / 72 * 25.4 =
                // 159.2 mm, and the bottom at 219 pt is 132.7 mm.
                double[] topLeft = Millimetres(image.Transform, 0, 0), bottomRight = Millimetres(image.Transform, 300, 150);
                Assert.Equal(new[] { 25.4, 159.2 }, topLeft.Select(v => System.Math.Round(v, 1)));
                Assert.Equal(new[] { 78.3, 132.7 }, bottomRight.Select(v => System.Math.Round(v, 1)));
            }
        }

        [Fact]
        public void ImagesThatCannotBePlacedFaithfullyLeaveThePageUnsupported()
        {
            string folder = Folder();
            using (var picture = Picture(200, 100, new string[0]))
            {
                var image = Image(picture, 100, 100, 200, 100);
                // Page 1 places the picture from x 700 to 900 points, past the 841.89-point page.
                // Page 2 mirrors it by translating 400 points and scaling x by -1, and page 3
                // clips it to a 50-point square.
                string pdf = MakePdf(Path.Combine(folder, "odd.pdf"), A4Long, A4Short, 0,
                    Image(picture, 700, 100, 200, 100),
                    g => { g.TranslateTransform(400, 0); g.ScaleTransform(-1, 1); image(g); },
                    g => { g.IntersectClip(new XRect(100, 100, 50, 50)); image(g); });
                // Each page must be reported as unsupported, with its own warning and no images.
                foreach (var (page, warning) in new[] { (1, "图片超出页面裁剪范围，暂使用原生导入以保持版面。"), (2, "镜像或倾斜图片暂使用原生导入。"), (3, "存在自定义裁剪图片，保留原生导入以防越界。") })
                {
                    var result = Result(Run("--raster", Request(folder, new PdfRasterRequest { PdfPath = pdf, Page = page, Ocr = false })).Output);
                    Assert.Equal("unsupported", result.Kind);
                    Assert.Contains(warning, result.Warnings);
                    Assert.Empty(result.Images);
                }
            }
        }

        [Fact]
        public void ReplayReprocessesASavedResult()
        {
            string folder = Folder(), png = Path.Combine(folder, "scan.png"), path = Path.Combine(folder, "sample.json");
            // The picture holds one 3-pixel horizontal stroke at y 150 and no text, saved as the
            // PNG the sample result points to.
            using (var picture = Picture(300, 200, new string[0], g => g.DrawLine(new Pen(Color.Black, 3), 20, 150, 280, 150))) picture.Save(png);
            // The text box lists four corners, top left then clockwise, from (20, 20) to (60, 40)
            // in image pixels, and the image is marked as already read.
            var image = new PdfRasterImage { Id = "image-1", OriginalPath = png, Width = 300, Height = 200, OcrCompleted = true, Texts = { new PdfRasterText { Text = "P1", Score = .9, Box = new[] { 20.0, 20, 60, 20, 60, 40, 20, 40 } } } };
            File.WriteAllText(path, Newtonsoft.Json.JsonConvert.SerializeObject(new PdfRasterResult { Kind = "raster", Images = { image } }));
            // Replay writes sample.verified.json beside the sample and names it on standard
            // output.
            Assert.Equal((0, "Sample reprocessing passed: " + Path.Combine(folder, "sample.verified.json"), ""), Run("--raster-replay-test", path));
            // The single stroke comes back as exactly one line geometry.
            Assert.Equal("line", Result(Path.Combine(folder, "sample.verified.json")).Images[0].Geometry.Single().Kind);
            Assert.True(File.Exists(Path.Combine(folder, "verified-image-1.png")));
            // Without strokes there is nothing to trace, and the check fails.
            using (var blank = Picture(300, 200, new string[0])) blank.Save(png);
            Assert.Equal((1, "", "Sample must produce text and geometry."), Run("--raster-replay-test", path));
        }
    }
}
