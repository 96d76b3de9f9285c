/*
 * Runs the program with text watermarks given on the command line or in a text config file, then
 * reads the merged PDF back. It checks which TrueType face was embedded (its BaseFont name and the
 * macStyle bits in its head table), the rotation at the Tj draw, font sizes in Tf operators,
 * colours and Td moves. Fonts come through the fontconfig resolver, so the DejaVu families must be
 * installed. The last case checks WatermarkConfig's parsing limits and how GetActualFontSize turns
 * a percentage into points.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

using PdfSharp.Pdf;
using Xunit;

namespace talnoLor.Tests
{
    /// <summary>
    /// Text watermarks from the command line or a text config file, in fonts that fontconfig picks.
    /// </summary>
    public class TextWatermarkTests : IDisposable
    {
        /// <summary>
        /// A new ProgramRun for each test instance gives each test its own temp folder, and Dispose
        /// deletes it.
        /// </summary>
        private readonly ProgramRun run = new ProgramRun();

        public void Dispose()
        {
            run.Dispose();
        }

        [Fact]
        public void TextWatermarkFromCommandLine_DrawsTheTextInTheFontSizeAndAngleAskedFor()
        {
            string input = run.MakePdf("a.pdf", (595, 842), (300, 400));
            string output = run.PathOf("out.pdf");

            // A size ending in % is taken relative to each page's diagonal rather than as points.
            Assert.Contains("PDF merged successfully!", run.Run(output, input, "watermark", "DRAFT",
                "watermark_size", "10%", "watermark_font", "DejaVu Serif", "watermark_style", "Bold", "watermark_angle", "30"));

            PdfDocument merged = ProgramRun.Open(output);
            foreach (PdfPage page in merged.Pages)
            {
                var font = ProgramRun.EmbeddedFont(page);
                // The part before + is the subset tag of the embedded font; the name after it
                // shows the bold face of the requested family.
                Assert.EndsWith("+DejaVu Serif,Bold", font.BaseFont);
                // Bit 1 of macStyle shows that the embedded file is itself a bold face.
                Assert.Equal(1, font.MacStyle);
                double[] m = ProgramRun.Draws(page, "Tj").Single().Matrix;
                Assert.Equal(-30, Math.Atan2(m[1], m[0]) * 180 / Math.PI, 3);
                // The text sits in the last content stream, after the page's own content.
                Assert.Contains("(DRAFT) Tj", ProgramRun.ContentStreams(page).Last());
            }
            // 10% of each page's diagonal: 1031 and 500 points.
            Assert.Contains("/F0 103 Tf", ProgramRun.ContentStreams(merged.Pages[0]).Last());
            Assert.Contains("/F0 50 Tf", ProgramRun.ContentStreams(merged.Pages[1]).Last());
        }

        [Fact]
        public void TextWatermark_NonNumericAngle_IsReportedAndTheMergeCompletes()
        {
            string input = run.MakePdf("a.pdf", (595, 842));
            string output = run.PathOf("out.pdf");

            string printed = run.Run(output, input, "watermark", "DRAFT", "watermark_size", "40", "watermark_angle", "steep");

            // A non-numeric angle is reported and the watermark is left out, but the merge still
            // writes its single page.
            Assert.Equal("Error, Watermark angle must follow watermark_angle argument" + Environment.NewLine +
                "PDF merged successfully!", printed.Trim());
            Assert.Equal(1, ProgramRun.Open(output).PageCount);
        }

        [Fact]
        public void TextWatermarkFromConfig_DrawsTheConfiguredTextAndOutline()
        {
            string input = run.MakePdf("a.pdf", (595, 842));
            // Here fontsize is an absolute 40 points, and the style asked for is Regular.
            string config = run.MakeFile("mark.txt",
                "# text watermark\ntext=SECRET\nfontfamily=DejaVu Sans Mono\nfontsize=40\nfontstyle=Regular\n" +
                "red=0\ngreen=0\nblue=255\ntransparency=255\nangle=0\nverticalposition=top\nhorizontalposition=left\n" +
                "useoutline=true\noutlinewidth=4\noutlinered=255\noutlinetransparency=255\n");
            string output = run.PathOf("out.pdf");

            // A style given after the config file still applies.
            Assert.Contains("PDF merged successfully!", run.Run(output, input, "watermark", config, "watermark_style", "Bold"));

            PdfPage page = ProgramRun.Open(output).Pages[0];
            Assert.EndsWith("+DejaVu Sans Mono,Bold", ProgramRun.EmbeddedFont(page).BaseFont);
            string content = ProgramRun.ContentStreams(page).Last();
            Assert.Contains("/F0 40 Tf", content);
            // Eight red outline copies, then the blue text over them.
            Assert.Equal(9, Regex.Matches(content, @"\(SECRET\) Tj").Count);
            // The red outline colour is set before the blue fill colour, so the outline copies
            // come first.
            Assert.True(content.IndexOf("1 0 0 rg") < content.IndexOf("0 0 1 rg"));
            var moves = Regex.Matches(content, @"(\S+) (\S+) Td").Select(m => (X: double.Parse(m.Groups[1].Value), Y: double.Parse(m.Groups[2].Value)));
            // The Td moves add up to the text's origin: 20 points from the left edge, and a
            // baseline within one font size below the top margin.
            Assert.Equal(20, moves.Sum(m => m.X), 3);
            Assert.InRange(moves.Sum(m => m.Y), 842 - 20 - 40, 842 - 20);
        }

        [Fact]
        public void WatermarkConfig_ReadFromFileAndGetActualFontSize_FollowTheirRules()
        {
            // Colour values are limited to 0 to 255, so 300 becomes 255, -4 becomes 0 and 999
            // becomes 255, while blue=x reads as 0. For a key given twice, the later accepted
            // value wins, and middle is stored as Center.
            WatermarkConfig read = WatermarkConfig.ReadFromFile(run.MakeFile("rules.txt",
                "Red=300\nGREEN=-4\nblue=x\nOutlineBlue=999\nverticalposition=Top\nverticalposition=middle\n" +
                "horizontalposition=Right\nfontsize=150%\n"));

            Assert.Equal((255, 0, 0, 255), (read.Red, read.Green, read.Blue, read.OutlineBlue));
            Assert.Equal("Center", read.VerticalPosition);
            Assert.Equal("Right", read.HorizontalPosition);
            // A 150% font size is limited to 100 percent. On a 600x800 page the diagonal is 1000
            // points, so 100 percent gives 1000.
            Assert.Equal(100, read.FontSizePercent);
            Assert.Equal(1000, read.GetActualFontSize(600, 800));

            read = WatermarkConfig.ReadFromFile(run.MakeFile("back.txt", "fontsize=5%\nfontsize=30\n"));

            // A later plain size replaces the earlier percentage, so the size is 30 points
            // whatever the page.
            Assert.Equal(30, read.GetActualFontSize(600, 800));

            // A decimal point reads the same where the culture writes decimals with a comma.
            CultureInfo culture = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                Assert.Equal(2.5, WatermarkConfig.ReadFromFile(run.MakeFile("point.txt", "fontsize=2.5%\n")).FontSizePercent);
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }
    }
}
