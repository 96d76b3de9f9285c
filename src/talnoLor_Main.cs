/*
 * Merges the PDF files named on the command line into one output file, and can stamp each copied
 * page with a text or image watermark. Main first scans every argument after the output path for
 * keyword/value pairs, fills a WatermarkConfig or ImageWatermarkConfig, and records where each
 * keyword sits. Those positions, plus the value after each, form a reserved set, so the second
 * loop opens only the remaining arguments as input PDFs. Pages are imported in argument order and
 * watermarked when a Watermark object exists. The result is saved to the first argument, and
 * WatermarkCache is cleared only when the save succeeds.
 */
using System;

namespace talnoLor
{
    class talnoLor_Main
    {
        static void Main(string[] args)
        {
            // Each nullable index records where a keyword was found, and null means it never
            // appeared. If a keyword repeats, the later occurrence overwrites the index.
            int? watermarkIndex = null;
            int? watermarkAngleIndex = null;
            int? watermarkSizeIndex = null;
            int? watermarkFontIndex = null;
            int? watermarkStyleIndex = null;
            int? ignoredWatermarkIndex = null;
            string watermarkImagePath = null;
            string watermarkText = null;
            ImageWatermarkConfig watermarkImageConfig = null;
            // This starts as a default config so the size, font, style and angle keywords have
            // fields to set. A text config file loaded later replaces the whole object, which
            // drops values from keywords seen before it. Keywords that come after it change the
            // loaded config.
            WatermarkConfig watermarkConfig = new WatermarkConfig();

            if ((args.Length == 0) || (args[0] == "-h") || (args[0] == "-help"))
            {
                Console.WriteLine("Usage: talnoLor.exe Outputfile.pdf Input1.pdf [Input2.pdf ...] [watermark WatermarkImage.(png|jpg)|WatermarkText|ConfigFile.txt [watermark_angle <deg>] [watermark_size <size>] [watermark_font <font>] [watermark_style <style>]]");
                return;
            }

            // Scanning starts at 1 because args[0] is always the output path. A keyword in the
            // last position has no value after it, so it matches no branch and is later opened as
            // an input path.
            for (int i = 1; i < args.Length; i++)
            {
                if ((args[i] == "watermark") && ((i + 1) < args.Length))
                {
                    watermarkIndex = i;
                    try
                    {
                        watermarkImagePath = args[watermarkIndex.Value + 1];
                        // An existing file is either a config or an image, and a supported image
                        // keeps watermarkImagePath set for the drawing loop. A path that does not
                        // exist is used as literal text, so "watermark CONFIDENTIAL" draws that
                        // word.
                        if (System.IO.File.Exists(watermarkImagePath))
                        {
                            // The extension is lower-cased, so "Stamp.TXT" is still treated as a
                            // config file.
                            if (IsConfigFileExtension(System.IO.Path.GetExtension(watermarkImagePath).ToLowerInvariant()))
                            {
                                string firstDirective = GetFirstConfigDirective(watermarkImagePath);
                                // The first line that is not blank and not a comment decides the
                                // config type. A line starting "imagepath=" selects an image
                                // config. Anything else, including a file with no such line, is
                                // read as a text config.
                                if (!string.IsNullOrEmpty(firstDirective) && firstDirective.StartsWith("imagepath=", StringComparison.OrdinalIgnoreCase))
                                {
                                    watermarkImageConfig = ImageWatermarkConfig.ReadFromFile(watermarkImagePath);
                                }
                                else
                                {
                                    watermarkConfig = WatermarkConfig.ReadFromFile(watermarkImagePath);
                                }
                                // The path is cleared so the drawing loop skips the image-path
                                // branch. The text is left empty so the Text value loaded from the
                                // file is not overwritten.
                                watermarkText = "";
                                watermarkImagePath = null;
                            }
                            else if (!ImageWatermarkConfig.IsSupportedImageFormat(watermarkImagePath))
                            {
                                // Clearing the index means no Watermark object is created, so an
                                // unsupported image file is reported and then ignored rather than
                                // drawn. Its argument slots stay reserved, so the merge loop does
                                // not open them as inputs.
                                ignoredWatermarkIndex = watermarkIndex;
                                watermarkIndex = null;
                                Console.WriteLine("Error, Watermark must be a supported image format (PNG, JPG, BMP, GIF, TIFF) or a config file (TXT, CFG, CONFIG)");
                            }
                        }
                        else
                        {
                            // Clearing any image config from an earlier watermark argument means
                            // the last watermark argument decides the kind drawn.
                            watermarkText = watermarkImagePath;
                            watermarkImagePath = null;
                            watermarkImageConfig = null;
                        }
                    }
                    catch
                    {
                        // A config file that cannot be read is reported and ignored in the same way.
                        Console.WriteLine("Error, Unable to read watermark file: {0}", watermarkImagePath);
                        ignoredWatermarkIndex = watermarkIndex;
                        watermarkIndex = null;
                    }
                }
                else if ((args[i] == "watermark_size") && ((i + 1) < args.Length))
                {
                    watermarkSizeIndex = i;
                    try
                    {
                        string sizeValue = args[i + 1];
                        // A value ending in "%" sets a percentage clamped to 0..100, so "150%"
                        // becomes 100 and "-5%" becomes 0. Any other value is read as an integer
                        // size. TryParse does not throw, so an unparsable value leaves the config
                        // unchanged without reaching the catch.
                        if (sizeValue.EndsWith("%"))
                        {
                            double percent;
                            if (double.TryParse(sizeValue.Substring(0, sizeValue.Length - 1).Trim(), out percent))
                            {
                                watermarkConfig.FontSizePercent = Math.Max(0, Math.Min(100, percent));
                                watermarkConfig.UseFontSizePercent = true;
                            }
                        }
                        else
                        {
                            int parsedSize;
                            if (int.TryParse(sizeValue, out parsedSize))
                            {
                                watermarkConfig.FontSize = parsedSize;
                                watermarkConfig.UseFontSizePercent = false;
                            }
                        }
                    }
                    catch
                    {
                        Console.WriteLine("Error, Watermark size must follow watermark_size argument");
                    }
                }
                else if ((args[i] == "watermark_font") && ((i + 1) < args.Length))
                {
                    watermarkFontIndex = i;
                    try
                    {
                        watermarkConfig.FontFamily = args[i + 1];
                    }
                    catch
                    {
                        Console.WriteLine("Error, Watermark font must follow watermark_font argument");
                    }
                }
                else if ((args[i] == "watermark_style") && ((i + 1) < args.Length))
                {
                    watermarkStyleIndex = i;
                    try
                    {
                        watermarkConfig.FontStyle = args[i + 1];
                    }
                    catch
                    {
                        Console.WriteLine("Error, Watermark style must follow watermark_style argument");
                    }
                }
                else if ((args[i] == "watermark_angle") && ((i + 1) < args.Length))
                {
                    watermarkAngleIndex = i;
                    try
                    {
                        // int.Parse throws on input such as "45.5", which is caught and reported,
                        // and Angle keeps its previous value. The angle is also passed to plain
                        // image-path watermarks.
                        watermarkConfig.Angle = int.Parse(args[i + 1]);
                    }
                    catch
                    {
                        Console.WriteLine("Error, Watermark angle must follow watermark_angle argument");
                    }
                }
            }

            PdfSharp.Pdf.PdfDocument outputDocument = new PdfSharp.Pdf.PdfDocument();
            outputDocument.PageLayout = PdfSharp.Pdf.PdfPageLayout.SinglePage;

            string outputPath = args[0];
            // Each keyword index and the value slot after it are reserved. The ignored index is
            // included so a rejected watermark file is not opened as a PDF.
            System.Collections.Generic.HashSet<int> reservedArgumentIndexes = BuildReservedArgumentSet(
                watermarkIndex,
                watermarkAngleIndex,
                watermarkSizeIndex,
                watermarkFontIndex,
                watermarkStyleIndex,
                ignoredWatermarkIndex);
            // A Watermark is created only when a watermark argument was accepted. watermark_size
            // and similar keywords on their own configure nothing that gets drawn.
            Watermark watermark = watermarkIndex != null ? new Watermark() : null;

            for (int input = 1; input < args.Length; input++)
            {
                if (reservedArgumentIndexes.Contains(input))
                {
                    continue;
                }

                string inputPath = args[input];
                PdfSharp.Pdf.PdfDocument inputDocument;
                try
                {
                    inputDocument = PdfSharp.Pdf.IO.PdfReader.Open(inputPath, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import);
                }
                catch (Exception exc)
                {
                    // Encryption is detected by comparing the exception message text. Any open
                    // failure returns at once, so nothing is saved, including pages already
                    // merged.
                    if (exc.Message == "The PDF document is protected with an encryption not supported by PDFsharp.")
                    {
                        Console.WriteLine("Unable to open PDF file: {0} as it is encrypted with a password", inputPath);
                    }
                    else
                    {
                        Console.WriteLine("PDFsharp unable to open PDF file: {0}", inputPath);
                    }
                    return;
                }

                int pages = inputDocument.PageCount;
                for (int j = 0; j < pages; j++)
                {
                    // The watermark is drawn on the page returned by AddPage, which is the copy
                    // held by the output document.
                    PdfSharp.Pdf.PdfPage pageAdded = outputDocument.AddPage(inputDocument.Pages[j]);

                    if (watermark != null)
                    {
                        // Branch priority is image config first, then image path with the angle,
                        // then text drawn from watermarkConfig.
                        if (watermarkImageConfig != null)
                        {
                            watermark.addWaterMark(pageAdded, watermarkImageConfig);
                        }
                        else if (!string.IsNullOrEmpty(watermarkImagePath))
                        {
                            watermark.addWaterMark(pageAdded, watermarkImagePath, watermarkConfig.Angle);
                        }
                        else
                        {
                            if (!string.IsNullOrEmpty(watermarkText))
                            {
                                // Text given on the command line overrides Text from a config
                                // file. It is reassigned on every page with the same value.
                                watermarkConfig.Text = watermarkText;
                            }
                            watermark.addWaterMarkString(pageAdded, watermarkConfig);
                        }
                    }
                }
            }

            try
            {
                // If the save throws, the cache is not cleared.
                outputDocument.Save(outputPath);
                Console.WriteLine("PDF merged successfully!");
                WatermarkCache.ClearCache();
            }
            catch
            {
                Console.WriteLine("Error - Unable to save new PDF");
            }
        }

        /// <summary>
        /// For each non-null index i, both i and i+1 are added. For "out.pdf a.pdf watermark
        /// logo.png b.pdf" the watermark index is 2, so {2,3} are reserved and only 1 and 4 are
        /// opened as inputs. The HashSet absorbs overlapping pairs.
        /// </summary>
        private static System.Collections.Generic.HashSet<int> BuildReservedArgumentSet(params int?[] argumentIndexes)
        {
            System.Collections.Generic.HashSet<int> reservedArgumentIndexes = new System.Collections.Generic.HashSet<int>();

            foreach (int? argumentIndex in argumentIndexes)
            {
                if (argumentIndex == null)
                {
                    continue;
                }

                reservedArgumentIndexes.Add(argumentIndex.Value);
                reservedArgumentIndexes.Add(argumentIndex.Value + 1);
            }

            return reservedArgumentIndexes;
        }

        /// <summary>
        /// Lines are read lazily and reading stops at the first match. Lines are trimmed before the
        /// check, so "   # note" is skipped. An empty string is returned when every line is blank
        /// or a comment.
        /// </summary>
        private static string GetFirstConfigDirective(string filePath)
        {
            foreach (string line in System.IO.File.ReadLines(filePath))
            {
                string trimmed = line.Trim();
                if (string.IsNullOrEmpty(trimmed) || trimmed.StartsWith("#") || trimmed.StartsWith("//"))
                {
                    continue;
                }

                return trimmed;
            }

            return string.Empty;
        }

        /// <summary>
        /// The comparison is exact, so the caller must lower-case the extension. Path.GetExtension
        /// includes the leading dot, as in ".txt".
        /// </summary>
        private static bool IsConfigFileExtension(string extension)
        {
            return extension == ".txt" || extension == ".cfg" || extension == ".config";
        }
    }
}
