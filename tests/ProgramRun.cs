using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;
using Xunit;

// The program keeps process-wide state (Console.Out, the image cache, PDFsharp's font settings),
// so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace talnoLor.Tests
{
    /// <summary>
    /// A temp folder of inputs that a test writes itself, and the program started on them through
    /// its entry point, as a user starts it.
    /// </summary>
    public sealed class ProgramRun : IDisposable
    {
        public ProgramRun()
        {
            Folder = Directory.CreateTempSubdirectory("talnoLor-tests-").FullName;
        }

        /// <summary>
        /// The temp folder that holds this test's inputs and outputs.
        /// </summary>
        public string Folder { get; }

        /// <summary>
        /// Returns the full path of a file in the temp folder.
        /// </summary>
        public string PathOf(string name)
        {
            return Path.Combine(Folder, name);
        }

        /// <summary>
        /// Runs Main with the arguments and returns what it printed.
        /// </summary>
        public string Run(params string[] args)
        {
            TextWriter original = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                typeof(WatermarkConfig).Assembly.EntryPoint.Invoke(null, new object[] { args });
            }
            finally
            {
                Console.SetOut(original);
            }
            return output.ToString();
        }

        /// <summary>
        /// Writes a PDF with one page of each given size in points, each with a small filled box.
        /// </summary>
        public string MakePdf(string name, params (double Width, double Height)[] pageSizes)
        {
            var document = new PdfDocument();
            foreach (var size in pageSizes)
            {
                PdfPage page = document.AddPage();
                page.Width = XUnit.FromPoint(size.Width);
                page.Height = XUnit.FromPoint(size.Height);
                using (XGraphics graphics = XGraphics.FromPdfPage(page))
                {
                    graphics.DrawRectangle(XBrushes.LightBlue, 10, 10, 40, 40);
                }
            }
            string path = PathOf(name);
            document.Save(path);
            return path;
        }

        /// <summary>
        /// Writes a two-colour image of the given pixel size, in the format that its extension names.
        /// </summary>
        public string MakeImage(string name, int width, int height)
        {
            string path = PathOf(name);
            using (var bitmap = new System.Drawing.Bitmap(width, height))
            using (var graphics = System.Drawing.Graphics.FromImage(bitmap))
            {
                graphics.Clear(System.Drawing.Color.Red);
                graphics.FillEllipse(System.Drawing.Brushes.Blue, 0, 0, width, height);
                var format = Path.GetExtension(name) switch
                {
                    ".jpg" => System.Drawing.Imaging.ImageFormat.Jpeg,
                    ".bmp" => System.Drawing.Imaging.ImageFormat.Bmp,
                    ".gif" => System.Drawing.Imaging.ImageFormat.Gif,
                    ".tif" => System.Drawing.Imaging.ImageFormat.Tiff,
                    _ => System.Drawing.Imaging.ImageFormat.Png,
                };
                bitmap.Save(path, format);
            }
            return path;
        }

        /// <summary>
        /// Writes a text file in the temp folder.
        /// </summary>
        public string MakeFile(string name, string text)
        {
            string path = PathOf(name);
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// Opens a PDF that the program wrote.
        /// </summary>
        public static PdfDocument Open(string path)
        {
            return PdfReader.Open(path, PdfDocumentOpenMode.Import);
        }

        /// <summary>
        /// The decoded content streams of a page, in drawing order.
        /// </summary>
        public static List<string> ContentStreams(PdfPage page)
        {
            return page.Contents.Elements
                .Select(item => ((PdfDictionary)((PdfReference)item).Value).Stream.UnfilteredValue)
                .Select(bytes => Encoding.Latin1.GetString(bytes))
                .ToList();
        }

        /// <summary>
        /// The image XObjects of a page.
        /// </summary>
        public static List<PdfDictionary> Images(PdfPage page)
        {
            PdfDictionary xObjects = page.Resources.Elements.GetDictionary("/XObject");
            if (xObjects == null)
            {
                return new List<PdfDictionary>();
            }
            return xObjects.Elements.Values
                .Select(item => (PdfDictionary)((PdfReference)item).Value)
                .Where(x => x.Elements.GetName("/Subtype") == "/Image")
                .ToList();
        }

        /// <summary>
        /// The fill alphas (/ca) of the page's graphics states.
        /// </summary>
        public static List<double> FillAlphas(PdfPage page)
        {
            PdfDictionary states = page.Resources.Elements.GetDictionary("/ExtGState");
            return states.Elements.Values
                .Select(item => (PdfDictionary)((PdfReference)item).Value)
                .Where(s => s.Elements.ContainsKey("/ca"))
                .Select(s => s.Elements.GetReal("/ca"))
                .ToList();
        }

        /// <summary>
        /// Each use of a drawing operator on a page (Do for an image, Tj for text), as the content
        /// stream it is in and the current matrix then (a, b, c, d, e, f in PDF points, origin
        /// bottom-left; for an image it maps the unit square onto the page).
        /// </summary>
        public static List<(int Stream, double[] Matrix)> Draws(PdfPage page, string drawOperator)
        {
            var draws = new List<(int Stream, double[] Matrix)>();
            List<string> streams = ContentStreams(page);
            for (int stream = 0; stream < streams.Count; stream++)
            {
                var saved = new Stack<double[]>();
                double[] current = { 1, 0, 0, 1, 0, 0 };
                var operands = new List<double>();
                foreach (string token in streams[stream].Split((char[])null, StringSplitOptions.RemoveEmptyEntries))
                {
                    if (double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out double number))
                    {
                        operands.Add(number);
                        continue;
                    }
                    switch (token)
                    {
                        case "q":
                            saved.Push(current);
                            break;
                        case "Q":
                            current = saved.Pop();
                            break;
                        case "cm":
                            double[] m = operands.Skip(operands.Count - 6).ToArray();
                            current = new[]
                            {
                                m[0] * current[0] + m[1] * current[2],
                                m[0] * current[1] + m[1] * current[3],
                                m[2] * current[0] + m[3] * current[2],
                                m[2] * current[1] + m[3] * current[3],
                                m[4] * current[0] + m[5] * current[2] + current[4],
                                m[4] * current[1] + m[5] * current[3] + current[5],
                            };
                            break;
                    }
                    if (token == drawOperator)
                    {
                        draws.Add((stream, current));
                    }
                    if (!token.StartsWith("/"))
                    {
                        operands.Clear();
                    }
                }
            }
            return draws;
        }

        /// <summary>
        /// The page's one font: its PDF name, and the macStyle bits (1 bold, 2 italic) of the
        /// embedded TrueType file's head table.
        /// </summary>
        public static (string BaseFont, int MacStyle) EmbeddedFont(PdfPage page)
        {
            PdfDictionary fonts = page.Resources.Elements.GetDictionary("/Font");
            var font = (PdfDictionary)((PdfReference)fonts.Elements.Values.Single()).Value;
            byte[] file = font.Elements.GetDictionary("/FontDescriptor").Elements.GetDictionary("/FontFile2").Stream.UnfilteredValue;
            int tableCount = (file[4] << 8) | file[5];
            for (int record = 12; record < 12 + 16 * tableCount; record += 16)
            {
                if (Encoding.ASCII.GetString(file, record, 4) == "head")
                {
                    int head = (file[record + 8] << 24) | (file[record + 9] << 16) | (file[record + 10] << 8) | file[record + 11];
                    return (font.Elements.GetName("/BaseFont"), (file[head + 44] << 8) | file[head + 45]);
                }
            }
            throw new InvalidDataException("The embedded font has no head table");
        }

        public void Dispose()
        {
            Directory.Delete(Folder, true);
        }
    }
}
