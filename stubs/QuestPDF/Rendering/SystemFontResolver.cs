// Stand-in for the QuestPDF library, written from its callers in this project.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PdfSharpCore.Fonts;

namespace QuestPDF.Rendering
{
    /// <summary>
    /// Gives PdfSharpCore one sans-serif TrueType face (regular and bold) for every family name
    /// the documents ask for. It prefers Arial, then Liberation Sans (same metrics as Arial), then
    /// DejaVu Sans, looking in the Windows font folder and the usual Linux/Unix font folders.
    /// On a Debian machine without fonts, installing fonts-dejavu-core is enough.
    /// </summary>
    internal sealed class SystemFontResolver : IFontResolver
    {
        private const string RegularFace = "StandInSans#Regular";
        private const string BoldFace = "StandInSans#Bold";

        private static readonly (string Regular, string Bold)[] Candidates =
        {
            ("arial.ttf", "arialbd.ttf"),
            ("LiberationSans-Regular.ttf", "LiberationSans-Bold.ttf"),
            ("DejaVuSans.ttf", "DejaVuSans-Bold.ttf"),
        };

        private static readonly object Gate = new object();
        private static SystemFontResolver? _installed;

        private readonly string _regularPath;
        private readonly string? _boldPath;
        private readonly Dictionary<string, byte[]> _bytes = new();
        private readonly Dictionary<string, GlyphCoverage> _coverage = new();

        private SystemFontResolver(string regularPath, string? boldPath)
        {
            _regularPath = regularPath;
            _boldPath = boldPath;
        }

        /// <summary>Registers the resolver with PdfSharpCore once per process.</summary>
        internal static void Install()
        {
            lock (Gate)
            {
                if (_installed != null) return;
                var (regular, bold) = FindFonts();
                var resolver = new SystemFontResolver(regular, bold);
                GlobalFontSettings.FontResolver = resolver;
                _installed = resolver;
            }
        }

        /// <summary>Whether the face drawn for regular or bold text has a glyph for the character.</summary>
        internal static bool CanShow(int codePoint, bool bold)
        {
            var resolver = _installed;
            if (resolver == null) return true;
            var face = bold && resolver._boldPath != null ? BoldFace : RegularFace;
            GlyphCoverage? coverage;
            lock (resolver._coverage)
            {
                if (!resolver._coverage.TryGetValue(face, out coverage))
                {
                    coverage = new GlyphCoverage(resolver.GetFont(face));
                    resolver._coverage[face] = coverage;
                }
            }
            return coverage.Contains(codePoint);
        }

        public string DefaultFontName => "Arial";

        public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic)
        {
            if (isBold && _boldPath != null) return new FontResolverInfo(BoldFace);
            // No bold file: PdfSharpCore thickens the regular face instead.
            return new FontResolverInfo(RegularFace, isBold, false);
        }

        public byte[] GetFont(string faceName)
        {
            lock (_bytes)
            {
                if (!_bytes.TryGetValue(faceName, out var data))
                {
                    data = File.ReadAllBytes(faceName == BoldFace && _boldPath != null ? _boldPath : _regularPath);
                    _bytes[faceName] = data;
                }
                return data;
            }
        }

        private static (string Regular, string? Bold) FindFonts()
        {
            var files = FontFolders()
                .Where(Directory.Exists)
                .SelectMany(dir => Directory.EnumerateFiles(dir, "*.ttf", new EnumerationOptions
                {
                    RecurseSubdirectories = true,
                    IgnoreInaccessible = true,
                    MatchCasing = MatchCasing.CaseInsensitive
                }))
                .ToList();

            string? Find(string name) => files.FirstOrDefault(f =>
                string.Equals(Path.GetFileName(f), name, StringComparison.OrdinalIgnoreCase));

            foreach (var (regular, bold) in Candidates)
            {
                var regularPath = Find(regular);
                if (regularPath != null) return (regularPath, Find(bold));
            }

            var any = files.OrderBy(f => f, StringComparer.Ordinal).FirstOrDefault();
            if (any != null) return (any, null);

            throw new InvalidOperationException(
                "No TrueType font was found to write the PDF with (looked for Arial, Liberation Sans and DejaVu Sans " +
                "in the system font folders). On Debian/Ubuntu install the package fonts-dejavu-core.");
        }

        private static IEnumerable<string> FontFolders()
        {
            var windows = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
            if (!string.IsNullOrEmpty(windows)) yield return windows;
            var windir = Environment.GetEnvironmentVariable("WINDIR");
            if (!string.IsNullOrEmpty(windir)) yield return Path.Combine(windir, "Fonts");
            yield return "/usr/share/fonts";
            yield return "/usr/local/share/fonts";
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (!string.IsNullOrEmpty(home))
            {
                yield return Path.Combine(home, ".fonts");
                yield return Path.Combine(home, ".local", "share", "fonts");
            }
        }
    }
}
