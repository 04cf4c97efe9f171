/*
 * Reports a PDF's page count on standard output, or runs self-tests and the raster pipeline chosen
 * by the command-line switches. Any failure ends with exit code 1 and one message on standard
 * error.
 */
using System;
using System.IO;
using System.Text;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace Calsatix.PdfInfo
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            // UTF-8 without a byte-order mark, so a process reading standard output gets no BOM
            // before the first value.
            Console.OutputEncoding = new UTF8Encoding(false);
            try
            {
                if (args.Length == 1 && args[0] == "--raster-self-test") return RasterSelfTest.Run();
                if (args.Length == 2 && args[0] == "--raster-replay-test") return RasterSelfTest.Replay(args[1]);
                if (args.Length == 2 && args[0] == "--raster") return RasterPipeline.Run(args[1]);
                // Only this switch ignores case; the raster switches must match exactly and need
                // the stated argument count.
                if (args.Length == 1 && string.Equals(args[0], "--self-test", StringComparison.OrdinalIgnoreCase))
                    return RunSelfTest();
                // With no arguments the reported file name is an empty string; two or more
                // arguments that match no switch also land here.
                if (args.Length != 1 || !File.Exists(args[0])) throw new FileNotFoundException("PDF 文件不存在。", args.Length == 0 ? string.Empty : args[0]);
                // Import mode opens the file read-only for page access. A page count of zero is
                // still printed as 1.
                using (PdfDocument document = PdfReader.Open(args[0], PdfDocumentOpenMode.Import))
                    Console.WriteLine(Math.Max(1, document.PageCount));
                return 0;
            }
            catch (Exception error)
            {
                // The innermost exception's message is written, so wrapped errors show their root
                // cause.
                Console.Error.WriteLine(error.GetBaseException().Message);
                return 1;
            }
        }

        /// <summary>
        /// Round-trips a two-page document through a temporary file; exit code 0 means two pages
        /// were read back, 2 means a mismatch.
        /// </summary>
        private static int RunSelfTest()
        {
            string path = Path.Combine(Path.GetTempPath(), "Calsatix-PdfInfo-" + Guid.NewGuid().ToString("N") + ".pdf");
            try
            {
                using (PdfDocument document = new PdfDocument())
                {
                    document.AddPage(); document.AddPage(); document.Save(path);
                }
                using (PdfDocument document = PdfReader.Open(path, PdfDocumentOpenMode.Import))
                {
                    Console.WriteLine(document.PageCount);
                    return document.PageCount == 2 ? 0 : 2;
                }
            }
            finally { try { if (File.Exists(path)) File.Delete(path); } catch { } }
        }
    }
}
