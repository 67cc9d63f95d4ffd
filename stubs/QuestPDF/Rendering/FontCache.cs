// Stand-in for the QuestPDF library, written from its callers in this project.
using System;
using System.Collections.Generic;
using System.Text;
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;
using QuestPDF.Infrastructure;

namespace QuestPDF.Rendering
{
    /// <summary>
    /// XFont objects and measured word widths for one document. Fonts are embedded with Unicode
    /// encoding so that accented text can be drawn and read back from the PDF.
    /// </summary>
    internal sealed class FontCache
    {
        private static readonly XPdfFontOptions Unicode = new XPdfFontOptions(PdfFontEncoding.Unicode);

        private readonly XGraphics _measure;
        private readonly Dictionary<(string Family, float Size, bool Bold), XFont> _fonts = new();
        private readonly Dictionary<(XFont Font, string Text), float> _widths = new();

        internal FontCache(XGraphics measure)
        {
            SystemFontResolver.Install();
            _measure = measure;
        }

        internal XFont Get(TextStyle style)
        {
            var resolved = style.Over(TextStyle.Fallback);
            var key = (resolved.Family!, resolved.Size!.Value, resolved.IsBold!.Value);
            if (!_fonts.TryGetValue(key, out var font))
            {
                font = new XFont(key.Item1, key.Item2, key.Item3 ? XFontStyle.Bold : XFontStyle.Regular, Unicode);
                _fonts[key] = font;
            }
            return font;
        }

        internal float Width(string text, XFont font)
        {
            if (text.Length == 0) return 0;
            if (!_widths.TryGetValue((font, text), out var width))
            {
                width = (float)_measure.MeasureString(text, font).Width;
                _widths[(font, text)] = width;
            }
            return width;
        }

        /// <summary>The text without the characters the font has no glyph for.</summary>
        internal string Printable(string text, XFont font)
        {
            var bold = (font.Style & XFontStyle.Bold) != 0;
            StringBuilder? kept = null;
            var index = 0;
            foreach (var rune in text.EnumerateRunes())
            {
                var show = rune.Value < 0x20 || SystemFontResolver.CanShow(rune.Value, bold);
                if (!show && kept == null) kept = new StringBuilder(text, 0, index, text.Length);
                if (show) kept?.Append(rune.ToString());
                index += rune.Utf16SequenceLength;
            }
            return kept?.ToString() ?? text;
        }

        internal float Ascent(XFont font) => (float)(font.Size * font.Metrics.Ascent / font.Metrics.UnitsPerEm);

        internal float Descent(XFont font) => (float)(font.Size * Math.Abs(font.Metrics.Descent) / font.Metrics.UnitsPerEm);
    }
}
