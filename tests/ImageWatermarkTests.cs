/*
 * Drives the program through ProgramRun, which calls its entry point with command-line arguments
 * and captures what it prints, then reopens the written PDF to inspect page sizes, image XObjects,
 * the matrix in force at each image draw, and the fill alphas of graphics states. Each instance
 * owns one temp folder, created by the ProgramRun field and deleted in Dispose; xUnit builds a
 * fresh instance per test, so no test sees another's files. The cases cover usage text, merge
 * order, inputs or watermark files that cannot be used, image watermarks from a path or a config
 * file, and the parsing rules of ImageWatermarkConfig.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;

using PdfSharp.Pdf;
using Xunit;

namespace talnoLor.Tests
{
    /// <summary>
    /// Usage, merging, and image watermarks from a path or an image config file.
    /// </summary>
    public class ImageWatermarkTests : IDisposable
    {
        /// <summary>
        /// Created per test instance, so every test starts with an empty temp folder of its own.
        /// </summary>
        private readonly ProgramRun run = new ProgramRun();

        public void Dispose()
        {
            run.Dispose();
        }

        [Fact]
        public void Usage_NoArgumentsOrHelp_PrintsUsageAndWritesNoFile()
        {
            Assert.StartsWith("Usage: talnoLor.exe Outputfile.pdf", run.Run());
            string input = run.MakePdf("a.pdf", (595, 842));

            // A -help first argument prints usage even when an output path and a valid input
            // follow it.
            Assert.StartsWith("Usage:", run.Run("-help", run.PathOf("out.pdf"), input));

            // Only the input written here is in the folder, so neither run created out.pdf.
            Assert.Equal(new[] { "a.pdf" }, Directory.GetFiles(run.Folder).Select(Path.GetFileName));
        }

        [Fact]
        public void Merge_WritesEveryPageInArgumentOrderAtItsOwnSize()
        {
            string first = run.MakePdf("a.pdf", (595, 842), (300, 400));
            string second = run.MakePdf("b.pdf", (200, 100));
            string output = run.PathOf("out.pdf");

            // The inputs are given second file first, so the merged pages must be b's 200x100 page
            // and then a's two pages, each keeping its own size.
            Assert.Equal("PDF merged successfully!", run.Run(output, second, first).Trim());

            PdfDocument merged = ProgramRun.Open(output);
            Assert.Equal(new[] { (200.0, 100.0), (595.0, 842.0), (300.0, 400.0) },
                merged.Pages.Cast<PdfPage>().Select(p => (p.Width.Point, p.Height.Point)));
        }

        [Fact]
        public void Merge_InputThatIsNotAPdf_SavesNothing()
        {
            string input = run.MakePdf("a.pdf", (595, 842));
            string broken = run.MakeFile("broken.pdf", "not a pdf");
            string output = run.PathOf("out.pdf");

            // One unreadable input stops the whole merge: the error names that file and no output
            // is written.
            Assert.Equal("PDFsharp unable to open PDF file: " + broken, run.Run(output, input, broken).Trim());
            Assert.False(File.Exists(output));
        }

        [Theory]
        [InlineData("logo.png")]
        [InlineData("logo.bmp")]
        public void ImageWatermarkFromPath_StampsEveryPageBehindContentFadedAndTurned(string imageName)
        {
            string input = run.MakePdf("a.pdf", (595, 842), (300, 400));
            string image = run.MakeImage(imageName, 400, 200);
            string output = run.PathOf("out.pdf");

            Assert.Contains("PDF merged successfully!", run.Run(output, input, "watermark", image, "watermark_angle", "30"));

            foreach (PdfPage page in ProgramRun.Open(output).Pages)
            {
                // Single also proves the page holds exactly one image, drawn at the source's 400
                // pixel width.
                Assert.Equal(400, ProgramRun.Images(page).Single().Elements.GetInteger("/Width"));
                var draw = ProgramRun.Draws(page, "Do").Single();
                // Drawn in the stream before the page's own content, so the content paints over it.
                Assert.Equal(0, draw.Stream);
                double[] m = draw.Matrix;
                // PDF's y axis points up, so an angle of 30 shows up as a matrix rotation of -30
                // degrees, a clockwise turn on the page.
                Assert.Equal(-30, Math.Atan2(m[1], m[0]) * 180 / Math.PI, 3);
                // An image draw maps the unit square, so its centre (0.5, 0.5) lands at e + (a +
                // c) / 2, f + (b + d) / 2. Both pages, of different sizes, must have that point at
                // their own centre.
                Assert.Equal(page.Width.Point / 2, m[4] + (m[0] + m[2]) / 2, 3);
                Assert.Equal(page.Height.Point / 2, m[5] + (m[1] + m[3]) / 2, 3);
                // The default transparency of 153 lays white at alpha 0.4 over the image.
                Assert.Contains(ProgramRun.FillAlphas(page), alpha => Math.Abs(alpha - 0.4) < 0.01);
            }
        }

        [Fact]
        public void Watermark_FileThatCannotBeUsed_IsReportedAndTheMergeCompletesWithoutIt()
        {
            string input = run.MakePdf("a.pdf", (595, 842));
            string webp = run.MakeFile("logo.webp", "RIFF");
            string config = run.MakeFile("mark.txt", "text=SECRET\n");
            string output = run.PathOf("out.pdf");

            // An unsupported file is reported, the merge goes on, and the output keeps the pages
            // without any watermark.
            Assert.Equal("Error, Watermark must be a supported image format (PNG, JPG, BMP, GIF, TIFF) or a config file (TXT, CFG, CONFIG)" +
                Environment.NewLine + "PDF merged successfully!", run.Run(output, input, "watermark", webp).Trim());
            // Skip(1) leaves out the page's own content stream; an empty rest means no watermark
            // stream was added.
            Assert.Empty(ProgramRun.ContentStreams(ProgramRun.Open(output).Pages[0]).Skip(1));

            // Another program holds the config file open for writing, so it cannot be read.
            File.Delete(output);
            // FileShare.None keeps the file open exclusively for as long as this stream lives, so
            // the program's read of the config fails.
            using (new FileStream(config, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            {
                Assert.Equal("Error, Unable to read watermark file: " + config + Environment.NewLine + "PDF merged successfully!",
                    run.Run(output, input, "watermark", config).Trim());
            }
            Assert.Empty(ProgramRun.ContentStreams(ProgramRun.Open(output).Pages[0]).Skip(1));
        }

        [Fact]
        public void ImageWatermarkFromConfig_PlacesAPreScaledImageOverTheContent()
        {
            string input = run.MakePdf("a.pdf", (595, 842));
            string image = run.MakeImage("logo.gif", 800, 400);
            // MaxImageWidth=100 shrinks the 800x400 image to 100x50 pixels before it is embedded,
            // and ScalePercent=50 sizes it on the page to half the page width.
            string config = run.MakeFile("mark.cfg",
                "# image watermark\n" +
                "ImagePath=" + image + "\n" +
                "ScalePercent=50\nTransparency=255\nAngle=0\nPosition=TopLeft\n" +
                "BehindContent=false\nEnableCaching=true\nMaxImageWidth=100\n");
            string output = run.PathOf("out.pdf");

            Assert.Contains("PDF merged successfully!", run.Run(output, input, "watermark", config));

            PdfPage page = ProgramRun.Open(output).Pages[0];
            PdfDictionary drawn = ProgramRun.Images(page).Single();
            Assert.Equal(100, drawn.Elements.GetInteger("/Width"));
            Assert.Equal(50, drawn.Elements.GetInteger("/Height"));
            var draw = ProgramRun.Draws(page, "Do").Single();
            // Stream 1 follows the page's own stream 0, so with BehindContent=false the image is
            // painted over the content.
            Assert.Equal(1, draw.Stream);
            double[] m = draw.Matrix;
            // Half the page width, 20 points in from the top-left corner, upright.
            Assert.Equal(new[] { 297.5, 0, 0, 148.75, 20, 842 - 20 - 148.75 }, m.Select(v => Math.Round(v, 3)));
            // With Transparency=255, every graphics state that sets a fill alpha sets it to 1, so
            // nothing fades the image.
            Assert.All(ProgramRun.FillAlphas(page), alpha => Assert.Equal(1, alpha));
        }

        [Fact]
        public void ImageWatermarkFromConfig_Tiling_RepeatsTheImageAtTheSpacing()
        {
            string input = run.MakePdf("a.pdf", (595, 842));
            string image = run.MakeImage("logo.png", 400, 200);
            string config = run.MakeFile("tiles.txt",
                "imagepath=" + image + "\nenabletiling=true\ntilespacingx=200\ntilespacingy=150\nscalepercent=20\nangle=0\n");
            string output = run.PathOf("out.pdf");

            run.Run(output, input, "watermark", config);

            var draws = ProgramRun.Draws(ProgramRun.Open(output).Pages[0], "Do");
            // At 20 percent of the 595 point page width each tile is 119 points wide, and 59.5
            // points high for the 2:1 image.
            double tileWidth = 595 * 0.2;
            double[] columns = draws.Select(d => Math.Round(d.Matrix[4], 3)).Distinct().OrderBy(x => x).ToArray();
            double[] rows = draws.Select(d => Math.Round(d.Matrix[5], 3)).Distinct().OrderBy(y => y).ToArray();
            Assert.True(columns.Length >= 3 && rows.Length >= 5);
            // Each distinct x and y pair is drawn exactly once, so the tiles form a full grid.
            Assert.Equal(columns.Length * rows.Length, draws.Count);
            Assert.All(draws, d => Assert.Equal(tileWidth, d.Matrix[0], 3));
            // The step is the tile size times spacing / 100: columns move 119 * 200 / 100 = 238
            // points, and rows 59.5 * 150 / 100 = 89.25.
            Assert.All(columns.Zip(columns.Skip(1), (a, b) => b - a), step => Assert.Equal(2 * tileWidth, step, 3));
            Assert.All(rows.Zip(rows.Skip(1), (a, b) => b - a), step => Assert.Equal(1.5 * tileWidth / 2, step, 3));
        }

        [Fact]
        public void ImageWatermarkConfig_ReadFromFileAndIsValid_FollowTheirRules()
        {
            string image = run.MakeImage("logo.png", 40, 20);
            // Lines starting with # or //, and lines with no =, are skipped. Keys match in any
            // case. Out-of-range numbers are limited, an unparsable value or an unknown position
            // keeps the earlier value, and only true turns tiling on.
            string config = run.MakeFile("rules.txt",
                "  # a comment\n// another = comment\nno separator here\n" +
                "IMAGEPATH=" + image + "\n" +
                "ScalePercent=500\nTRANSPARENCY=-5\ntilespacingx=0\nMaxImageHeight=-3\n" +
                "Angle=10\nangle=ten\nPosition=bottomright\nPosition=Middle\nEnableTiling=yes\n");

            // Turkish lowercases I to a dotless i and writes decimals with a comma; the file's keys
            // and numbers are read the same in every culture.
            CultureInfo culture = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = new CultureInfo("tr-TR");
            ImageWatermarkConfig read;
            try
            {
                read = ImageWatermarkConfig.ReadFromFile(config);
                // The decimal point in 12.5 is read with invariant rules even under a culture that
                // writes decimals with a comma.
                Assert.Equal(12.5, ImageWatermarkConfig.ReadFromFile(run.MakeFile("scale.txt", "scalepercent=12.5\n")).ScalePercent);
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }

            Assert.Equal(image, read.ImagePath);
            // ScalePercent=500 is limited to 200, a negative transparency to 0, and a tile spacing
            // of 0 to 1.
            Assert.Equal(200, read.ScalePercent);
            Assert.Equal(0, read.Transparency);
            Assert.Equal(1, read.TileSpacingX);
            Assert.Equal(0, read.MaxImageHeight);
            Assert.Equal(10, read.Angle);
            // Position keeps the first accepted value as written in lower case, because Middle is
            // not accepted.
            Assert.Equal("bottomright", read.Position);
            Assert.False(read.EnableTiling);
            Assert.True(read.IsValid());

            // A missing file yields the defaults rather than an error, with Angle at -45.
            Assert.Equal(-45, ImageWatermarkConfig.ReadFromFile(run.PathOf("missing.txt")).Angle);
            Assert.False(new ImageWatermarkConfig { ImagePath = run.PathOf("missing.png") }.IsValid());
            // IsValid rejects an image path that does not exist, and also a file that exists but
            // is in an unsupported format.
            Assert.False(new ImageWatermarkConfig { ImagePath = run.MakeFile("logo.webp", "RIFF") }.IsValid());
        }
    }
}
