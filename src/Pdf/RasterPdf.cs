/*
 * Defines the request and result shapes for raster text recognition and the OCR steps behind them.
 * RasterOcr.Recognize cuts a bitmap into overlapping tiles, upscales each tile, sends it as PNG
 * through a caller-supplied transport, and maps the returned boxes back to image coordinates. It
 * drops boxes cut by inner tile edges that a neighbouring tile sees whole and merges duplicates;
 * GroupParagraphs can then join stacked long lines. RasterOcrSession.Recognize matches that
 * transport signature. It either exchanges line-delimited JSON with a RapidOCR-json child process
 * tied to a Windows job object or, when that executable is absent, posts to the local Umi-OCR HTTP
 * service. Both paths return JSON that Parse turns into text boxes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PdfSharp.Pdf;

namespace Calsatix.Pdf
{
    public sealed class PdfRasterRequest
    {
        public int Protocol = 1; public string PdfPath; public int Page = 1; public string OutputDirectory;
        public string OcrLanguage = "English"; public bool Vectorize = true; public bool Ocr = true; public bool AnalyzeOnly; public bool VectorTextOcr;
        /// <summary>
        /// TileSize is clamped to 600–1800 and OcrUpscale to 1–3 at use. Texts scoring below
        /// MinimumTextConfidence are flagged for review. An OcrLanguage other than the Chinese or
        /// Russian names in RasterOcrSession.Open falls back to English models.
        /// </summary>
        public int RenderDpi = 150; public int RenderTileSize = 1600; public int TileSize = 1200; public int OcrUpscale = 2; public double MinimumLinePixels = 12; public double MinimumTextConfidence = .85; public string UmiExecutable;
    }
    public sealed class PdfRasterResult
    {
        public int Protocol = 1; public string Kind; public double WidthMm; public double HeightMm; public int Page; public string SourceHash; public List<string> Warnings = new List<string>(); public List<PdfRasterImage> Images = new List<PdfRasterImage>();
    }
    public sealed class PdfRasterImage
    {
        public string Id; public string OriginalPath; public string PreviewPath; public int Width; public int Height; public double[] Transform; public bool OcrCompleted; public int ReviewCount;
        public List<PdfRasterText> Texts = new List<PdfRasterText>();
        public List<double[]> UncertainAreas = new List<double[]>();
        public List<PdfRasterGeometry> Geometry = new List<PdfRasterGeometry>();
    }
    /// <summary>
    /// Box holds four corner points as x,y pairs (8 values) in full-image pixels after Recognize.
    /// LineCount exceeds 1 only for paragraphs built by GroupParagraphs.
    /// </summary>
    public sealed class PdfRasterText { public string Text; public double Score; public double[] Box; public bool Review; public int LineCount = 1; }
    /// <summary>
    /// Points is a flat coordinate array; Closed and Radius qualify how Kind is drawn.
    /// </summary>
    public sealed class PdfRasterGeometry { public string Kind; public double[] Points; public bool Closed; public double Radius; }
}

namespace Calsatix.PdfInfo
{
    using Calsatix.Pdf;

    internal sealed class RasterPlacement { internal PdfDictionary Image; internal double[] Matrix; }

    internal static class RasterOcr
    {
        /// <summary>
        /// Every HTTP call goes to the loopback address, so the service must run on this machine.
        /// </summary>
        const string BaseUrl = "http://127.0.0.1:1224/api/ocr";

        /// <summary>
        /// Starts the Umi-OCR executable hidden when the service does not answer yet, then polls it
        /// every 500 ms up to 60 times (roughly 30 seconds plus probe time). If the service is
        /// already up, the executable is never checked.
        /// </summary>
        internal static void EnsureReady(string executable)
        {
            if (Ready()) return;
            if (string.IsNullOrEmpty(executable) || !File.Exists(executable))
                throw new FileNotFoundException("未找到 Umi-OCR，请将 Umi-OCR 复制到插件安装目录。原图已保留。");
            Process.Start(new ProcessStartInfo(executable, "--hide")
                { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Path.GetDirectoryName(executable) });
            for (int i = 0; i < 60; i++)
            {
                Thread.Sleep(500);
                if (Ready()) return;
            }
            throw new TimeoutException("Umi-OCR 服务未就绪，请检查本机 1224 端口的 OCR 服务。");
        }

        /// <summary>
        /// Any answer to the options endpoint within 500 ms counts as ready. Every failure,
        /// including an error status, returns false.
        /// </summary>
        static bool Ready()
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(BaseUrl + "/get_options");
                request.Timeout = 500;
                using (request.GetResponse()) return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Tiles are visited row by row, and progress is reported before each tile. Example:
        /// TileSize 1200 gives overlap max(100, 200) = 200, so a 3000-pixel-wide image gets x
        /// starts 0, 1000 and 1800. Results are ordered by top edge, then left edge.
        /// </summary>
        internal static List<PdfRasterText> Recognize(Bitmap bitmap, PdfRasterRequest request, Action<string> progress, Func<byte[], JObject> transport)
        {
            var results = new List<PdfRasterText>();
            int size = Math.Max(600, Math.Min(1800, request.TileSize));
            int overlap = Math.Max(100, size / 6);
            var xs = TileStarts(bitmap.Width, size, overlap);
            var ys = TileStarts(bitmap.Height, size, overlap); int count = 0;
            foreach (int y in ys) foreach (int x in xs)
            {
                progress("识别原图分块 " + (++count) + "/" + xs.Count * ys.Count);
                int width = Math.Min(size, bitmap.Width - x), height = Math.Min(size, bitmap.Height - y);
                using (Bitmap source = bitmap.Clone(new Rectangle(x,y,width,height), PixelFormat.Format24bppRgb))
                {
                    // Each tile is enlarged before OCR, so returned coordinates are in enlarged
                    // pixels and must be scaled back.
                    int scale = Math.Max(1, Math.Min(3, request.OcrUpscale));
                    using (Bitmap enlarged = new Bitmap(width*scale, height*scale, PixelFormat.Format24bppRgb))
                    using (Graphics g = Graphics.FromImage(enlarged)) using (MemoryStream stream = new MemoryStream())
                    {
                        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        g.DrawImage(source, new Rectangle(0,0,width*scale,height*scale));
                        enlarged.Save(stream, ImageFormat.Png);
                        foreach (PdfRasterText item in Parse(transport(stream.ToArray())))
                        {
                            // Boxes are edited in place into full-image coordinates. Example: with
                            // scale 2 and tile x = 1000, an x of 400 becomes 400 / 2 + 1000 =
                            // 1200.
                            for (int p = 0; p < 8; p += 2) { item.Box[p] = item.Box[p] / scale + x; item.Box[p+1] = item.Box[p+1] / scale + y; }
                            double left = MinX(item), top = MinY(item), right = MaxX(item), bottom = MaxY(item);
                            // A box within 2 pixels of a tile edge that borders another tile is
                            // dropped when it is short enough to lie in the overlap, because the
                            // neighbouring tile then sees that text whole; a longer one is kept,
                            // since no tile sees it whole. Edges on the image border never drop
                            // anything.
                            if (right - left < overlap - 4 && (x > 0 && left < x + 2 || x + width < bitmap.Width && right > x + width - 2) || bottom - top < overlap - 4 && (y > 0 && top < y + 2 || y + height < bitmap.Height && bottom > y + height - 2)) continue;
                            // A text is also sent to review if it contains U+FFFD, the replacement
                            // character for undecodable output.
                            item.Review = item.Score < request.MinimumTextConfidence || item.Text.IndexOf('\uFFFD') >= 0;
                            AddUnique(results, item);
                        }
                    }
                }
            }
            return results.OrderBy(MinY).ThenBy(MinX).ToList();
        }
        /// <summary>
        /// Always starts at 0, and the last start is pulled back so the final tile ends exactly at
        /// total. Example: total 3000, size 1200, overlap 200 yields 0, 1000, 1800. When total ≤
        /// size the result is just 0, and the break stops any loop that would not advance.
        /// </summary>
        internal static List<int> TileStarts(int total, int size, int overlap)
        {
            var result = new List<int> { 0 };
            while (result[result.Count - 1] + size < total)
            {
                int next = Math.Min(total - size, result[result.Count - 1] + size - overlap);
                if (next <= result[result.Count - 1]) break;
                result.Add(next);
            }
            return result;
        }
        /// <summary>
        /// Sends the PNG as base64 with options asking for dict-format data and no text-block
        /// parsing, so each entry carries its own text, box and score. The proxy is disabled so the
        /// loopback call goes direct. Both timeouts are two minutes.
        /// </summary>
        internal static JObject CallHttp(byte[] png, string language)
        {
            JObject options = new JObject { ["ocr.angle"]=true, ["ocr.language"]=language, ["ocr.maxSideLen"]=4096,
                ["tbpu.parser"]="none", ["data.format"]="dict" };
            JObject request = new JObject { ["base64"]=Convert.ToBase64String(png), ["options"]=options };
            byte[] data = Encoding.UTF8.GetBytes(request.ToString(Formatting.None));
            HttpWebRequest web = (HttpWebRequest)WebRequest.Create(BaseUrl);
            web.Method = "POST"; web.ContentType = "application/json"; web.Timeout = 120000; web.ReadWriteTimeout = 120000;
            web.ContentLength = data.Length; web.Proxy = null;
            using (Stream stream = web.GetRequestStream()) stream.Write(data, 0, data.Length);
            using (WebResponse response = web.GetResponse()) using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8)) return JObject.Parse(reader.ReadToEnd());
        }
        /// <summary>
        /// Code 101 yields an empty list. A missing code reads as 0 and, like any code other than
        /// 100 or 101, throws with the data payload.
        /// </summary>
        static List<PdfRasterText> Parse(JObject result)
        {
            int code = result.Value<int?>("code") ?? 0;
            if (code == 101) return new List<PdfRasterText>();
            if (code != 100) throw new InvalidOperationException("Umi-OCR 返回 " + code + ": " + Convert.ToString(result["data"]));
            var output = new List<PdfRasterText>();
            var data = result["data"] as JArray;
            if (data == null) throw new InvalidDataException("Umi-OCR 结果未包含文字坐标。");
            foreach (JObject entry in data.OfType<JObject>())
            {
                string text = (entry.Value<string>("text") ?? "").Trim();
                // Entries with blank text or a box that is not exactly four points are skipped
                // rather than failing the whole tile.
                JArray box = entry["box"] as JArray; if (text.Length == 0 || box == null || box.Count != 4) continue;
                double[] coordinates = box.OfType<JArray>().Where(p => p.Count >= 2)
                    .SelectMany(p => new[] { p[0].Value<double>(), p[1].Value<double>() }).ToArray();
                // Points with fewer than two numbers shrink the array below 8, and such boxes are
                // skipped along with non-finite ones. A missing score becomes 0 and is therefore
                // flagged for review.
                if (coordinates.Length != 8 || coordinates.Any(v => double.IsNaN(v) || double.IsInfinity(v))) continue;
                output.Add(new PdfRasterText { Text = text, Score = entry.Value<double?>("score") ?? 0, Box = coordinates });
            }
            return output;
        }

        /// <summary>
        /// Two boxes are duplicates when their intersection covers at least 70% of the smaller box.
        /// Example: 100×20 and 80×20 boxes overlapping by 80×20 give 1600 / 1600 = 1. Only the
        /// first match is compared; the higher score wins, and ties keep the old entry. Math.Max(1,
        /// …) prevents division by zero for flat boxes.
        /// </summary>
        internal static void AddUnique(List<PdfRasterText> items, PdfRasterText value)
        {
            for (int i = 0; i < items.Count; i++)
            {
                PdfRasterText old = items[i];
                double oldArea = (MaxX(old)-MinX(old)) * (MaxY(old)-MinY(old));
                double newArea = (MaxX(value)-MinX(value)) * (MaxY(value)-MinY(value));
                double overlap = Math.Max(0, Math.Min(MaxX(old), MaxX(value)) - Math.Max(MinX(old), MinX(value)))
                    * Math.Max(0, Math.Min(MaxY(old), MaxY(value)) - Math.Max(MinY(old), MinY(value)));
                if (overlap / Math.Max(1, Math.Min(oldArea, newArea)) >= .7)
                { if (value.Score > old.Score) items[i] = value; return; }
            }
            items.Add(value);
        }
        internal static List<PdfRasterText> GroupParagraphs(List<PdfRasterText> lines)
        {
            var result = new List<PdfRasterText>(); var used = new HashSet<PdfRasterText>();
            // Lines already claimed by an earlier paragraph are skipped through the used set. Each
            // line is added once, either alone or inside a group.
            foreach (PdfRasterText first in lines.OrderBy(MinY).ThenBy(MinX))
            {
                if (!used.Add(first)) continue;
                // Only long lines (35+ characters) whose top edge is level within 2 pixels can
                // start a paragraph; all others pass through unchanged.
                bool latin = first.Text.Length >= 35 && Math.Abs(first.Box[3]-first.Box[1]) <= 2;
                if (!latin) { result.Add(first); continue; }
                var group = new List<PdfRasterText> { first }; PdfRasterText current = first;
                double height = MaxY(first)-MinY(first);
                // Adds at most 30 following lines, always taking the nearest qualifying line below
                // the current one. Example: for height 20, a candidate needs its left edge within
                // 12 pixels, a height within ±5, and a gap under 18 pixels.
                for (int i = 0; i < 30; i++)
                {
                    var next = lines.Where(t => !used.Contains(t) && t.Text.Length >= 25 && Math.Abs(t.Box[3]-t.Box[1]) <= 2
                        && Math.Abs(MinX(t) - MinX(first)) < height*.6 && Math.Abs((MaxY(t)-MinY(t)) - height) < height*.25
                        && MinY(t) > MaxY(current) && MinY(t)-MaxY(current) < height*.9).OrderBy(MinY).FirstOrDefault();
                    if (next == null) break; used.Add(next); group.Add(next); current = next;
                }
                if (group.Count == 1) result.Add(first);
                else
                {
                    // The merged paragraph gets an axis-aligned box around all its lines, the
                    // lowest line score, and review if any line needed it.
                    double left = group.Min(MinX), top = group.Min(MinY), right = group.Max(MaxX), bottom = group.Max(MaxY);
                    result.Add(new PdfRasterText {
                        Text = string.Join("\n", group.Select(t => t.Text)),
                        Score = group.Min(t => t.Score), Review = group.Any(t => t.Review), LineCount = group.Count,
                        Box = new double[]{left,top,right,top,right,bottom,left,bottom}
                    });
                }
            }
            return result;
        }
        /// <summary>
        /// These four helpers reduce the four corners to extents, so rotated boxes are treated by
        /// their bounding rectangle.
        /// </summary>
        internal static double MinX(PdfRasterText t) { return Math.Min(Math.Min(t.Box[0],t.Box[2]),Math.Min(t.Box[4],t.Box[6])); }
        internal static double MaxX(PdfRasterText t) { return Math.Max(Math.Max(t.Box[0],t.Box[2]),Math.Max(t.Box[4],t.Box[6])); }
        internal static double MinY(PdfRasterText t) { return Math.Min(Math.Min(t.Box[1],t.Box[3]),Math.Min(t.Box[5],t.Box[7])); }
        internal static double MaxY(PdfRasterText t) { return Math.Max(Math.Max(t.Box[1],t.Box[3]),Math.Max(t.Box[5],t.Box[7])); }
    }

    internal sealed class RasterOcrSession : IDisposable
    {
        Process engine;
        IntPtr job;
        string language;
        /// <summary>
        /// These structs are marshalled byte for byte into the job API, so field order and widths
        /// must match the native extended limit layout.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct BasicLimits
        {
            public long PerProcessUserTime; public long PerJobUserTime; public uint LimitFlags;
            public UIntPtr MinimumWorkingSet; public UIntPtr MaximumWorkingSet; public uint ActiveProcessLimit;
            public UIntPtr Affinity; public uint PriorityClass; public uint SchedulingClass;
        }
        [StructLayout(LayoutKind.Sequential)]
        struct IoCounters { public ulong ReadOperation, WriteOperation, OtherOperation, ReadTransfer, WriteTransfer, OtherTransfer; }
        [StructLayout(LayoutKind.Sequential)]
        struct JobLimits
        {
            public BasicLimits Basic; public IoCounters Io; public UIntPtr ProcessMemoryLimit, JobMemoryLimit, PeakProcessMemoryUsed, PeakJobMemoryUsed;
        }
        [DllImport("kernel32.dll", CharSet=CharSet.Unicode)] static extern IntPtr CreateJobObject(IntPtr security, string name);
        [DllImport("kernel32.dll")] static extern bool SetInformationJobObject(IntPtr job, int kind, IntPtr buffer, uint length);
        [DllImport("kernel32.dll")] static extern bool AssignProcessToJobObject(IntPtr job, IntPtr process);
        [DllImport("kernel32.dll")] static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// Uses the bundled RapidOCR-json child process when its executable exists beside the
        /// Umi-OCR install. Otherwise it waits for the HTTP service and returns a session with no
        /// engine, so Recognize uses HTTP. Every required model file is checked before launch. Any
        /// failure disposes the partly built session before rethrowing.
        /// </summary>
        internal static RasterOcrSession Open(PdfRasterRequest request)
        {
            RasterOcrSession session = new RasterOcrSession { language = request.OcrLanguage ?? "English" };
            try
            {
                string folder = string.IsNullOrWhiteSpace(request.UmiExecutable) ? null
                    : Path.Combine(Path.GetDirectoryName(request.UmiExecutable), "UmiOCR-data", "plugins", "win7_x64_RapidOCR-json");
                string executable = folder == null ? null : Path.Combine(folder, "RapidOCR-json.exe");
                if (executable == null || !File.Exists(executable)) { RasterOcr.EnsureReady(request.UmiExecutable); return session; }
                string recognition;
                switch (session.language)
                {
                    case "简体中文": recognition = "rec_ch_PP-OCRv4_infer.onnx"; session.language = "简体中文"; break;
                    case "Русский": recognition = "rec_cyrillic_PP-OCRv3_infer.onnx"; session.language = "Русский"; break;
                    default: recognition = "rec_en_PP-OCRv3_infer.onnx"; session.language = "English"; break;
                }
                string models = Path.Combine(folder, "models");
                string keys = recognition.Contains("cyrillic") ? "dict_cyrillic.txt" : recognition.Contains("_ch_") ? "dict_chinese.txt" : "dict_en.txt";
                foreach (string required in new[] { "ch_PP-OCRv3_det_infer.onnx", "ch_ppocr_mobile_v2.0_cls_infer.onnx", recognition, keys })
                    if (!File.Exists(Path.Combine(models, required))) throw new FileNotFoundException("Umi-OCR 缺少模型：" + required);
                ProcessStartInfo info = new ProcessStartInfo(executable, "--models=\"" + models + "\" --det=ch_PP-OCRv3_det_infer.onnx " +
                    "--cls=ch_ppocr_mobile_v2.0_cls_infer.onnx --rec=" + recognition + " --keys=" + keys
                    + " --ensureAscii=1 --doAngle=1 --mostAngle=0 --maxSideLen=4096 --numThread=4") {
                    WorkingDirectory=request.OutputDirectory, UseShellExecute=false, CreateNoWindow=true,
                    RedirectStandardInput=true, RedirectStandardOutput=true, RedirectStandardError=true,
                    StandardOutputEncoding=Encoding.UTF8, StandardErrorEncoding=Encoding.UTF8 };
                session.engine = Process.Start(info);
                // Starting an asynchronous read of standard error keeps that pipe drained, so a
                // chatty child cannot block on a full buffer.
                session.engine.ErrorDataReceived += (s,e) => {};
                session.engine.BeginErrorReadLine();
                // Attached right after start, so the child's lifetime is bound to the job before
                // the long initialisation wait.
                session.AttachJob();
                Stopwatch timer = Stopwatch.StartNew();
                // Standard output is read line by line against one shared 45-second budget until
                // the initialisation line appears. Lines before it are discarded.
                while (timer.Elapsed.TotalSeconds < 45)
                {
                    string line = session.ReadLine(45000 - (int)timer.ElapsedMilliseconds);
                    if (line != null && line.Contains("OCR init completed.")) return session;
                }
                throw new TimeoutException("本地 OCR 引擎初始化超时。");
            }
            catch { session.Dispose(); throw; }
        }
        /// <summary>
        /// One JSON line is written and one line is read back. Replies are matched only by order,
        /// so calls on one session must not overlap.
        /// </summary>
        internal JObject Recognize(byte[] png)
        {
            if (engine == null)
                return RasterOcr.CallHttp(png, language);
            JObject input = new JObject { ["image_base64"] = Convert.ToBase64String(png) };
            engine.StandardInput.WriteLine(input.ToString(Formatting.None)); engine.StandardInput.Flush();
            return JObject.Parse(ReadLine(120000));
        }
        string ReadLine(int timeout)
        {
            Task<string> waiting = engine.StandardOutput.ReadLineAsync();
            // Math.Max keeps the wait positive once the caller's remaining budget has run out. A
            // null line means the child closed its output.
            if (!waiting.Wait(Math.Max(1, timeout))) throw new TimeoutException("本地 OCR 引擎响应超时。");
            if (waiting.Result == null) throw new InvalidOperationException("本地 OCR 引擎提前退出。请检查 Umi-OCR 模型是否完整。");
            return waiting.Result;
        }
        void AttachJob()
        {
            job = CreateJobObject(IntPtr.Zero, null);
            // The flag and information-class values are passed raw to the job API. Failure to
            // create, configure or assign the job aborts processing rather than leaving an unbound
            // child.
            JobLimits limits = new JobLimits(); limits.Basic.LimitFlags = 0x2000;
            int size = Marshal.SizeOf(limits);
            IntPtr buffer = Marshal.AllocHGlobal(size);
            try
            {
                Marshal.StructureToPtr(limits, buffer, false);
                if (job == IntPtr.Zero || !SetInformationJobObject(job, 9, buffer, (uint)size) ||
                    !AssignProcessToJobObject(job, engine.Handle)) throw new InvalidOperationException("无法建立 OCR 进程退出保护，已停止处理。");
            }
            finally { Marshal.FreeHGlobal(buffer); }
        }
        /// <summary>
        /// Can be called more than once; fields are cleared after use. Kill errors are ignored
        /// because the process may already be gone, and closing the job handle comes last.
        /// </summary>
        public void Dispose()
        {
            if (engine != null) { try { if (!engine.HasExited) engine.Kill(); } catch {} engine.Dispose(); engine = null; }
            if (job != IntPtr.Zero) { CloseHandle(job); job = IntPtr.Zero; }
        }
    }
}
