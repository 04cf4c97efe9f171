/*
 * Walks one page's content stream, and the form XObjects it draws, to find every image XObject
 * together with the matrix in force when it is drawn. It also flags content that must stay with
 * native import. Walk keeps its own stack of matrix and clip flag for q and Q, while all nested
 * calls share one instance's lists, flags and operation counter, so one reader serves one page.
 * PagePoint and PixelTransform turn PDF points into millimetres on the displayed page. Decode
 * turns an image dictionary into a 24-bit bitmap for the filter, colour and bit-depth combinations
 * it accepts.
 */
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace Calsatix.PdfInfo
{
    internal sealed class RasterPdfReader
    {
        /// <summary>
        /// Placements in the order their Do operators occur, including those inside forms; each
        /// keeps the image dictionary and the matrix that maps the image's unit square to page
        /// space.
        /// </summary>
        internal readonly List<RasterPlacement> Images = new List<RasterPlacement>();
        internal readonly List<string> Warnings = new List<string>();
        /// <summary>
        /// Set when text, stroked or filled paths or shadings are painted, which lets the caller
        /// tell mixed pages from pure raster ones.
        /// </summary>
        internal bool NativeContent;
        /// <summary>
        /// Set by inline images, images drawn under a clip, images reaching outside a form's /BBox,
        /// or a read failure; nothing here ever clears it.
        /// </summary>
        internal bool UnsafeContent;
        /// <summary>
        /// Counts operators across every nested Walk of this instance, so the one-million limit
        /// applies to the whole page, not to each form separately.
        /// </summary>
        private int operations;

        internal void Read(PdfPage page)
        {
            // Starts with the identity matrix, the page's own resources, no clip and an empty set
            // of forms being walked.
            Walk(ContentReader.ReadContent(page), page.Elements.GetDictionary("/Resources"), new[] { 1.0, 0, 0, 1, 0, 0 }, new HashSet<PdfDictionary>(), 0, false);
        }

        /// <summary>
        /// initial and initialClip carry the caller's state into a form; ctm and clip are local
        /// copies, so the form's q, Q and cm changes do not leak back to the caller.
        /// </summary>
        private void Walk(CSequence sequence, PdfDictionary resources, double[] initial, HashSet<PdfDictionary> ancestors, int depth, bool initialClip)
        {
            // Depth 0 is the page itself, so at most 16 levels of nested forms are walked.
            if (depth > 16) throw new InvalidDataException("PDF 嵌套层次超过处理上限。");
            var stack = new Stack<double[]>();
            var clips = new Stack<bool>();
            var ctm = initial;
            var clip = initialClip;
            foreach (CObject item in sequence)
            {
                if (++operations > 1000000) throw new InvalidDataException("PDF 内容过于复杂。");
                // Operands arrive inside their operator's Operands collection, so only operators
                // are acted on.
                if (!(item is COperator op)) continue;
                string name = op.Name;
                // Pushed arrays are never modified afterwards, because cm always builds a new
                // array, so Q restores exactly the earlier matrix.
                if (name == "q") { stack.Push(ctm); clips.Push(clip); }
                else if (name == "Q") { if (stack.Count == 0) throw new InvalidDataException("PDF 图形状态不完整。"); ctm = stack.Pop(); clip = clips.Pop(); }
                else if (name == "cm")
                {
                    if (op.Operands.Count != 6) throw new InvalidDataException("PDF 变换矩阵无效。");
                    var next = new double[6];
                    for (int i = 0; i < 6; i++) next[i] = Number(op.Operands[i]);
                    // The cm operand is applied to a point before the existing matrix; for
                    // example, ctm [2,0,0,2,0,0] with cm [1,0,0,1,10,0] gives [2,0,0,2,20,0].
                    ctm = Multiply(ctm, next);
                }
                else if (name == "W" || name == "W*") clip = true;
                else if (name == "BI" || name == "ID" || name == "EI") { UnsafeContent = true; Warnings.Add("内联图片暂交给 CAD 原生导入。"); }
                else if (name == "Do" && resources != null && op.Operands.Count == 1)
                {
                    var xobjects = resources.Elements.GetDictionary("/XObject");
                    var resource = op.Operands[0].ToString();
                    // Adds the leading slash when the operand's text lacks it, so the name matches
                    // the dictionary keys.
                    if (!resource.StartsWith("/", StringComparison.Ordinal)) resource = "/" + resource;
                    var xobject = xobjects == null ? null : xobjects.Elements.GetDictionary(resource);
                    if (xobject == null) continue;
                    var subtype = xobject.Elements.GetName("/Subtype");
                    if (subtype == "/Image")
                    {
                        if (clip) { UnsafeContent = true; Warnings.Add("存在自定义裁剪图片，保留原生导入以防越界。"); }
                        Images.Add(new RasterPlacement { Image = xobject, Matrix = ctm });
                    }
                    else if (subtype == "/Form")
                    {
                        // ancestors holds only the forms on the current recursion path, and each
                        // is removed after its walk. A form reused by sibling Do operators is
                        // therefore walked each time, while a form reached again through its own
                        // content throws.
                        if (!ancestors.Add(xobject)) throw new InvalidDataException("PDF 表单循环引用。");
                        var matrix = new[] { 1.0, 0, 0, 1, 0, 0 };
                        var matrixArray = xobject.Elements.GetArray("/Matrix");
                        // A /Matrix that does not have six entries is ignored, and the identity is
                        // kept.
                        if (matrixArray != null && matrixArray.Elements.Count == 6) for (int i = 0; i < 6; i++) matrix[i] = matrixArray.Elements.GetReal(i);
                        var childTransform = Multiply(ctm, matrix);
                        int imagesBeforeChild = Images.Count;
                        // A form without its own /Resources uses those of its caller.
                        var childResources = xobject.Elements.GetDictionary("/Resources") ?? resources;
                        Walk(ContentReader.ReadContent(xobject.Stream.UnfilteredValue), childResources, childTransform, ancestors, depth + 1, clip);
                        // Only the images added by this form and its children are checked. Each
                        // one's unit-square corners are mapped back into form space and compared
                        // with the /BBox.
                        if (Images.Count > imagesBeforeChild && xobject.Elements.ContainsKey("/BBox"))
                        {
                            var bbox = xobject.Elements.GetRectangle("/BBox");
                            double det = childTransform[0] * childTransform[3] - childTransform[1] * childTransform[2];
                            bool outside = false;
                            foreach (var placement in Images.Skip(imagesBeforeChild))
                            {
                                for (int dx = 0; dx < 2; dx++) for (int dy = 0; dy < 2; dy++)
                                    {
                                        // Corner (dx,dy) of the unit square goes through the
                                        // placement matrix into page space, then the form's
                                        // translation is removed before the 2x2 part is inverted.
                                        double x = placement.Matrix[0] * dx + placement.Matrix[2] * dy + placement.Matrix[4] - childTransform[4];
                                        double y = placement.Matrix[1] * dx + placement.Matrix[3] * dy + placement.Matrix[5] - childTransform[5];
                                        // Inverse of the 2x2 part; for example, childTransform
                                        // [2,0,0,2,10,10] and page point (30,50) give x=20, y=40
                                        // and form point (10,20).
                                        double px = (childTransform[3] * x - childTransform[2] * y) / det;
                                        double py = (-childTransform[1] * x + childTransform[0] * y) / det;
                                        // A tolerance of 0.01 units absorbs rounding; a singular
                                        // transform is flagged outright.
                                        if (Math.Abs(det) < 1e-12 || px < bbox.X1 - 0.01 || px > bbox.X2 + 0.01 || py < bbox.Y1 - 0.01 || py > bbox.Y2 + 0.01) outside = true;
                                    }
                            }
                            if (outside) { UnsafeContent = true; Warnings.Add("表单边界裁剪了图片，改用原生导入以保持外观。"); }
                        }
                        ancestors.Remove(xobject);
                    }
                }
                else if (name == "Tj" || name == "TJ" || name == "'" || name == "\"" || name == "S" || name == "s" || name == "f" || name == "F" || name == "f*" || name == "B" || name == "B*" || name == "b" || name == "b*" || name == "sh")
                    NativeContent = true;
            }
        }

        private static double Number(CObject value)
        {
            // Operand text is parsed with the invariant culture; text that is not a number makes
            // double.Parse throw.
            double result = double.Parse(value.ToString(), CultureInfo.InvariantCulture);
            if (double.IsNaN(result) || double.IsInfinity(result)) throw new InvalidDataException("PDF 坐标无效。");
            return result;
        }

        /// <summary>
        /// Matrices use the PDF [a b c d e f] layout; the result maps a point through q first and
        /// then through p.
        /// </summary>
        internal static double[] Multiply(double[] p, double[] q) => new[]
        {
            p[0]*q[0]+p[2]*q[1], p[1]*q[0]+p[3]*q[1],
            p[0]*q[2]+p[2]*q[3], p[1]*q[2]+p[3]*q[3],
            p[0]*q[4]+p[2]*q[5]+p[4], p[1]*q[4]+p[3]*q[5]+p[5]
        };

        /// <summary>
        /// Returns a matrix in the same layout that maps bitmap pixel (column, row) to page
        /// millimetres, with row 0 at the image top, which is unit-square y = 1. For example,
        /// matrix [720,0,0,360,72,72] and 1000x500 pixels on an unrotated page at origin 0 give
        /// origin (25.4,152.4), right (279.4,152.4) and bottom (25.4,25.4), hence
        /// [0.254,0,0,-0.254,25.4,152.4].
        /// </summary>
        internal static double[] PixelTransform(PdfPage page, double[] matrix, int width, int height)
        {
            var origin = PagePoint(page, matrix[2] + matrix[4], matrix[3] + matrix[5]);
            var right = PagePoint(page, matrix[0] + matrix[2] + matrix[4], matrix[1] + matrix[3] + matrix[5]);
            var bottom = PagePoint(page, matrix[4], matrix[5]);
            return new[] { (right[0] - origin[0]) / width, (right[1] - origin[1]) / width, (bottom[0] - origin[0]) / height, (bottom[1] - origin[1]) / height, origin[0], origin[1] };
        }

        /// <summary>
        /// Shifts the point to the CropBox origin, rotates it by /Rotate into the displayed page
        /// and converts points to millimetres at 72 points per inch, scaled by /UserUnit; for
        /// example, 72 points at UserUnit 1 give 25.4 mm.
        /// </summary>
        internal static double[] PagePoint(PdfPage page, double x, double y)
        {
            var box = page.CropBox;
            x -= box.X1; y -= box.Y1;
            double px = x, py = y;
            // Turns negative rotations such as -90 into 270; angles that are not multiples of 90
            // leave the point unrotated.
            switch (((page.Rotate % 360) + 360) % 360)
            {
                case 90: px = y; py = box.Width - x; break;
                case 180: px = box.Width - x; py = box.Height - y; break;
                case 270: px = box.Height - y; py = x; break;
            }
            double userUnit = page.Elements.ContainsKey("/UserUnit") ? page.Elements.GetReal("/UserUnit") : 1;
            if (userUnit <= 0 || userUnit > 10000) throw new InvalidDataException("PDF 页面单位无效。");
            return new[] { px * 25.4 / 72 * userUnit, py * 25.4 / 72 * userUnit };
        }

        internal static Bitmap Decode(PdfDictionary image)
        {
            int width = image.Elements.GetInteger("/Width"), height = image.Elements.GetInteger("/Height");
            // The cast to long keeps width times height from overflowing before it is compared
            // with 24 million pixels.
            if (width < 1 || height < 1 || (long)width * height > 24000000L) throw new InvalidDataException("单张图片超过 2400 万像素，需先裁分后处理。");
            if (image.Elements.ContainsKey("/SMask") || image.Elements.ContainsKey("/Mask") || image.Elements.GetBoolean("/ImageMask")) throw new NotSupportedException("带透明遮罩的图片暂交给 CAD 原生导入。");
            string filter = Convert.ToString(image.Elements["/Filter"]);
            // JPEG data is decoded by GDI+ and copied into a new Bitmap, because a Bitmap made
            // from a stream needs that stream for its whole lifetime and this stream is disposed
            // here. The colour and bit-depth checks below are not applied on this path.
            if (filter == "/DCTDecode") { using (var input = new MemoryStream(image.Stream.Value)) using (var raw = new Bitmap(input)) return new Bitmap(raw); }
            // Apart from JPEG, only unfiltered or Flate data is accepted.
            if (!string.IsNullOrEmpty(filter) && filter != "/FlateDecode") throw new NotSupportedException("暂不支持的图片压缩：" + filter + "。保留原生导入。");
            int channels = 0;
            var color = Resolve(image.Elements["/ColorSpace"]);
            var name = Convert.ToString(color);
            if (name == "/DeviceGray") channels = 1; else if (name == "/DeviceRGB") channels = 3; else if (name == "/DeviceCMYK") channels = 4;
            // An ICCBased space takes its channel count from /N of its profile stream, so N=3 is
            // then treated like DeviceRGB.
            if (color is PdfArray arr && arr.Elements.Count > 1 && Convert.ToString(arr.Elements[0]) == "/ICCBased")
                channels = (Resolve(arr.Elements[1]) as PdfDictionary)?.Elements.GetInteger("/N") ?? 0;
            int bits = image.Elements.GetInteger("/BitsPerComponent");
            // Accepted combinations are 8 bits with 1, 3 or 4 channels, or 1 bit with a single
            // channel.
            if ((!(channels == 1 || channels == 3 || channels == 4)) || (bits != 8 && !(bits == 1 && channels == 1))) throw new NotSupportedException("暂不支持的图片颜色/位深格式，保留原生导入。");
            var data = image.Stream.UnfilteredValue;
            // Rows are padded to whole bytes; for example, a 10-pixel 1-bit row needs (10+7)/8 = 2
            // bytes. checked turns an overflow into an exception.
            int rowBytes = checked((width * channels * bits + 7) / 8);
            // The data must be exactly rowBytes per row, so data that carries extra bytes in each
            // row fails here.
            if (data.Length != checked(rowBytes * height)) throw new InvalidDataException("图片解码后的长度不符合尺寸（可能含未支持的预测编码）。");
            var decode = image.Elements.GetArray("/Decode");
            var output = new Bitmap(width, height, PixelFormat.Format24bppRgb);
            var bitmapData = output.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
            try
            {
                // One buffer is reused for every row; the stride bytes past width*3 are never
                // written and stay zero.
                var row = new byte[bitmapData.Stride];
                for (int y = 0; y < height; y++)
                {
                    for (int x = 0; x < width; x++)
                    {
                        var value = new double[channels];
                        for (int c = 0; c < channels; c++)
                        {
                            // 1-bit samples are 0 or 1, read from the most significant bit first;
                            // 8-bit samples are scaled into 0..1.
                            double raw = bits == 1 ? (data[y * rowBytes + x / 8] >> (7 - x % 8)) & 1 : data[y * rowBytes + x * channels + c] / 255.0;
                            // /Decode maps each component linearly onto its pair of values; for
                            // example, [1 0] on a gray image turns 0 into 1, inverting it. The
                            // result is then clamped to [0,1].
                            if (decode != null && decode.Elements.Count == channels * 2) raw = decode.Elements.GetReal(c * 2) + raw * (decode.Elements.GetReal(c * 2 + 1) - decode.Elements.GetReal(c * 2));
                            value[c] = Math.Max(0, Math.Min(1, raw));
                        }
                        double red, green, blue;
                        if (channels == 1) red = green = blue = value[0];
                        else if (channels == 3) { red = value[0]; green = value[1]; blue = value[2]; }
                        else { red = (1 - value[0]) * (1 - value[3]); green = (1 - value[1]) * (1 - value[3]); blue = (1 - value[2]) * (1 - value[3]); }
                        // Format24bppRgb stores each pixel as blue, green, red.
                        row[x * 3] = (byte)(blue * 255); row[x * 3 + 1] = (byte)(green * 255); row[x * 3 + 2] = (byte)(red * 255);
                    }
                    Marshal.Copy(row, 0, IntPtr.Add(bitmapData.Scan0, y * bitmapData.Stride), row.Length);
                }
            }
            catch { output.UnlockBits(bitmapData); output.Dispose(); throw; }
            output.UnlockBits(bitmapData);
            return output;
        }

        /// <summary>
        /// Follows one indirect reference; direct objects pass through unchanged.
        /// </summary>
        private static PdfItem Resolve(PdfItem value) => value is PdfReference reference ? reference.Value : value;
    }
}
