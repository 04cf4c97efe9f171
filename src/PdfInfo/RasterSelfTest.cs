/*
 * Runs built-in checks of the raster code and returns 0 only when all of them pass, since Require
 * throws InvalidOperationException at the first failed condition. Run draws a small drawing in
 * memory and checks tracing, merging of overlapping OCR boxes, tile start positions and transform
 * composition. Replay reloads a saved result, reprocesses each image from its original file and
 * writes a verified copy next to it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Calsatix.Pdf;
using Newtonsoft.Json;

namespace Calsatix.PdfInfo
{
    internal static class RasterSelfTest
    {
        internal static int Run()
        {
            using (var image = new Bitmap(240, 160, PixelFormat.Format24bppRgb))
            using (var graphics = Graphics.FromImage(image))
            using (var pen = new Pen(Color.Black, 5))
            {
                graphics.Clear(Color.White);
                // A 5-pixel-wide stroke at y 30 that must thin to exactly one centreline lying
                // within 2 pixels of y 30.
                graphics.DrawLine(pen, 20, 30, 180, 30);
                // Two segments on y 70 leave a gap from x 95 to 110 that tracing must not bridge.
                graphics.DrawLine(pen, 20, 70, 95, 70);
                graphics.DrawLine(pen, 110, 70, 180, 70);
                // This stroke lies inside the TEST box (x 22 to 84, y 96 to 114). The box's .99
                // score passes the .75 cut-off in Trace, so its ink is erased before thinning.
                graphics.DrawLine(pen, 30, 105, 75, 105);
                var texts = new List<PdfRasterText>
                {
                    new PdfRasterText
                    {
                        Text = "TEST",
                        Score = .99,
                        Box = new[] { 22.0, 96, 84, 96, 84, 114, 22, 114 }
                    }
                };
                var vectors = RasterVectorizer.Trace(image, texts, 12, s => { });
                var lines = vectors.Where(v => v.Kind == "line" && v.Points[1] < 45 && v.Points[3] < 45).ToList();
                Require(lines.Count == 1, "Thick line must yield one centreline.");
                Require(Math.Abs(lines[0].Points[1] - 30) < 2, "Centreline alignment.");
                Require(!vectors.Any(v => v.Points.Where((p, i) => i % 2 == 1).Any(y => y > 94)), "OCR text must be excluded from geometry.");
                // Fails if any trace near y 70 has an x range spanning 98 to 108, which would mean
                // the two segments were joined.
                Require(!vectors.Any(v => v.Points[1] > 55 && v.Points[1] < 85 && v.Points.Where((p, i) => i % 2 == 0).Min() < 98 && v.Points.Where((p, i) => i % 2 == 0).Max() > 108), "Switch gap must remain open.");
            }

            var overlapping = new PdfRasterText
            {
                Text = "630A",
                Score = .8,
                Box = new[] { 0.0, 0, 100, 0, 100, 15, 0, 15 }
            };
            var duplicate = new PdfRasterText
            {
                Text = "630A",
                Score = .95,
                Box = new[] { 1.0, 0, 101, 0, 101, 15, 1, 15 }
            };
            var sample = new List<PdfRasterText> { overlapping };
            // The two boxes are the same 100 by 15 size, offset by one pixel. The check expects
            // the .95 copy to replace the .8 entry rather than be added beside it.
            RasterOcr.AddUnique(sample, duplicate);
            Require(sample.Count == 1 && sample[0].Score == .95, "Overlap deduplication.");
            // Image 2695 wide, tile 1200, overlap 200: the step of 1000 gives starts 0 and 1000,
            // and the last start is 2695 - 1200 = 1495 so the final tile ends on the edge.
            Require(RasterOcr.TileStarts(2695, 1200, 200).SequenceEqual(new[] { 0, 1000, 1495 }), "Last image edge must be covered.");

            // The expected offset puts the second matrix's translation through the first before
            // adding the first's: 2*4+10 = 18 and 3*5+20 = 35.
            var transform = RasterPdfReader.Multiply(new[] { 2.0, 0, 0, 3, 10, 20 }, new[] { 1.0, 0, 0, 1, 4, 5 });
            Require(transform[4] == 18 && transform[5] == 35, "Nested PDF affine transform.");
            Console.WriteLine("Raster self-tests passed.");
            return 0;
        }

        /// <summary>
        /// Recomputes texts and geometry for every image with default request settings. It writes a
        /// preview named verified-&lt;Id&gt;.png beside the JSON file.
        /// </summary>
        internal static int Replay(string path)
        {
            var old = JsonConvert.DeserializeObject<PdfRasterResult>(File.ReadAllText(path));
            foreach (var img in old.Images)
            {
                using (var bitmap = new Bitmap(img.OriginalPath))
                {
                    RasterPipeline.CompleteImage(bitmap, img, new PdfRasterRequest(), s => { });
                    img.PreviewPath = Path.Combine(Path.GetDirectoryName(path), "verified-" + img.Id + ".png");
                    RasterPipeline.Preview(bitmap, img, img.PreviewPath);
                }
                Require(img.Texts.Count > 0 && img.Geometry.Count > 0, "Sample must produce text and geometry.");
                // Every text kept after reprocessing must score at least .6 and contain a letter
                // or digit.
                Require(img.Texts.All(t => t.Score >= .6 && t.Text.Any(char.IsLetterOrDigit)), "Weak punctuation must remain review markers only.");
            }
            // For example, sample.json becomes sample.verified.json in the same folder.
            var output = Path.ChangeExtension(path, "verified.json");
            File.WriteAllText(output, JsonConvert.SerializeObject(old, Formatting.Indented));
            Console.WriteLine("Sample reprocessing passed: " + output);
            return 0;
        }

        private static void Require(bool condition, string description)
        {
            if (!condition)
            {
                throw new InvalidOperationException(description);
            }
        }
    }
}
