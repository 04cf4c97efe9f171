/*
 * Handles one image-recognition request from start to finish. It reads a JSON request, hashes the
 * PDF and classifies the chosen page with RasterPdfReader. For pure raster pages it decodes each
 * image, saves it as PNG, optionally runs OCR and line tracing, draws a review preview and finally
 * writes result.json. Progress is reported by overwriting progress.txt in the output folder.
 * Failures in page analysis or in any image downgrade the page to "unsupported" with a warning,
 * while an invalid request or page number throws.
 */
using Calsatix.Pdf;
using Newtonsoft.Json;
using PdfSharp.Pdf.IO;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Calsatix.PdfInfo
{
    internal static class RasterPipeline
    {
        internal static int Run(string requestPath)
        {
            var request = JsonConvert.DeserializeObject<PdfRasterRequest>(File.ReadAllText(requestPath, Encoding.UTF8));
            // Protocol must be exactly 1 and the PDF must exist before any output is created.
            if (request == null || request.Protocol != 1 || !File.Exists(request.PdfPath) || string.IsNullOrWhiteSpace(request.OutputDirectory)) throw new InvalidDataException("图片识别请求无效。");
            string output = Path.GetFullPath(request.OutputDirectory);
            Directory.CreateDirectory(output);
            // Each call replaces the whole file, so progress.txt only ever holds the latest step.
            Action<string> progress = s => File.WriteAllText(Path.Combine(output, "progress.txt"), s, Encoding.UTF8);
            var result = new PdfRasterResult { Page = request.Page };
            // The hash covers the raw file bytes and is stored as uppercase hex with the dashes
            // removed.
            using (var sha = SHA256.Create()) using (var stream = File.OpenRead(request.PdfPath)) result.SourceHash = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
            using (var document = PdfReader.Open(request.PdfPath, PdfDocumentOpenMode.Import))
            {
                // The request numbers pages from 1.
                if (request.Page < 1 || request.Page > document.PageCount) throw new InvalidDataException("PDF 页码无效。");
                var page = document.Pages[request.Page - 1];
                // A page without /CropBox is cropped to its /MediaBox; PagePoint and
                // PixelTransform read the box set here.
                if (page.CropBox.IsEmpty) page.CropBox = page.MediaBox;
                var box = page.CropBox;
                // Both CropBox corners go through PagePoint and the absolute differences give the
                // displayed size, so width and height swap at 90 or 270 degrees; for example, a
                // 595x842 point page rotated 90 gives about 297 by 210 mm.
                var p0 = RasterPdfReader.PagePoint(page, box.X1, box.Y1);
                var p1 = RasterPdfReader.PagePoint(page, box.X2, box.Y2);
                result.WidthMm = Math.Abs(p1[0] - p0[0]); result.HeightMm = Math.Abs(p1[1] - p0[1]);
                var reader = new RasterPdfReader();
                try { reader.Read(page); }
                catch (Exception ex) { reader.UnsafeContent = true; reader.Warnings.Add("页面分析不完整，改用 CAD 原生导入：" + ex.Message); }
                result.Warnings.AddRange(reader.Warnings);
                // Unsupported takes precedence, then no images means vector, then any native
                // content means mixed, and otherwise the page is raster.
                result.Kind = reader.UnsafeContent ? "unsupported" : reader.Images.Count == 0 ? "vector" : reader.NativeContent ? "mixed" : "raster";
                if (request.VectorTextOcr && !request.AnalyzeOnly)
                {
                    // This overrides whatever kind was found, including unsupported.
                    result.Kind = "vector-text";
                    VectorPdfTextPipeline.Process(request, result, progress);
                }
                else if (result.Kind == "mixed") { result.Warnings.Add("本页同时包含原生文字/图形和图片，使用 CAD 原生导入并保留位图，避免重复 OCR 或错位。"); }
                else if (result.Kind == "raster" && !request.AnalyzeOnly)
                {
                    bool ocrReady = false;
                    RasterOcrSession session = null;
                    try
                    {
                        // If the OCR session cannot be opened, its message becomes a warning and
                        // the images are still extracted without OCR.
                        if (request.Ocr) { progress("正在启动本地 Umi-OCR"); try { session = RasterOcrSession.Open(request); ocrReady = true; } catch (Exception ex) { result.Warnings.Add(ex.Message); } }
                        else result.Warnings.Add("未启用文字识别，仅保留原图；为避免文字笔画被转成线路，未自动矢量化。");
                        int count = 0;
                        foreach (var placement in reader.Images)
                        {
                            progress("提取第 " + (++count) + " 张原始图片");
                            try
                            {
                                using (var bitmap = RasterPdfReader.Decode(placement.Image))
                                {
                                    var image = new PdfRasterImage { Id = "image-" + count, Width = bitmap.Width, Height = bitmap.Height, Transform = RasterPdfReader.PixelTransform(page, placement.Matrix, bitmap.Width, bitmap.Height) };
                                    // Checked before anything is saved for this image.
                                    if (!WithinPage(image, result)) throw new NotSupportedException("图片超出页面裁剪范围，暂使用原生导入以保持版面。");
                                    double determinant = image.Transform[0] * image.Transform[3] - image.Transform[1] * image.Transform[2];
                                    double skew = image.Transform[0] * image.Transform[2] + image.Transform[1] * image.Transform[3];
                                    // Pixel rows run downwards while page millimetres run upwards,
                                    // so an unmirrored image has a negative determinant. Skew is
                                    // the dot product of the two pixel axes and is zero when they
                                    // are perpendicular; for example, [0.254,0,0,-0.254,...] gives
                                    // determinant -0.0645 and skew 0.
                                    if (determinant >= 0 || Math.Abs(skew) > 1e-6) throw new NotSupportedException("镜像或倾斜图片暂使用原生导入。");
                                    image.OriginalPath = Path.Combine(output, "page-" + request.Page + "-" + image.Id + ".png");
                                    bitmap.Save(image.OriginalPath, ImageFormat.Png);
                                    if (ocrReady)
                                    {
                                        try { image.Texts = RasterOcr.Recognize(bitmap, request, progress, session.Recognize); image.OcrCompleted = true; }
                                        catch (Exception ex) { result.Warnings.Add("图片 " + count + " 识别未完成：" + ex.Message); }
                                    }
                                    if (image.OcrCompleted && image.Texts.Count == 0) result.Warnings.Add("图片 " + count + " 未识别到文字；未自动矢量化，请先核对清晰度和 OCR 模型。");
                                    // Runs even without OCR, so the text filtering and the review
                                    // count are always filled in.
                                    CompleteImage(bitmap, image, request, progress);
                                    image.PreviewPath = Path.Combine(output, "page-" + request.Page + "-" + image.Id + "-preview.png");
                                    Preview(bitmap, image, image.PreviewPath);
                                    result.Images.Add(image);
                                }
                            }
                            catch (Exception ex) { result.Kind = "unsupported"; result.Images.Clear(); result.Warnings.Add(ex.Message); break; }
                        }
                        if (result.Images.Count > 0 && request.Vectorize) result.Warnings.Add("线路未自动补断口或推断电气连接；彩色批注、未识别符号和文字遮挡处请对照原图复核。");
                    }
                    finally { if (session != null) session.Dispose(); }
                }
            }
            // The JSON goes to a temporary file that is then swapped in, so result.json holds
            // either the previous result or the complete new one. File.Replace needs an existing
            // target, so Move is used otherwise.
            string temp = Path.Combine(output, "result.json.tmp"), target = Path.Combine(output, "result.json");
            File.WriteAllText(temp, JsonConvert.SerializeObject(result, Formatting.Indented), new UTF8Encoding(false));
            if (File.Exists(target)) File.Replace(temp, target, null); else File.Move(temp, target);
            progress("处理完成");
            // The result path is printed to standard output, and 0 is returned whenever no
            // exception escapes.
            Console.WriteLine(target);
            return 0;
        }

        /// <summary>
        /// Maps the four pixel corners through the image transform and requires each one to lie
        /// within the page size, allowing 0.02 mm of tolerance.
        /// </summary>
        private static bool WithinPage(PdfRasterImage image, PdfRasterResult result)
        {
            var t = image.Transform;
            var corners = new[] { new[] { 0.0, 0 }, new[] { (double)image.Width, 0 }, new[] { 0.0, image.Height }, new[] { (double)image.Width, image.Height } };
            foreach (var c in corners)
            {
                double x = t[0] * c[0] + t[2] * c[1] + t[4], y = t[1] * c[0] + t[3] * c[1] + t[5];
                if (x < -0.02 || y < -0.02 || x > result.WidthMm + 0.02 || y > result.HeightMm + 0.02) return false;
            }
            return true;
        }

        /// <summary>
        /// Texts scoring below 0.6, or with no letter or digit, are moved out as uncertain areas.
        /// Tracing uses the remaining texts before they are grouped, needs completed OCR with at
        /// least one text, and raises the minimum line length to 3 pixels if it is lower. Paragraph
        /// grouping happens afterwards, and ReviewCount adds the flagged texts to the uncertain
        /// areas.
        /// </summary>
        internal static void CompleteImage(Bitmap bitmap, PdfRasterImage image, PdfRasterRequest request, Action<string> progress)
        {
            foreach (var text in image.Texts) if (text.Score < 0.6 || !text.Text.Any(char.IsLetterOrDigit)) image.UncertainAreas.Add(text.Box);
            image.Texts = image.Texts.Where(t => t.Score >= 0.6 && t.Text.Any(char.IsLetterOrDigit)).ToList();
            if (request.Vectorize && image.OcrCompleted && image.Texts.Count > 0) { progress("提取主要线路中心线"); image.Geometry = RasterVectorizer.Trace(bitmap, image.Texts, Math.Max(3, request.MinimumLinePixels), progress); }
            image.Texts = RasterOcr.GroupParagraphs(image.Texts);
            image.ReviewCount = image.Texts.Count(t => t.Review) + image.UncertainAreas.Count;
        }

        /// <summary>
        /// Draws on a copy so the source bitmap is left unchanged: traced geometry in blue, text
        /// boxes in green or in red when marked for review, and uncertain areas in red. Each box
        /// holds four corner pairs in pixel coordinates.
        /// </summary>
        internal static void Preview(Bitmap source, PdfRasterImage image, string path)
        {
            using (var preview = new Bitmap(source))
            using (var graphics = Graphics.FromImage(preview))
            using (var linePen = new Pen(Color.DodgerBlue, 1))
            using (var textPen = new Pen(Color.ForestGreen, 1))
            using (var reviewPen = new Pen(Color.Red, 2))
            {
                foreach (var item in image.Geometry)
                {
                    // A circle keeps its centre in the first point pair; all other geometry is
                    // drawn as a polyline through consecutive x,y pairs.
                    if (item.Kind == "circle") graphics.DrawEllipse(linePen, (float)(item.Points[0] - item.Radius), (float)(item.Points[1] - item.Radius), (float)item.Radius * 2, (float)item.Radius * 2);
                    else for (int i = 2; i < item.Points.Length; i += 2) graphics.DrawLine(linePen, (float)item.Points[i - 2], (float)item.Points[i - 1], (float)item.Points[i], (float)item.Points[i + 1]);
                }
                foreach (var text in image.Texts)
                {
                    var points = Enumerable.Range(0, 4).Select(i => new PointF((float)text.Box[i * 2], (float)text.Box[i * 2 + 1])).ToArray();
                    graphics.DrawPolygon(text.Review ? reviewPen : textPen, points);
                }
                foreach (var area in image.UncertainAreas) graphics.DrawPolygon(reviewPen, Enumerable.Range(0, 4).Select(i => new PointF((float)area[i * 2], (float)area[i * 2 + 1])).ToArray());
                preview.Save(path, ImageFormat.Png);
            }
        }
    }
}
