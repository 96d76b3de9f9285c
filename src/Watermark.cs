/*
 * Draws image or text watermarks onto PDFsharp pages. For images, the path overload builds a
 * config and hands it to the config overload. That overload validates the config, can downscale
 * the file into a temp-folder cache, and turns formats other than PNG and JPEG into a PNG. It then
 * loads an XImage, either fresh or from a shared dictionary, and draws it once or tiled. Text
 * watermarks take a font size from the page diagonal or a fixed value and rotate about the page
 * centre. WatermarkCache holds the only shared state: the static dictionary behind one lock, plus
 * two folders under the temp path.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Security.Cryptography;
using System.Text;

using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;

namespace talnoLor
{
    /// <summary>
    /// Image drawing fakes transparency by laying a white rectangle over the image, so the
    /// watermark fades toward white rather than letting page content show through.
    /// </summary>
    internal class Watermark
    {
        private const double DefaultScalePercent = 75.0;
        /// <summary>
        /// Used only by the path overload; with the overlay rule below, 153 gives a white overlay
        /// of about 40% opacity.
        /// </summary>
        private const int DefaultImageTransparency = 153;
        /// <summary>
        /// Overlay opacities at or below this are skipped; transparency 253 to 255 gives at most
        /// 2/255 ≈ 0.0078 and draws no overlay, while 252 gives 3/255 ≈ 0.0118 and does.
        /// </summary>
        private const double OverlayThreshold = 0.01;
        /// <summary>
        /// Distance in points from the page edges for corner placements of images and for top,
        /// bottom, left and right placement of text.
        /// </summary>
        private const double PositionMargin = 20.0;

        /// <summary>
        /// Adds an image watermark from a path with default settings
        /// </summary>
        public void addWaterMark(PdfPage watermarkPage, string watermarkPath, int watermarkangle)
        {
            // The check is repeated here so that a missing file gets this warning; IsValid in the
            // other overload would reject it with its own message.
            if (!File.Exists(watermarkPath))
            {
                Console.WriteLine("Warning: Watermark image file does not exist: {0}", watermarkPath);
                return;
            }

            // Per-call loading (EnableCaching false) means a non-PNG/JPEG source is turned into a
            // temporary PNG that is deleted once drawing ends.
            var config = new ImageWatermarkConfig
            {
                ImagePath = watermarkPath,
                ScalePercent = DefaultScalePercent,
                Transparency = DefaultImageTransparency,
                Angle = watermarkangle,
                Position = "Center",
                BehindContent = true,
                EnableCaching = false,
                EnableTiling = false
            };

            addWaterMark(watermarkPage, config);
        }

        /// <summary>
        /// Adds an image watermark with full configuration options
        /// </summary>
        public void addWaterMark(PdfPage watermarkPage, ImageWatermarkConfig config)
        {
            // IsValid rejects an empty path, a missing file or an extension outside the supported
            // set, and this method then returns without drawing anything.
            if (config == null || !config.IsValid())
                return;

            XGraphics wgfx = null;
            XImage image = null;
            // Kept outside the try so that finally can release the image and any temporary file
            // even when drawing fails partway.
            WatermarkCache.LoadedImage cachedImage = null;

            var imagePath = config.ImagePath;
            try
            {
                // With both caps at zero the original file is used; otherwise
                // PreScaleImageIfNeeded returns either the original path or a downscaled copy in
                // the cache folder.
                if (config.MaxImageWidth > 0 || config.MaxImageHeight > 0)
                {
                    imagePath = WatermarkCache.PreScaleImageIfNeeded(config.ImagePath, config.MaxImageWidth, config.MaxImageHeight);
                }

                // Load image from file or cache
                cachedImage = WatermarkCache.GetImage(imagePath, config.EnableCaching);
                // The LoadedImage wrapper decides ownership: a per-call image is disposed in
                // finally, while a cached one stays in the shared dictionary.
                image = cachedImage.Image;

                // Prepend writes the watermark before the existing page content, so text and
                // images paint over it; Append writes it after, on top.
                var renderOptions = config.BehindContent
                    ? XGraphicsPdfPageOptions.Prepend
                    : XGraphicsPdfPageOptions.Append;
                wgfx = XGraphics.FromPdfPage(watermarkPage, renderOptions);

                // Image size in points comes from its pixel size and resolution. The scale factor
                // is computed against the page size in points, so both sides of the ratio use the
                // same unit.
                double imageWidth = image.PointWidth;
                double imageHeight = image.PointHeight;
                double pageWidth = watermarkPage.Width.Point;
                double pageHeight = watermarkPage.Height.Point;

                // Paired with the Restore below so the rotation and scaling applied while drawing
                // are undone before the graphics object is released.
                XGraphicsState state = wgfx.Save();

                if (config.EnableTiling)
                {
                    RenderTiledWatermark(wgfx, image, config, pageWidth, pageHeight, imageWidth, imageHeight);
                }
                else
                {
                    RenderSingleWatermark(wgfx, image, config, pageWidth, pageHeight, imageWidth, imageHeight);
                }

                wgfx.Restore(state);
            }
            catch (FileNotFoundException)
            {
                // These messages report the configured path, even when drawing used a pre-scaled
                // or converted copy.
                Console.WriteLine("Error: Watermark image file not found: {0}", config.ImagePath);
            }
            catch (UnauthorizedAccessException)
            {
                Console.WriteLine("Error: Access denied to watermark image file: {0}", config.ImagePath);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error loading watermark image {0}: {1}", config.ImagePath, ex.Message);
            }
            finally
            {
                // The page graphics are released first, then the image they drew; for per-call
                // loads the image's temporary PNG is deleted at that point.
                if (wgfx != null)
                    wgfx.Dispose();

                cachedImage?.Dispose();
            }
        }

        /// <summary>
        /// Adds a text watermark to a page
        /// </summary>
        public void addWaterMarkString(PdfPage watermarkPage, WatermarkConfig config)
        {
            // Enable font use under Windows when necessary
            GlobalFontSettings.UseWindowsFontsUnderWindows = true;
            // Where there is no Windows fonts folder, fontconfig picks the font files instead.
            GlobalFontSettings.FallbackFontResolver ??= new FontConfigFontResolver();

            double pageWidth = watermarkPage.Width.Point;
            double pageHeight = watermarkPage.Height.Point;

            // Determine actual font size
            int actualFontSize = config.GetActualFontSize(pageWidth, pageHeight);
            XFont font = CreateFont(config.FontFamily, actualFontSize, config.FontStyle);
            // Append draws the text after the existing page content, so text watermarks always sit
            // on top.
            XGraphics gfx = XGraphics.FromPdfPage(watermarkPage, XGraphicsPdfPageOptions.Append);
            // The measured box is what GetTextPosition uses to centre or align the text.
            XSize size = gfx.MeasureString(config.Text, font);

            // Rotate the watermark text
            gfx.TranslateTransform(pageWidth / 2, pageHeight / 2);
            // Rotating about the page centre keeps centred text centred; text placed at a side or
            // corner swings around the page centre, not around itself.
            gfx.RotateTransform(config.Angle);
            gfx.TranslateTransform(-pageWidth / 2, -pageHeight / 2);

            // String format: Use top-left corner as the coordinate origin
            XStringFormat format = new XStringFormat();
            // Near/Near makes the text position the top-left of the text box, matching how
            // GetTextPosition computes it.
            format.Alignment = XStringAlignment.Near;
            format.LineAlignment = XLineAlignment.Near;

            // Calculate text position based on config
            XPoint textPosition = GetTextPosition(pageWidth, pageHeight, size, config);

            // Optionally draw outline
            if (config.UseOutline)
            {
                // The outline copies are drawn before the main text so the fill lands on top of
                // them.
                DrawTextOutline(gfx, config, font, format, textPosition);
            }

            // Main text
            XSolidBrush brush = new XSolidBrush(XColor.FromArgb(config.Transparency, config.Red, config.Green, config.Blue));
            // Transparency is the alpha of the fill colour, so 50 (the default) gives a faint red
            // at about 20% opacity.
            gfx.DrawString(config.Text, font, brush, textPosition, format);

            // Clean up
            gfx.Dispose();
        }

        /// <summary>
        /// Render single watermark image at specified position
        /// </summary>
        private void RenderSingleWatermark(XGraphics wgfx, XImage image, ImageWatermarkConfig config,
            double pageWidth, double pageHeight, double imageWidth, double imageHeight)
        {
            // Calculate scale factor: keep image inside page with correct aspect ratio
            double scaleFactor = GetScaleFactor(pageWidth, pageHeight, imageWidth, imageHeight, config.ScalePercent);

            // Calculate scaled size
            double scaledWidth = imageWidth * scaleFactor;
            // Example: an A4 page of 595 x 842 points and a 1000 x 500 image at 75% give a factor
            // of min(0.595, 1.684) × 0.75 = 0.44625, so the image is 446.25 x 223.125.
            double scaledHeight = imageHeight * scaleFactor;

            // Calculate destination position
            double destX = (pageWidth - scaledWidth) / 2;
            // Centred by default: in the example, destX = (595 − 446.25) / 2 = 74.375.
            double destY = (pageHeight - scaledHeight) / 2;

            // Position keeps the casing it was read with, so it is lowercased here; any other
            // value falls through to centre.
            switch (config.Position.ToLowerInvariant())
            {
                case "topleft":
                    destX = PositionMargin;
                    destY = PositionMargin;
                    break;
                case "topright":
                    // In the example, top right gives destX = 595 − 20 − 446.25 = 128.75.
                    destX = pageWidth - PositionMargin - scaledWidth;
                    destY = PositionMargin;
                    break;
                case "bottomleft":
                    destX = PositionMargin;
                    destY = pageHeight - PositionMargin - scaledHeight;
                    break;
                case "bottomright":
                    destX = pageWidth - PositionMargin - scaledWidth;
                    destY = pageHeight - PositionMargin - scaledHeight;
                    break;
                case "center":
                default:
                    break;
            }

            // Apply transformations
            double imageCenterX = destX + (scaledWidth / 2);
            double imageCenterY = destY + (scaledHeight / 2);

            // PDFsharp prepends each transform, so the image is first shifted so its centre is at
            // the origin, then scaled, rotated, and finally moved to the destination centre; the
            // drawn size matches scaledWidth x scaledHeight.
            wgfx.TranslateTransform(imageCenterX, imageCenterY);
            wgfx.RotateTransform(config.Angle);
            wgfx.ScaleTransform(scaleFactor);
            wgfx.TranslateTransform(-imageWidth / 2, -imageHeight / 2);

            // Draw image with transparency
            DrawImageWithTransparency(wgfx, image, config.Transparency);
        }

        /// <summary>
        /// Render tiled watermark across the page
        /// </summary>
        private void RenderTiledWatermark(XGraphics wgfx, XImage image, ImageWatermarkConfig config,
            double pageWidth, double pageHeight, double imageWidth, double imageHeight)
        {
            // Calculate scale factor: keep image inside page with correct aspect ratio
            double scaleFactor = GetScaleFactor(pageWidth, pageHeight, imageWidth, imageHeight, config.ScalePercent);

            double scaledWidth = imageWidth * scaleFactor;
            double scaledHeight = imageHeight * scaleFactor;

            // Calculate tile spacing (as percentage of image size)
            double spacingX = scaledWidth * (config.TileSpacingX / 100.0);
            // Spacing is measured from one tile's top-left corner to the next, so 150% leaves a
            // gap of half a scaled image between tiles, and 100% makes them touch.
            double spacingY = scaledHeight * (config.TileSpacingY / 100.0);

            // Nothing to tile when the scaled image has no size
            if (!(spacingX > 0) || !(spacingY > 0))
                return;

            // Calculate number of tiles
            int tilesX = (int)Math.Ceiling(pageWidth / spacingX) + 1;
            // The +1 adds a column and a row; the count is used only to centre the grid below, and
            // the loops run on until the page plus one image size is covered.
            int tilesY = (int)Math.Ceiling(pageHeight / spacingY) + 1;

            // Calculate starting offset to center tiling
            double offsetX = (pageWidth - (tilesX - 1) * spacingX) / 2;
            // Example: with scaled width 446.25 and 150% spacing, spacingX = 669.375 and tilesX =
            // 2, so offsetX = (595 − 669.375) / 2 = −37.1875 and the loop draws columns at
            // −37.1875 and 632.1875.
            double offsetY = (pageHeight - (tilesY - 1) * spacingY) / 2;

            // Render tiles
            for (double x = offsetX; x < pageWidth + scaledWidth; x += spacingX)
            {
                for (double y = offsetY; y < pageHeight + scaledHeight; y += spacingY)
                {
                    // Each tile saves and restores the state, so its transforms start from the
                    // same base and do not add up across tiles.
                    XGraphicsState state = wgfx.Save();

                    // Apply transformations for this tile
                    wgfx.TranslateTransform(x + scaledWidth / 2, y + scaledHeight / 2);
                    // Scaling before rotating gives the same result as the single-image order,
                    // because a uniform scale and a rotation commute.
                    wgfx.ScaleTransform(scaleFactor);
                    wgfx.RotateTransform(config.Angle);
                    wgfx.TranslateTransform(-imageWidth / 2, -imageHeight / 2);

                    // Draw tile
                    DrawImageWithTransparency(wgfx, image, config.Transparency);

                    wgfx.Restore(state);
                }
            }
        }

        /// <summary>
        /// Create XFont based on font family and style
        /// </summary>
        private XFont CreateFont(string fontFamily, int fontSize, string fontStyle)
        {
            // The match is case-sensitive: "bold" or a null style falls to the default and gives
            // BoldItalic.
            switch (fontStyle)
            {
                case "Regular":
                    return new XFont(fontFamily, fontSize, XFontStyleEx.Regular);
                case "Bold":
                    return new XFont(fontFamily, fontSize, XFontStyleEx.Bold);
                case "Italic":
                    return new XFont(fontFamily, fontSize, XFontStyleEx.Italic);
                case "BoldItalic":
                default:
                    return new XFont(fontFamily, fontSize, XFontStyleEx.BoldItalic);
            }
        }

        /// <summary>
        /// Draw image with transparency adjustment
        /// </summary>
        private void DrawImageWithTransparency(XGraphics graphics, XImage image, int transparency)
        {
            // Drawn at the origin in the image's own point size; the callers' transforms place and
            // scale it.
            graphics.DrawImage(image, 0, 0);

            var clampedTransparency = Math.Max(0, Math.Min(255, transparency));
            // Example: transparency 153 gives alpha = 1 − 0.6 = 0.4 and an overlay alpha of about
            // 102; transparency 0 gives a fully opaque white rectangle that hides the image.
            var alpha = 1.0 - (clampedTransparency / 255.0);
            if (alpha > OverlayThreshold)
            {
                var overlayBrush = new XSolidBrush(XColor.FromArgb((int)(alpha * 255), 255, 255, 255));
                // The rectangle matches the image bounds in the same transformed space, so it
                // rotates and scales with the image.
                graphics.DrawRectangle(overlayBrush, 0, 0, image.PointWidth, image.PointHeight);
            }
        }

        /// <summary>
        /// Draw text outline (for text watermarks)
        /// </summary>
        private void DrawTextOutline(XGraphics graphics, WatermarkConfig config, XFont font, XStringFormat format, XPoint textPosition)
        {
            // Half the width is used as the offset radius; OutlineWidth 2 shifts each copy by 1
            // point.
            double outlineWidth = config.OutlineWidth / 2.0;
            XSolidBrush outlineBrush = new XSolidBrush(XColor.FromArgb(
                config.OutlineTransparency,
                config.OutlineRed,
                config.OutlineGreen,
                config.OutlineBlue));

            // Draw outline in 8 directions
            for (int angle = 0; angle < 360; angle += 45)
            {
                // Eight copies at 45° steps. At 45° the offset is about (0.707, 0.707), and
                // because y grows downward in XGraphics that copy sits lower right.
                double radians = angle * Math.PI / 180;
                double offsetX = Math.Cos(radians) * outlineWidth;
                double offsetY = Math.Sin(radians) * outlineWidth;

                graphics.DrawString(config.Text, font, outlineBrush,
                    CreatePoint(textPosition.X + offsetX, textPosition.Y + offsetY), format);
            }
        }

        /// <summary>
        /// Calculate text position based on configuration
        /// </summary>
        private XPoint GetTextPosition(double pageWidth, double pageHeight, XSize size, WatermarkConfig config)
        {
            double xPosition = (pageWidth - size.Width) / 2;
            double yPosition = (pageHeight - size.Height) / 2;

            // Vertical and horizontal placement are handled separately, and unknown values keep
            // the centred coordinate computed above.
            switch (config.VerticalPosition.ToLowerInvariant())
            {
                case "bottom":
                    yPosition = pageHeight - size.Height - PositionMargin;
                    break;
                case "top":
                    yPosition = PositionMargin;
                    break;
                case "center":
                default:
                    break;
            }

            switch (config.HorizontalPosition.ToLowerInvariant())
            {
                case "left":
                    xPosition = PositionMargin;
                    break;
                case "right":
                    // Example: text 300 points wide on a 595-point page gives x = 595 − 300 − 20 =
                    // 275.
                    xPosition = pageWidth - size.Width - PositionMargin;
                    break;
                case "center":
                default:
                    break;
            }

            return CreatePoint(xPosition, yPosition);
        }

        /// <summary>
        /// Calculates a page-fitting scale factor that preserves aspect ratio.
        /// scalePercent is the percentage of the fitted page dimensions.
        /// </summary>
        private double GetScaleFactor(double pageWidth, double pageHeight, double imageWidth, double imageHeight, double scalePercent)
        {
            // The smaller of the two fit ratios keeps the whole image inside the page before the
            // percentage is applied; 100% makes the image touch the nearer pair of page edges.
            return Math.Min(pageWidth / imageWidth, pageHeight / imageHeight) * (scalePercent / 100.0);
        }

        /// <summary>
        /// Creates a PDFsharp point
        /// </summary>
        private XPoint CreatePoint(double xPosition, double yPosition)
        {
            return new XPoint(xPosition, yPosition);
        }
    }

    internal static class WatermarkCache
    {
        /// <summary>
        /// Guards both the image dictionary and the creation of converted PNG files in the cache
        /// folder.
        /// </summary>
        private static readonly object CacheLock = new object();
        /// <summary>
        /// Keyed by the PDFsharp-ready path, ignoring case; images stay here until ClearCache runs.
        /// </summary>
        private static readonly Dictionary<string, XImage> ImageCache = new Dictionary<string, XImage>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Holds downscaled copies and converted PNGs under hashed names. These persist between
        /// runs and are reused whenever the name matches.
        /// </summary>
        private static readonly string CacheDirectory = Path.Combine(Path.GetTempPath(), "talnoLor", "watermark-cache");
        /// <summary>
        /// Holds one-off PNG conversions with random names, each deleted by its LoadedImage when
        /// disposed.
        /// </summary>
        private static readonly string RuntimeDirectory = Path.Combine(Path.GetTempPath(), "talnoLor", "watermark-runtime");

        /// <summary>
        /// Wraps a loaded image with the cleanup it needs: disposing the image only when this
        /// wrapper owns it, and deleting a temporary file when one was made.
        /// </summary>
        internal sealed class LoadedImage : IDisposable
        {
            private readonly bool disposeImage;
            private readonly string temporaryFilePath;

            public LoadedImage(XImage image, bool disposeImage, string temporaryFilePath)
            {
                Image = image;
                this.disposeImage = disposeImage;
                this.temporaryFilePath = temporaryFilePath;
            }

            public XImage Image { get; }

            public void Dispose()
            {
                if (disposeImage && Image != null)
                {
                    Image.Dispose();
                }

                // Delete failures are ignored so that disposal, which runs from a finally block,
                // cannot throw over an earlier error.
                if (!string.IsNullOrWhiteSpace(temporaryFilePath) && File.Exists(temporaryFilePath))
                {
                    try
                    {
                        File.Delete(temporaryFilePath);
                    }
                    catch (IOException)
                    {
                    }
                    catch (UnauthorizedAccessException)
                    {
                    }
                }
            }
        }

        public static void ClearCache()
        {
            lock (CacheLock)
            {
                foreach (var image in ImageCache.Values)
                {
                    // Disposes images that earlier LoadedImage wrappers may still reference, so
                    // this must not run while a cached image is being drawn.
                    image.Dispose();
                }
                ImageCache.Clear();
            }
        }

        public static LoadedImage GetImage(string imagePath, bool enableCaching)
        {
            if (!enableCaching)
            {
                // The per-call path may create a temporary PNG, and its path goes into the wrapper
                // that deletes it.
                return new LoadedImage(XImage.FromFile(GetPdfSharpCompatiblePath(imagePath, enableCaching, out var temporaryFilePath)), true, temporaryFilePath);
            }

            // For PNG and JPEG sources this is the original path; other formats map to one PNG in
            // the cache folder, so every request for the same source shares one dictionary entry.
            string actualPath = GetPdfSharpCompatiblePath(imagePath, enableCaching, out _);

            lock (CacheLock)
            {
                // The lookup and insert run under one lock so two threads cannot both load the
                // same file and one overwrite the other's entry.
                if (!ImageCache.TryGetValue(actualPath, out var cachedImage))
                {
                    cachedImage = XImage.FromFile(actualPath);
                    ImageCache[actualPath] = cachedImage;
                }

                // disposeImage is false because the dictionary keeps ownership; the image outlives
                // this call.
                return new LoadedImage(cachedImage, disposeImage: false, temporaryFilePath: null);
            }
        }

        public static string PreScaleImageIfNeeded(string imagePath, int maxImageWidth, int maxImageHeight)
        {
            if ((maxImageWidth <= 0 && maxImageHeight <= 0) || !File.Exists(imagePath))
            {
                return imagePath;
            }

            // System.Drawing is used here only to read pixel size and resample; the result is
            // written to disk for PDFsharp to load.
            using (var sourceImage = System.Drawing.Image.FromFile(imagePath))
            {
                if (FitsWithinBounds(sourceImage.Width, sourceImage.Height, maxImageWidth, maxImageHeight))
                {
                    return imagePath;
                }

                double widthRatio = maxImageWidth > 0 ? (double)maxImageWidth / sourceImage.Width : double.PositiveInfinity;
                double heightRatio = maxImageHeight > 0 ? (double)maxImageHeight / sourceImage.Height : double.PositiveInfinity;
                // Example: a 4000 x 2000 image with max width 1000 and no height cap gives ratios
                // 0.25 and infinity, so the factor is 0.25 and the target is 1000 x 500.
                double scaleFactor = Math.Min(widthRatio, heightRatio);

                if (double.IsInfinity(scaleFactor) || scaleFactor >= 1.0)
                {
                    return imagePath;
                }

                // Rounding, with a floor of 1, keeps a very small factor from producing a
                // zero-pixel bitmap.
                int targetWidth = Math.Max(1, (int)Math.Round(sourceImage.Width * scaleFactor));
                int targetHeight = Math.Max(1, (int)Math.Round(sourceImage.Height * scaleFactor));

                Directory.CreateDirectory(CacheDirectory);

                string extension = Path.GetExtension(imagePath);
                // The name hashes the source path, its last write time and both caps, so editing
                // the source or changing a cap produces a new file instead of reusing a stale one.
                string cacheFileName = BuildCacheKey(imagePath, maxImageWidth, maxImageHeight) + extension;
                string cacheFilePath = Path.Combine(CacheDirectory, cacheFileName);

                // An existing file with this name is returned without being redrawn.
                if (File.Exists(cacheFilePath))
                {
                    return cacheFilePath;
                }

                using (var resizedImage = new Bitmap(targetWidth, targetHeight))
                using (var graphics = Graphics.FromImage(resizedImage))
                {
                    // SourceCopy writes pixels, alpha included, instead of blending them onto the
                    // blank bitmap.
                    graphics.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                    graphics.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                    graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                    graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                    graphics.DrawImage(sourceImage, 0, 0, targetWidth, targetHeight);
                    // The copy keeps the source's format from its extension; a .bmp or .tif copy
                    // is turned into a PNG later by GetPdfSharpCompatiblePath.
                    resizedImage.Save(cacheFilePath, GetImageFormat(extension));
                }

                return cacheFilePath;
            }
        }

        private static string BuildCacheKey(string imagePath, int maxImageWidth, int maxImageHeight)
        {
            var signatureBuilder = new StringBuilder();
            // Lowercasing the full path makes the hash match the case-insensitive lookups used
            // elsewhere.
            signatureBuilder.Append(Path.GetFullPath(imagePath).ToLowerInvariant());
            signatureBuilder.Append('|');
            signatureBuilder.Append(File.GetLastWriteTimeUtc(imagePath).Ticks);
            signatureBuilder.Append('|');
            signatureBuilder.Append(maxImageWidth);
            signatureBuilder.Append('|');
            signatureBuilder.Append(maxImageHeight);

            // SHA-256 gives 32 bytes, written as 64 lowercase hex characters, which are valid in a
            // file name whatever the source path contains.
            using (var sha256 = SHA256.Create())
            {
                byte[] hashBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(signatureBuilder.ToString()));
                var builder = new StringBuilder(hashBytes.Length * 2);
                foreach (byte hashByte in hashBytes)
                {
                    builder.Append(hashByte.ToString("x2"));
                }
                return builder.ToString();
            }
        }

        private static string GetPdfSharpCompatiblePath(string imagePath, bool enableCaching, out string temporaryFilePath)
        {
            // Set first so the pass-through and cached branches report no file for the caller to
            // delete.
            temporaryFilePath = null;
            string extension = Path.GetExtension(imagePath);

            // Only these three extensions reach XImage.FromFile unchanged; BMP, GIF and TIFF go
            // through a PNG conversion below.
            bool pdfSharpSupportsNativeExtension =
                string.Equals(extension, ".png", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(extension, ".jpg", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(extension, ".jpeg", StringComparison.OrdinalIgnoreCase);

            if (pdfSharpSupportsNativeExtension)
            {
                return imagePath;
            }

            if (enableCaching)
            {
                Directory.CreateDirectory(CacheDirectory);
                // Caps of 0 and the "-pdfsharp.png" suffix keep this name distinct from any
                // downscaled copy, whose name ends in the source extension.
                string cachedPngPath = Path.Combine(CacheDirectory, BuildCacheKey(imagePath, 0, 0) + "-pdfsharp.png");
                // The lock stops two threads from writing the same converted file at once.
                lock (CacheLock)
                {
                    if (!File.Exists(cachedPngPath))
                    {
                        using (var sourceImage = System.Drawing.Image.FromFile(imagePath))
                        {
                            sourceImage.Save(cachedPngPath, ImageFormat.Png);
                        }
                    }
                }
                return cachedPngPath;
            }

            Directory.CreateDirectory(RuntimeDirectory);
            // A random name per call keeps concurrent uncached loads from sharing or deleting each
            // other's file.
            temporaryFilePath = Path.Combine(RuntimeDirectory, Guid.NewGuid().ToString("N") + "-pdfsharp.png");
            using (var sourceImage = System.Drawing.Image.FromFile(imagePath))
            {
                sourceImage.Save(temporaryFilePath, ImageFormat.Png);
            }
            return temporaryFilePath;
        }

        private static bool FitsWithinBounds(int width, int height, int maxImageWidth, int maxImageHeight)
        {
            // A cap of zero or below leaves that dimension unlimited; a 1200 x 300 image with max
            // width 1000 and height 0 does not fit.
            bool widthFits = maxImageWidth <= 0 || width <= maxImageWidth;
            bool heightFits = maxImageHeight <= 0 || height <= maxImageHeight;
            return widthFits && heightFits;
        }

        private static ImageFormat GetImageFormat(string extension)
        {
            switch (extension.ToLowerInvariant())
            {
                case ".jpg":
                case ".jpeg":
                    return ImageFormat.Jpeg;
                case ".bmp":
                    return ImageFormat.Bmp;
                case ".gif":
                    return ImageFormat.Gif;
                case ".tif":
                case ".tiff":
                    return ImageFormat.Tiff;
                // Any other extension, .png included, is saved as PNG.
                default:
                    return ImageFormat.Png;
            }
        }
    }
}
