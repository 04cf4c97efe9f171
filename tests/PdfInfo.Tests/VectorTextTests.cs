/*
 * Runs the vector-page path, with VectorTextOcr set and the stub Umi-OCR, on a three-page portrait
 * A4 PDF whose frame and text are drawn as vectors. Each page must come back as kind vector-text
 * with one page image. AssertTextsWhereDrawn maps each text's bottom-left pixel corner through
 * Transform and expects it within 2 mm of where its baseline was drawn.
 */
using System.IO;
using System.Linq;
using Calsatix.Pdf;
using PdfSharp.Drawing;
using Xunit;
using static Calsatix.PdfInfo.Tests.TestFiles;

namespace Calsatix.PdfInfo.Tests
{
    public class VectorTextTests
    {
        /// <summary>
        /// Portrait A4 in points; Left is 72 points, which is 25.4 mm.
        /// </summary>
        const double Width = 595.28, Height = 841.89, Left = 72;
        static readonly string[] Lines = { "SUBSTATION NORTH 110 KV", "CABLE TRAY 400 MM", "PANEL B7 SPARE", "FEEDER 12 TO PUMP 3" };
        // Baselines in points from the top; a 700-pixel tile edge at 150 dpi (336 points) crosses
        // the third line.
        static readonly double[] Baselines = { 100, 200, 340, 500 };

        static string ThreePages(string folder)
        {
            System.Action<XGraphics> frame = g => { g.DrawRectangle(XPens.Black, 36, 36, Width - 72, Height - 72); g.DrawLine(XPens.Black, 36, 600, Width - 36, 600); };
            // Page 1 carries a line long enough to cross tile edges, page 2 the four Lines, and
            // page 3 only the frame.
            return MakePdf(Path.Combine(folder, "plan.pdf"), Width, Height, 0,
                g => { frame(g); Text(14, Left, 100, "COVER")(g); Text(14, Left, 300, "MAIN SWITCHBOARD FEEDER CABLE TO PUMP HOUSE 3")(g); },
                g => { frame(g); for (int i = 0; i < Lines.Length; i++) Text(14, Left, Baselines[i], Lines[i])(g); },
                g => frame(g));
        }

        static PdfRasterResult ReadPage(string folder, string pdf, int page, int dpi = 150, int tiles = 1600)
        {
            // At the default 150 dpi a 210 x 297 mm page is 1240 x 1754 pixels, since 210 / 25.4 *
            // 150 = 1240.2 and 297 / 25.4 * 150 = 1753.9.
            var run = Run("--raster", Request(folder, new PdfRasterRequest { PdfPath = pdf, Page = page, VectorTextOcr = true, RenderDpi = dpi, RenderTileSize = tiles, UmiExecutable = Path.Combine(Root, "stubs", "Umi-OCR", "Umi-OCR") }));
            Assert.True(run.Code == 0, run.Error);
            var result = Result(run.Output);
            Assert.Equal("vector-text", result.Kind);
            return result;
        }

        /// <summary>Each text is read and its box, through Transform, sits on its baseline.</summary>
        static void AssertTextsWhereDrawn(PdfRasterImage image)
        {
            Assert.True(image.OcrCompleted);
            Assert.Equal(Lines, image.Texts.Select(t => t.Text));
            for (int i = 0; i < Lines.Length; i++)
            {
                // MinX with MaxY is the bottom-left corner, because pixel rows grow downwards.
                var bottomLeft = Millimetres(image.Transform, RasterOcr.MinX(image.Texts[i]), RasterOcr.MaxY(image.Texts[i]));
                Assert.InRange(bottomLeft[0], Left * 25.4 / 72 - 2, Left * 25.4 / 72 + 2);
                // A baseline 100 points from the top lies (841.89 - 100) / 72 * 25.4 = 261.7 mm
                // above the page bottom.
                Assert.InRange(bottomLeft[1], (Height - Baselines[i]) * 25.4 / 72 - 2, (Height - Baselines[i]) * 25.4 / 72 + 2);
            }
        }

        [Fact]
        public void VectorPageTextIsReadWhereItStands()
        {
            string folder = Folder();
            var result = ReadPage(folder, ThreePages(folder), 2);
            Assert.Equal((2, 210, 297), (result.Page, (int)System.Math.Round(result.WidthMm), (int)System.Math.Round(result.HeightMm)));
            var image = Assert.Single(result.Images);
            Assert.Equal((1240, 1754), (image.Width, image.Height));
            AssertTextsWhereDrawn(image);
        }

        [Fact]
        public void TilesAndResolutionKeepTextsWholeAndBlankPagesWarn()
        {
            string folder = Folder(), pdf = ThreePages(folder);
            var image = ReadPage(folder, pdf, 2, 150, 700).Images.Single();
            AssertTextsWhereDrawn(image);
            // The cover's long line lies whole in no 700-pixel tile, so its pieces are kept.
            var pieces = ReadPage(folder, pdf, 1, 150, 700).Images.Single().Texts.Select(t => t.Text);
            Assert.Contains(pieces, t => t.StartsWith("MAIN SWITCH"));
            Assert.Contains(pieces, t => t.EndsWith("HOUSE 3"));
            image = ReadPage(folder, pdf, 2, 200).Images.Single();
            // At 200 dpi the page is 1653.5 x 2338.6 pixels, rounded to 1654 x 2339.
            Assert.Equal((1654, 2339), (image.Width, image.Height));
            AssertTextsWhereDrawn(image);
            var blank = ReadPage(folder, pdf, 3);
            // Page 3 has only vector lines, so OCR runs and reads nothing; the page image is still
            // returned, and a warning names the page.
            Assert.Contains("第 3 页未识别到文字；请先核对渲染分辨率和 OCR 模型。", blank.Warnings);
            Assert.Empty(blank.Images.Single().Texts);
        }
    }
}
