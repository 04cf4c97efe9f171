/*
 * Finds the text on a vector page, where text drawn as outlines cannot be imported as text, by
 * rendering the page with PDFium and running the same OCR as the raster job. The page is rendered
 * at RenderDpi tile by tile, each tile at most RenderTileSize pixels square and drawn straight into
 * a 24-bit bitmap. Tiles overlap, laid out by RasterOcr.TileStarts as Recognize's are, so a text
 * cut by one tile's edge is read whole in a neighbour; one too long for that is kept as the pieces
 * the tiles read. The page becomes one PdfRasterImage whose Transform maps page pixels to page
 * millimetres; its texts are filtered and grouped as CompleteImage does, without tracing, since
 * the page's lines are vectors already.
 */
using Calsatix.Pdf;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace Calsatix.PdfInfo
{
    internal static class VectorPdfTextPipeline
    {
        [DllImport("pdfium")] static extern void FPDF_InitLibrary();
        [DllImport("pdfium")] static extern IntPtr FPDF_LoadDocument(string path, string password);
        [DllImport("pdfium")] static extern void FPDF_CloseDocument(IntPtr document);
        [DllImport("pdfium")] static extern IntPtr FPDF_LoadPage(IntPtr document, int index);
        [DllImport("pdfium")] static extern void FPDF_ClosePage(IntPtr page);
        [DllImport("pdfium")] static extern IntPtr FPDFBitmap_CreateEx(int width, int height, int format, IntPtr scan0, int stride);
        [DllImport("pdfium")] static extern bool FPDFBitmap_FillRect(IntPtr bitmap, int left, int top, int width, int height, uint color);
        [DllImport("pdfium")] static extern void FPDF_RenderPageBitmap(IntPtr bitmap, IntPtr page, int x, int y, int width, int height, int rotate, int flags);
        [DllImport("pdfium")] static extern void FPDFBitmap_Destroy(IntPtr bitmap);

        internal static void Process(PdfRasterRequest request, PdfRasterResult result, Action<string> progress)
        {
            // The page's pixel size follows the displayed size in millimetres, so the Transform
            // has the layout of RasterPdfReader.PixelTransform: row 0 is the top of the page.
            int width = (int)Math.Round(result.WidthMm / 25.4 * request.RenderDpi), height = (int)Math.Round(result.HeightMm / 25.4 * request.RenderDpi);
            var image = new PdfRasterImage { Id = "page-" + request.Page, Width = width, Height = height, Transform = new[] { result.WidthMm / width, 0, 0, -result.HeightMm / height, 0, result.HeightMm } };
            RasterOcrSession session = null;
            IntPtr document = IntPtr.Zero, page = IntPtr.Zero;
            try
            {
                // If the OCR session cannot be opened, its message becomes a warning and the page
                // is not recognised.
                progress("正在启动本地 Umi-OCR");
                try { session = RasterOcrSession.Open(request); } catch (Exception ex) { result.Warnings.Add(ex.Message); }
                if (session != null)
                {
                    FPDF_InitLibrary();
                    document = FPDF_LoadDocument(request.PdfPath, null);
                    if (document != IntPtr.Zero) page = FPDF_LoadPage(document, request.Page - 1);
                    if (page == IntPtr.Zero) throw new InvalidDataException("PDFium 无法打开此页。");
                    // A tile is no larger than Recognize's own (TileSize within 600 to 1800), so
                    // Recognize reads it in one piece and every tile edge is judged below. Tiles
                    // overlap by half, so a text up to half a tile long lies whole in one of them.
                    int size = Math.Min(Math.Max(200, request.RenderTileSize), Math.Max(600, Math.Min(1800, request.TileSize)));
                    int overlap = size / 2;
                    var xs = RasterOcr.TileStarts(width, size, overlap);
                    var ys = RasterOcr.TileStarts(height, size, overlap); int count = 0;
                    foreach (int y in ys) foreach (int x in xs)
                    {
                        progress("渲染并识别页面分块 " + (++count) + "/" + xs.Count * ys.Count);
                        int tileWidth = Math.Min(size, width - x), tileHeight = Math.Min(size, height - y);
                        using (var tile = Render(page, x, y, tileWidth, tileHeight, width, height))
                        foreach (var text in RasterOcr.Recognize(tile, request, s => { }, session.Recognize))
                        {
                            for (int p = 0; p < 8; p += 2) { text.Box[p] += x; text.Box[p + 1] += y; }
                            // A text that comes within its own height of an edge bordering another
                            // tile may be cut there, even between two words, so it is left to the
                            // neighbour when it is short enough for that neighbour to see it whole;
                            // a longer one is kept, since no tile sees it whole. Edges on the page
                            // border drop nothing.
                            double textHeight = RasterOcr.MaxY(text) - RasterOcr.MinY(text);
                            if (RasterOcr.MaxX(text) - RasterOcr.MinX(text) < overlap - 2 * textHeight && (x > 0 && RasterOcr.MinX(text) < x + textHeight || x + tileWidth < width && RasterOcr.MaxX(text) > x + tileWidth - textHeight)
                                || textHeight < overlap - 2 * textHeight && (y > 0 && RasterOcr.MinY(text) < y + textHeight || y + tileHeight < height && RasterOcr.MaxY(text) > y + tileHeight - textHeight)) continue;
                            RasterOcr.AddUnique(image.Texts, text);
                        }
                    }
                    image.OcrCompleted = true;
                }
            }
            catch (Exception ex) { result.Warnings.Add("页面文字识别未完成：" + ex.Message); }
            finally
            {
                if (page != IntPtr.Zero) FPDF_ClosePage(page);
                if (document != IntPtr.Zero) FPDF_CloseDocument(document);
                if (session != null) session.Dispose();
            }
            if (image.OcrCompleted && image.Texts.Count == 0) result.Warnings.Add("第 " + request.Page + " 页未识别到文字；请先核对渲染分辨率和 OCR 模型。");
            image.Texts = image.Texts.OrderBy(RasterOcr.MinY).ThenBy(RasterOcr.MinX).ToList();
            // Vectorize false keeps CompleteImage from tracing, so it needs no bitmap.
            RasterPipeline.CompleteImage(null, image, new PdfRasterRequest { Vectorize = false }, progress);
            result.Images.Add(image);
        }

        /// <summary>
        /// Renders the part of the page at pixel (x, y) of the given size: PDFium draws the whole
        /// page, shifted by the tile's negative offset, into the bitmap's own memory. Format 2 is
        /// PDFium's 24-bit BGR, the byte order of Format24bppRgb.
        /// </summary>
        static Bitmap Render(IntPtr page, int x, int y, int width, int height, int pageWidth, int pageHeight)
        {
            var bitmap = new Bitmap(width, height, PixelFormat.Format24bppRgb);
            var data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
            IntPtr target = IntPtr.Zero;
            try
            {
                target = FPDFBitmap_CreateEx(width, height, 2, data.Scan0, data.Stride);
                if (target == IntPtr.Zero) throw new OutOfMemoryException("PDFium 无法创建页面分块。");
                FPDFBitmap_FillRect(target, 0, 0, width, height, 0xFFFFFFFF);
                FPDF_RenderPageBitmap(target, page, -x, -y, pageWidth, pageHeight, 0, 0);
            }
            catch { bitmap.UnlockBits(data); bitmap.Dispose(); throw; }
            finally { if (target != IntPtr.Zero) FPDFBitmap_Destroy(target); }
            bitmap.UnlockBits(data);
            return bitmap;
        }
    }
}
