// Stand-in for the Windows fonts folder. PDFsharp's Core build takes its fonts from that folder, which
// only Windows has; here fontconfig (the fc-match command of Debian's fontconfig package) picks the
// font file for each family and style instead.
using System.Diagnostics;
using System.IO;

using PdfSharp.Fonts;

namespace talnoLor
{
    /// <summary>
    /// Resolves a typeface to the TrueType file that fontconfig matches to its family and style,
    /// and hands PDFsharp that file's bytes.
    /// </summary>
    internal class FontConfigFontResolver : IFontResolver
    {
        /// <summary>
        /// Asks fc-match for the family with bold and italic as requested. The face name is the
        /// path of the file it names.
        /// </summary>
        public FontResolverInfo ResolveTypeface(string familyName, bool bold, bool italic)
        {
            // PDFsharp embeds TrueType outlines, not CFF, so only TrueType files may match.
            string pattern = familyName + (bold ? ":bold" : "") + (italic ? ":italic" : "") + ":fontformat=TrueType";
            var startInfo = new ProcessStartInfo("fc-match") { RedirectStandardOutput = true };
            startInfo.ArgumentList.Add("--format=%{file}");
            startInfo.ArgumentList.Add(pattern);
            using (Process process = Process.Start(startInfo))
            {
                string fontFile = process.StandardOutput.ReadToEnd().Trim();
                process.WaitForExit();
                return fontFile.Length > 0 ? new FontResolverInfo(fontFile) : null;
            }
        }

        /// <summary>
        /// Returns the bytes of the font file that ResolveTypeface named.
        /// </summary>
        public byte[] GetFont(string faceName)
        {
            return File.ReadAllBytes(faceName);
        }
    }
}
