using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace talnoLor
{
    /// <summary>
    /// Configuration class for image watermark settings read from a configuration file
    /// </summary>
    public class ImageWatermarkConfig
    {
        /// <summary>
        /// Compared ignoring case, so ".PNG" and ".Tif" pass. Only the extension is checked here;
        /// the file content is never inspected.
        /// </summary>
        private static readonly HashSet<string> SupportedImageExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".tiff", ".tif"
        };

        /// <summary>
        /// Path to the image watermark file (PNG, JPG, BMP, GIF, etc.)
        /// </summary>
        public string ImagePath { get; set; }

        /// <summary>
        /// Scale percentage for watermark image (0-200%)
        /// </summary>
        public double ScalePercent { get; set; }

        /// <summary>
        /// Transparency of watermark (0=transparent, 255=opaque)
        /// </summary>
        public int Transparency { get; set; }

        /// <summary>
        /// Rotation angle in degrees
        /// </summary>
        public int Angle { get; set; }

        /// <summary>
        /// Position on page: Center, TopLeft, TopRight, BottomLeft, BottomRight
        /// </summary>
        public string Position { get; set; }

        /// <summary>
        /// If true, watermark is drawn behind content; if false, in front
        /// </summary>
        public bool BehindContent { get; set; }

        /// <summary>
        /// Whether to enable caching for the watermark image (recommended for repeated use)
        /// </summary>
        public bool EnableCaching { get; set; }

        /// <summary>
        /// Whether to tile the watermark across the page
        /// </summary>
        public bool EnableTiling { get; set; }

        /// <summary>
        /// Horizontal spacing between tiles as percentage of image width
        /// </summary>
        public int TileSpacingX { get; set; }

        /// <summary>
        /// Vertical spacing between tiles as percentage of image height
        /// </summary>
        public int TileSpacingY { get; set; }

        /// <summary>
        /// Maximum width allowed for the watermark asset before drawing.
        /// Larger images are downscaled so a smaller bitmap is drawn.
        /// Set to 0 to disable width capping.
        /// </summary>
        public int MaxImageWidth { get; set; }

        /// <summary>
        /// Maximum height allowed for the watermark asset before drawing.
        /// Larger images are downscaled so a smaller bitmap is drawn.
        /// Set to 0 to disable height capping.
        /// </summary>
        public int MaxImageHeight { get; set; }

        /// <summary>
        /// These defaults apply to every key that is missing from the settings file or fails to
        /// parse. MaxImageWidth and MaxImageHeight of 0 mean no capping.
        /// </summary>
        public ImageWatermarkConfig()
        {
            ImagePath = "";
            ScalePercent = 75.0;
            Transparency = 255;
            Angle = -45;
            Position = "Center";
            BehindContent = false;
            EnableCaching = true;
            EnableTiling = false;
            TileSpacingX = 150;
            TileSpacingY = 150;
            MaxImageWidth = 0;
            MaxImageHeight = 0;
        }

        /// <summary>
        /// Reads watermark image configuration from key=value format text file
        /// </summary>
        public static ImageWatermarkConfig ReadFromFile(string filePath)
        {
            // Every failure returns this config: a missing file, an unreadable file, or a bad
            // line. The caller never gets null and never sees an exception from here.
            var config = new ImageWatermarkConfig();

            if (!File.Exists(filePath))
            {
                Console.WriteLine("Warning: Image watermark config file not found: {0}", filePath);
                return config;
            }

            try
            {
                var lines = File.ReadAllLines(filePath);

                foreach (var line in lines)
                {
                    // Lines starting with "#" or "//" after leading whitespace are comments. A
                    // comment placed after a value on the same line is not stripped; it becomes
                    // part of the value.
                    if (string.IsNullOrWhiteSpace(line) || line.TrimStart().StartsWith("#") || line.TrimStart().StartsWith("//"))
                        continue;

                    // The split has a limit of 2, so only the first '=' divides key from value. An
                    // image path that contains '=' survives intact.
                    var keyValue = line.Split(new[] { '=' }, 2);
                    if (keyValue.Length != 2)
                        continue;

                    var key = keyValue[0].Trim();
                    var value = keyValue[1].Trim();

                    // Keys are matched regardless of case. Unknown keys are ignored without a
                    // warning. When a key repeats, the last valid occurrence wins.
                    switch (key.ToLowerInvariant())
                    {
                        case "imagepath":
                            config.ImagePath = value;
                            break;

                        case "scalepercent":
                            // The invariant culture reads "75.5" the same on every machine. A
                            // failed parse keeps the previous value.
                            if (double.TryParse(value, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out double sp))
                                config.ScalePercent = Math.Max(0, Math.Min(200, sp));
                            break;

                        case "transparency":
                            if (int.TryParse(value, out int trans))
                                config.Transparency = Math.Max(0, Math.Min(255, trans));
                            break;

                        case "angle":
                            if (int.TryParse(value, out int angle))
                                config.Angle = angle;
                            break;

                        case "position":
                            // A value outside the five names is ignored, and the previous Position
                            // is kept. The casing from the file is stored as written; the renderer
                            // lowercases it before comparing.
                            if (value.Equals("Center", StringComparison.OrdinalIgnoreCase) ||
                                value.Equals("TopLeft", StringComparison.OrdinalIgnoreCase) ||
                                value.Equals("TopRight", StringComparison.OrdinalIgnoreCase) ||
                                value.Equals("BottomLeft", StringComparison.OrdinalIgnoreCase) ||
                                value.Equals("BottomRight", StringComparison.OrdinalIgnoreCase))
                            {
                                config.Position = value;
                            }
                            break;

                        case "behindcontent":
                            // bool.TryParse accepts only "true" or "false", in any case. "1" or
                            // "yes" leaves the setting unchanged.
                            if (bool.TryParse(value, out bool behind))
                                config.BehindContent = behind;
                            break;

                        case "enablecaching":
                            if (bool.TryParse(value, out bool cache))
                                config.EnableCaching = cache;
                            break;

                        case "enabletiling":
                            if (bool.TryParse(value, out bool tile))
                                config.EnableTiling = tile;
                            break;

                        case "tilespacingx":
                            if (int.TryParse(value, out int tileX))
                                config.TileSpacingX = Math.Max(1, tileX);
                            break;

                        case "tilespacingy":
                            if (int.TryParse(value, out int tileY))
                                config.TileSpacingY = Math.Max(1, tileY);
                            break;

                        case "maximagewidth":
                            if (int.TryParse(value, out int maxImageWidth))
                                config.MaxImageWidth = Math.Max(0, maxImageWidth);
                            break;

                        case "maximageheight":
                            if (int.TryParse(value, out int maxImageHeight))
                                config.MaxImageHeight = Math.Max(0, maxImageHeight);
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error reading image watermark config file: {0}", ex.Message);
            }

            return config;
        }

        /// <summary>
        /// Validates configuration
        /// </summary>
        public bool IsValid()
        {
            // An empty ImagePath fails quietly. The other two checks print the reason before
            // returning false.
            if (string.IsNullOrWhiteSpace(ImagePath))
                return false;

            if (!File.Exists(ImagePath))
            {
                Console.WriteLine("Error: Image watermark file does not exist: {0}", ImagePath);
                return false;
            }

            // Check for supported image format
            if (!IsSupportedImageFormat(ImagePath))
            {
                Console.WriteLine("Error: Unsupported image format: {0}", Path.GetExtension(ImagePath));
                return false;
            }

            return true;
        }

        /// <summary>
        /// Checks if file extension is a supported image format
        /// </summary>
        public static bool IsSupportedImageFormat(string filePath)
        {
            var extension = Path.GetExtension(filePath);
            return SupportedImageExtensions.Contains(extension);
        }
    }
}
