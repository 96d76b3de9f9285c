using System;
using System.Globalization;
using System.IO;

namespace talnoLor
{
    /// <summary>
    /// Configuration class for Word-style text watermark settings
    /// </summary>
    public class WatermarkConfig
    {
        /// <summary>
        /// Watermark text content
        /// </summary>
        public string Text { get; set; }

        /// <summary>
        /// Font family name (e.g. "Arial", "Calibri")
        /// </summary>
        public string FontFamily { get; set; }

        /// <summary>
        /// Font size in points (e.g. 12, 24, 500)
        /// </summary>
        public int FontSize { get; set; }

        /// <summary>
        /// Font size as a percentage of the diagonal of the page.
        /// </summary>
        public double FontSizePercent { get; set; }

        /// <summary>
        /// Is font size calculation by percentage of the diagonal of the page.
        /// </summary>
        public bool UseFontSizePercent { get; set; }

        /// <summary>
        /// Font style: "Regular", "Bold", "Italic", "BoldItalic"
        /// </summary>
        public string FontStyle { get; set; }

        /// <summary>
        /// RGB Red color component (0-255)
        /// </summary>
        public int Red { get; set; }

        /// <summary>
        /// RGB Green color component (0-255)
        /// </summary>
        public int Green { get; set; }

        /// <summary>
        /// RGB Blue color component (0-255)
        /// </summary>
        public int Blue { get; set; }

        /// <summary>
        /// Transparency: 0=transparent, 255=opaque
        /// </summary>
        public int Transparency { get; set; }

        /// <summary>
        /// Rotation angle in degrees
        /// </summary>
        public int Angle { get; set; }

        /// <summary>
        /// Vertical position: "Center", "Top", "Bottom"
        /// </summary>
        public string VerticalPosition { get; set; }

        /// <summary>
        /// Horizontal position: "Center", "Left", "Right"
        /// </summary>
        public string HorizontalPosition { get; set; }

        /// <summary>
        /// Whether to draw text outline
        /// </summary>
        public bool UseOutline { get; set; }

        /// <summary>
        /// Outline width in points
        /// </summary>
        public int OutlineWidth { get; set; }

        /// <summary>
        /// Outline RGB red component
        /// </summary>
        public int OutlineRed { get; set; }

        /// <summary>
        /// Outline RGB green component
        /// </summary>
        public int OutlineGreen { get; set; }

        /// <summary>
        /// Outline RGB blue component
        /// </summary>
        public int OutlineBlue { get; set; }

        /// <summary>
        /// Outline transparency: 0=transparent, 255=opaque
        /// </summary>
        public int OutlineTransparency { get; set; }

        /// <summary>
        /// Creates a default configuration
        /// </summary>
        public WatermarkConfig()
        {
            // An empty Text still reaches DrawString and draws nothing. The 500-point default
            // suits a full-page diagonal mark.
            Text = "";
            FontFamily = "Arial";
            FontSize = 500;
            FontSizePercent = 0.0;
            UseFontSizePercent = false;
            FontStyle = "BoldItalic";
            Red = 255;
            Green = 0;
            Blue = 0;
            // The value 50 out of 255 makes the default text about 20 percent opaque.
            Transparency = 50;
            Angle = -45;
            VerticalPosition = "Center";
            HorizontalPosition = "Center";
            UseOutline = false;
            OutlineWidth = 2;
            OutlineRed = 0;
            OutlineGreen = 0;
            OutlineBlue = 0;
            OutlineTransparency = 255;
        }

        /// <summary>
        /// Calculates actual font size based on page dimensions
        /// </summary>
        /// <param name="pageWidth">Page width in points</param>
        /// <param name="pageHeight">Page height in points</param>
        /// <returns>Calculated font size</returns>
        public int GetActualFontSize(double pageWidth, double pageHeight)
        {
            if (UseFontSizePercent)
            {
                // The size is a percentage of the page diagonal, truncated to an integer. For
                // example, a 612x792 page has a diagonal of about 1000.9; at 5 percent the font is
                // 50. A percentage of 0 gives size 0.
                return (int)(Math.Sqrt(pageWidth * pageWidth + pageHeight * pageHeight) * FontSizePercent / 100.0);
            }
            return FontSize;
        }

        /// <summary>
        /// Reads configuration from a key=value format text file
        /// </summary>
        /// <param name="filePath">Path to the configuration file</param>
        /// <returns>WatermarkConfig instance</returns>
        public static WatermarkConfig ReadFromFile(string filePath)
        {
            WatermarkConfig config = new WatermarkConfig();

            if (!File.Exists(filePath))
            {
                Console.WriteLine("Warning: Watermark config file not found: {0}", filePath);
                return config;
            }

            try
            {
                string[] lines = File.ReadAllLines(filePath);

                foreach (string line in lines)
                {
                    // Skip empty lines and comments
                    if (string.IsNullOrWhiteSpace(line) || line.TrimStart().StartsWith("#") || line.TrimStart().StartsWith("//"))
                        continue;

                    // Split key and value
                    string[] keyValue = line.Split(new char[] { '=' }, 2);
                    if (keyValue.Length != 2)
                        continue;

                    string key = keyValue[0].Trim();
                    string value = keyValue[1].Trim();

                    // Set configuration values based on key
                    switch (key.ToLowerInvariant())
                    {
                        case "text":
                            config.Text = value;
                            break;

                        case "fontfamily":
                            config.FontFamily = value;
                            break;

                        case "fontsize":
                            // Parse as percentage if ends with '%', otherwise as an integer.
                            if (value.EndsWith("%"))
                            {
                                var trimmed = value.Substring(0, value.Length - 1).Trim();
                                if (double.TryParse(trimmed, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out double pct))
                                {
                                    config.FontSizePercent = Math.Max(0, Math.Min(100, pct));
                                    config.UseFontSizePercent = true;
                                }
                            }
                            else
                            {
                                if (int.TryParse(value, out int size))
                                {
                                    // A point size is not clamped, so 0 or a negative value passes
                                    // through to XFont.
                                    config.FontSize = size;
                                    config.UseFontSizePercent = false;
                                }
                            }
                            break;

                        case "fontstyle":
                            // The style is stored as written. CreateFont matches it
                            // case-sensitively and treats any other spelling as BoldItalic.
                            config.FontStyle = value;
                            break;

                        case "red":
                            if (int.TryParse(value, out int red))
                                config.Red = ClampByte(red);
                            break;

                        case "green":
                            if (int.TryParse(value, out int green))
                                config.Green = ClampByte(green);
                            break;

                        case "blue":
                            if (int.TryParse(value, out int blue))
                                config.Blue = ClampByte(blue);
                            break;

                        case "transparency":
                            if (int.TryParse(value, out int trans))
                                config.Transparency = ClampByte(trans);
                            break;

                        case "angle":
                            if (int.TryParse(value, out int angle))
                                config.Angle = angle;
                            break;

                        case "verticalposition":
                            // An unrecognised value resets the position to "Center" rather than
                            // keeping the previous one.
                            config.VerticalPosition = NormalizeVerticalPosition(value);
                            break;

                        case "horizontalposition":
                            config.HorizontalPosition = NormalizeHorizontalPosition(value);
                            break;

                        case "useoutline":
                            if (bool.TryParse(value, out bool outline))
                                config.UseOutline = outline;
                            break;

                        case "outlinewidth":
                            if (int.TryParse(value, out int outlineWidth))
                                config.OutlineWidth = Math.Max(1, outlineWidth);
                            break;

                        case "outlinered":
                            if (int.TryParse(value, out int outlineRed))
                                config.OutlineRed = ClampByte(outlineRed);
                            break;

                        case "outlinegreen":
                            if (int.TryParse(value, out int outlineGreen))
                                config.OutlineGreen = ClampByte(outlineGreen);
                            break;

                        case "outlineblue":
                            if (int.TryParse(value, out int outlineBlue))
                                config.OutlineBlue = ClampByte(outlineBlue);
                            break;

                        case "outlinetransparency":
                            if (int.TryParse(value, out int outlineTrans))
                                config.OutlineTransparency = ClampByte(outlineTrans);
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error reading watermark config file: {0}", ex.Message);
            }

            return config;
        }

        /// <summary>
        /// This clamps a colour or alpha to the byte range that XColor.FromArgb accepts. For
        /// example, 300 becomes 255.
        /// </summary>
        private static int ClampByte(int value)
        {
            return Math.Max(0, Math.Min(255, value));
        }

        private static string NormalizeHorizontalPosition(string value)
        {
            var normalized = value.Trim();
            if (normalized.Equals("left", StringComparison.OrdinalIgnoreCase) ||
                normalized.Equals("right", StringComparison.OrdinalIgnoreCase))
            {
                // The matched value is returned with its original casing. GetTextPosition
                // lowercases before comparing.
                return normalized;
            }

            return "Center";
        }

        private static string NormalizeVerticalPosition(string value)
        {
            var normalized = value.Trim();
            if (normalized.Equals("top", StringComparison.OrdinalIgnoreCase) ||
                normalized.Equals("bottom", StringComparison.OrdinalIgnoreCase))
            {
                return normalized;
            }

            return "Center";
        }
    }
}
