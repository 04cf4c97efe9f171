/*
 * Converts a bitmap into line, polyline and circle geometry in pixel coordinates. Trace thresholds
 * dark grey pixels into a flat ink array indexed y*width+x and erases ink under confident text
 * boxes. It then thins the remaining strokes to one-pixel centrelines and walks the skeleton. All
 * walks share one set of visited pixel-to-pixel edges, so each skeleton step is traced only once.
 * A walked path becomes a circle if it closes and fits one, otherwise it is simplified to a line
 * or polyline.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices;
using Calsatix.Pdf;

namespace Calsatix.PdfInfo
{
    internal static class RasterVectorizer
    {
        internal static List<PdfRasterGeometry> Trace(Bitmap bitmap, IList<PdfRasterText> texts, double minLength, Action<string> progress)
        {
            var width = bitmap.Width;
            var height = bitmap.Height;
            // Threshold leaves the one-pixel image border false, and every loop below stays inside
            // it, so the eight-neighbour index arithmetic never leaves the array.
            var ink = Threshold(bitmap);
            // Texts scoring below .75 keep their ink. The test !(Score < .75) also lets a NaN
            // score through.
            foreach (var text in texts.Where(t => !(t.Score < .75)))
            {
                // Scans the box's bounding rectangle grown by one pixel and clamped to the
                // interior, then clears only the pixels that Inside places in the quadrilateral.
                var x0 = Math.Max(1, (int)Math.Floor(RasterOcr.MinX(text)) - 1);
                var x1 = Math.Min(width - 2, (int)Math.Ceiling(RasterOcr.MaxX(text)) + 1);
                var y0 = Math.Max(1, (int)Math.Floor(RasterOcr.MinY(text)) - 1);
                var y1 = Math.Min(height - 2, (int)Math.Ceiling(RasterOcr.MaxY(text)) + 1);
                for (var y = y0; y <= y1; y += 1)
                {
                    for (var x = x0; x <= x1; x += 1)
                    {
                        if (Inside(text.Box, x, y)) { ink[y * width + x] = false; }
                    }
                }
            }

            // Only interior ink pixels can change during thinning, so they are listed once and
            // rescanned instead of the whole image.
            var candidates = new List<int>();
            for (var y = 1; y < height - 1; y += 1)
            {
                for (var x = 1; x < width - 1; x += 1)
                {
                    if (ink[y * width + x]) { candidates.Add(y * width + x); }
                }
            }
            var remove = new List<int>();
            // Zhang-Suen thinning: each iteration has two sub-passes that peel opposite sides. It
            // is capped at 80 iterations and stops once a whole iteration removes nothing.
            for (var iteration = 0; iteration < 80; iteration += 1)
            {
                var changed = 0;
                for (var pass = 0; pass < 2; pass += 1)
                {
                    remove.Clear();
                    foreach (var p in candidates)
                    {
                        if (!ink[p]) { continue; }
                        // p2 to p9 are the eight neighbours clockwise from north: N, NE, E, SE, S,
                        // SW, W, NW.
                        bool p2 = ink[p - width], p3 = ink[p - width + 1], p4 = ink[p + 1], p5 = ink[p + width + 1];
                        bool p6 = ink[p + width], p7 = ink[p + width - 1], p8 = ink[p - 1], p9 = ink[p - width - 1];
                        int neighbours = Bit(p2) + Bit(p3) + Bit(p4) + Bit(p5) + Bit(p6) + Bit(p7) + Bit(p8) + Bit(p9);
                        // Counts off-to-on changes around the ring p2 to p9 and back to p2.
                        // Exactly one change means the neighbours form a single run, so removing p
                        // cannot split the stroke. For example, ink only at N and S gives 2
                        // changes and p stays.
                        int transitions = Bit(!p2 && p3) + Bit(!p3 && p4) + Bit(!p4 && p5) + Bit(!p5 && p6) + Bit(!p6 && p7) + Bit(!p7 && p8) + Bit(!p8 && p9) + Bit(!p9 && p2);
                        // Fewer than 2 neighbours marks a stroke end and more than 6 an inner
                        // pixel; both are kept.
                        if (neighbours < 2 || neighbours > 6 || transitions != 1) { continue; }
                        // The first sub-pass removes a pixel only when one of N, E, S is empty and
                        // one of E, S, W is empty. The second sub-pass mirrors this on the
                        // opposite sides.
                        var keep = pass == 0 ? (p2 && p4 && p6) || (p4 && p6 && p8) : (p2 && p4 && p8) || (p2 && p6 && p8);
                        if (!keep) { remove.Add(p); }
                    }
                    // Removals are applied after the sub-pass so every test within it sees the
                    // same image. Removing at once would erode the stroke from one side.
                    foreach (var p in remove) { ink[p] = false; }
                    changed += remove.Count;
                }
                // Reports progress on iterations 1, 11, 21 and so on.
                if (iteration % 10 == 0) { progress("中心线提取 " + (iteration + 1)); }
                if (changed == 0) { break; }
            }
            candidates.RemoveAll(p => !ink[p]);
            var visited = new HashSet<long>();
            var output = new List<PdfRasterGeometry>();
            // Endpoints, junctions and isolated pixels start walks first so open strokes are
            // traced end to end. The second sweep finds only still-unvisited edges, which leaves
            // closed loops whose pixels all have two neighbours.
            foreach (var start in candidates.Where(p => Neighbours(p, ink, width).Count != 2))
            {
                WalkFrom(start, ink, width, visited, output, minLength);
            }
            foreach (var start in candidates)
            {
                WalkFrom(start, ink, width, visited, output, minLength);
            }
            return output;
        }

        private static int Bit(bool value)
        {
            return value ? 1 : 0;
        }

        internal static bool[] Threshold(Bitmap bitmap)
        {
            var width = bitmap.Width;
            var height = bitmap.Height;
            var ink = new bool[width * height];
            // The bitmap is locked as 24-bit, so each pixel is three bytes in blue, green, red
            // order. Rows are copied one at a time because Stride can include padding.
            var data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
            try
            {
                var row = new byte[Math.Abs(data.Stride)];
                for (var y = 1; y < height - 1; y += 1)
                {
                    Marshal.Copy(IntPtr.Add(data.Scan0, y * data.Stride), row, 0, row.Length);
                    for (var x = 1; x < width - 1; x += 1)
                    {
                        var b = (int)row[x * 3];
                        var g = (int)row[x * 3 + 1];
                        var r = (int)row[x * 3 + 2];
                        // Ink means dark and nearly grey: mean below 175 and channel spread below
                        // 45. For example, (100,100,100) is ink, but (200,0,0) is not because its
                        // spread is 200.
                        ink[y * width + x] = (r + g + b) / 3 < 175 && Math.Max(r, Math.Max(g, b)) - Math.Min(r, Math.Min(g, b)) < 45;
                    }
                }
            }
            finally
            {
                bitmap.UnlockBits(data);
            }
            return ink;
        }

        /// <summary>
        /// A point counts as inside or on the convex quadrilateral when the edge cross products
        /// never take both signs. Values within .01 of zero count as on an edge, and the corners
        /// may run in either direction.
        /// </summary>
        private static bool Inside(double[] box, int x, int y)
        {
            var positive = false;
            var negative = false;
            for (var i = 0; i < 4; i += 1)
            {
                var a = i * 2;
                var b = ((i + 1) % 4) * 2;
                var cross = (box[b] - box[a]) * (y - box[a + 1]) - (box[b + 1] - box[a + 1]) * (x - box[a]);
                if (cross > .01) { positive = true; }
                if (cross < -.01) { negative = true; }
            }
            return !(positive && negative);
        }

        private static List<int> Neighbours(int p, bool[] ink, int width)
        {
            var output = new List<int>(8);
            var dx = new[] { 0, 1, 1, 1, 0, -1, -1, -1 };
            var dy = new[] { -1, -1, 0, 1, 1, 1, 0, -1 };
            for (var i = 0; i < 8; i += 1)
            {
                var q = p + dy[i] * width + dx[i];
                // A diagonal counts only when both orthogonal pixels beside it are off, so a
                // staircase corner yields one path rather than a small triangle.
                if (q >= 0 && q < ink.Length && ink[q] && (dx[i] == 0 || dy[i] == 0 || !ink[p + dx[i]] && !ink[p + dy[i] * width])) { output.Add(q); }
            }
            return output;
        }

        private static long Edge(int a, int b)
        {
            // Builds an undirected key: Edge(7, 3) and Edge(3, 7) both give 3 << 32 | 7.
            return ((long)Math.Min(a, b)) << 32 | (uint)Math.Max(a, b);
        }

        private static void WalkFrom(int start, bool[] ink, int width, HashSet<long> visited, List<PdfRasterGeometry> output, double minimum)
        {
            foreach (var first in Neighbours(start, ink, width))
            {
                // Each skeleton edge belongs to one path, so the same path is not emitted again
                // from its other end.
                if (!visited.Add(Edge(start, first))) { continue; }
                var path = new List<PointF> { new PointF(start % width, start / width) };
                var previous = start;
                var current = first;
                for (var step = 0; step < 100000; step += 1)
                {
                    path.Add(new PointF(current % width, current / width));
                    // Returning to the start pixel closes the loop, and the start then appears at
                    // both ends of the path.
                    if (current == start) { break; }
                    var next = Neighbours(current, ink, width);
                    // The walk stops at an endpoint or junction. That pixel stays in the path and
                    // can start further walks through its other edges.
                    if (next.Count != 2) { break; }
                    var continuation = next[0] == previous ? next[1] : next[0];
                    if (!visited.Add(Edge(current, continuation))) { break; }
                    previous = current;
                    current = continuation;
                }
                double length = 0;
                for (var i = 1; i < path.Count; i += 1) { length += Distance(path[i - 1], path[i]); }
                if (length < minimum) { continue; }
                // A path counts as closed only when the walk returned to its start.
                var closed = path.Count > 3 && Distance(path[0], path[path.Count - 1]) < .1;
                PdfRasterGeometry circle;
                if (closed && TryCircle(path, out circle))
                {
                    output.Add(circle);
                }
                else
                {
                    // Points farther than .8 pixel from the simplified outline are kept.
                    var points = Simplify(path, .8);
                    if (points.Count >= 2)
                    {
                        output.Add(new PdfRasterGeometry { Kind = points.Count == 2 ? "line" : "polyline", Closed = closed, Points = points.SelectMany(p => new[] { (double)p.X, p.Y }).ToArray() });
                        // Throws once more than 100000 objects have been produced, aborting the
                        // whole trace.
                        if (output.Count > 100000) { throw new InvalidOperationException("矢量对象超过 10 万，请缩小处理区域。"); }
                    }
                }
            }
        }

        private static bool TryCircle(List<PointF> path, out PdfRasterGeometry circle)
        {
            circle = null;
            // Fewer than 20 points are too few for a circle.
            if (path.Count < 20) { return false; }
            var cx = path.Average(p => (double)p.X);
            var cy = path.Average(p => (double)p.Y);
            // Algebraic least-squares fit around the mean point: Cramer's rule solves [sxx sxy;
            // sxy syy]·(a,b) = (bx,by)/2, and (a,b) shifts the centre.
            double sxx = 0, sxy = 0, syy = 0, bx = 0, by = 0;
            foreach (var p in path)
            {
                var u = p.X - cx;
                var v = p.Y - cy;
                var w = u * u + v * v;
                sxx += u * u;
                sxy += u * v;
                syy += v * v;
                bx += u * w;
                by += v * w;
            }
            var denominator = sxx * syy - sxy * sxy;
            // A near-zero determinant means the points are collinear, so no centre exists.
            if (Math.Abs(denominator) < 1e-6) { return false; }
            cx = cx + (bx * syy - by * sxy) / (2 * denominator);
            cy = cy + (by * sxx - bx * sxy) / (2 * denominator);
            var radius = path.Average(p => Math.Sqrt((p.X - cx) * (p.X - cx) + (p.Y - cy) * (p.Y - cy)));
            // The mean radius must be at least 3, and every point must lie within .65 pixel of it;
            // otherwise the loop is kept as a polyline.
            if (radius < 3 || path.Any(p => Math.Abs(Math.Sqrt((p.X - cx) * (p.X - cx) + (p.Y - cy) * (p.Y - cy)) - radius) > .65)) { return false; }
            circle = new PdfRasterGeometry { Kind = "circle", Points = new[] { cx, cy }, Radius = radius, Closed = true };
            return true;
        }

        /// <summary>
        /// Ramer-Douglas-Peucker simplification using an explicit stack. For a closed path both
        /// ends are the same point, so distances are measured to that point and the farthest pixel
        /// is kept first.
        /// </summary>
        private static List<PointF> Simplify(List<PointF> path, double tolerance)
        {
            var keep = new bool[path.Count];
            keep[0] = keep[path.Count - 1] = true;
            var stack = new Stack<int[]>();
            stack.Push(new[] { 0, path.Count - 1 });
            while (stack.Count > 0)
            {
                var segment = stack.Pop();
                var max = -1.0;
                var index = -1;
                for (var i = segment[0] + 1; i < segment[1]; i += 1)
                {
                    var distance = SegmentDistance(path[i], path[segment[0]], path[segment[1]]);
                    if (distance > max) { max = distance; index = i; }
                }
                // With no interior point, or all of them within tolerance, the two endpoints alone
                // represent the segment.
                if (index < 0 || max <= tolerance) { continue; }
                keep[index] = true;
                stack.Push(new[] { segment[0], index });
                stack.Push(new[] { index, segment[1] });
            }
            return path.Where((p, i) => keep[i]).ToList();
        }

        private static double Distance(PointF a, PointF b)
        {
            var dx = a.X - b.X;
            var dy = a.Y - b.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        private static double SegmentDistance(PointF p, PointF a, PointF b)
        {
            var dx = b.X - a.X;
            var dy = b.Y - a.Y;
            var length = dx * dx + dy * dy;
            // t is the projection of p onto ab, clamped to [0,1]; a zero-length segment uses t =
            // 0. For example, p (1,1), a (0,0), b (2,0) gives t = .5, foot (1,0) and distance 1.
            var t = length < 1e-9 ? 0 : Math.Max(0, Math.Min(1, ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / length));
            return Distance(p, new PointF((float)(a.X + t * dx), (float)(a.Y + t * dy)));
        }
    }
}
