// Stand-in for the QuestPDF library, written from its callers in this project.
using System;
using System.Collections.Generic;

namespace QuestPDF.Rendering
{
    /// <summary>
    /// Which characters a TrueType font has glyphs for, read from its 'cmap' table (formats 4
    /// and 12). Characters the font lacks are left out of the drawn text instead of showing as
    /// empty boxes. A font whose table cannot be read is taken to have every character.
    /// </summary>
    internal sealed class GlyphCoverage
    {
        private readonly byte[] _font;
        private readonly int _subtable = -1;
        private readonly int _format;
        private readonly Dictionary<int, bool> _cache = new();

        internal GlyphCoverage(byte[] font)
        {
            _font = font;
            try
            {
                var cmap = FindTable("cmap");
                if (cmap < 0) return;
                int count = U16(cmap + 2), best = -1, bestFormat = 0;
                for (var i = 0; i < count; i++)
                {
                    int record = cmap + 4 + i * 8, platform = U16(record), encoding = U16(record + 2);
                    var offset = cmap + (int)U32(record + 4);
                    var format = U16(offset);
                    var unicode = platform == 0 || (platform == 3 && (encoding == 1 || encoding == 10));
                    if (!unicode || (format != 4 && format != 12)) continue;
                    if (best < 0 || (format == 12 && bestFormat == 4)) { best = offset; bestFormat = format; }
                }
                _subtable = best;
                _format = bestFormat;
            }
            catch (IndexOutOfRangeException)
            {
                _subtable = -1;
            }
        }

        internal bool Contains(int codePoint)
        {
            if (_subtable < 0) return true;
            lock (_cache)
            {
                if (!_cache.TryGetValue(codePoint, out var found))
                {
                    try { found = Glyph(codePoint) != 0; }
                    catch (IndexOutOfRangeException) { found = true; }
                    _cache[codePoint] = found;
                }
                return found;
            }
        }

        private int Glyph(int c)
        {
            if (_format == 12)
            {
                var groups = U32(_subtable + 12);
                for (var i = 0; i < groups; i++)
                {
                    var group = _subtable + 16 + i * 12;
                    long start = U32(group), end = U32(group + 4);
                    if (c >= start && c <= end) return (int)(U32(group + 8) + (c - start));
                }
                return 0;
            }

            if (c > 0xFFFF) return 0;
            var segments = U16(_subtable + 6) / 2;
            int ends = _subtable + 14, starts = ends + segments * 2 + 2;
            int deltas = starts + segments * 2, rangeOffsets = deltas + segments * 2;
            for (var i = 0; i < segments; i++)
            {
                if (c > U16(ends + i * 2)) continue;
                var start = U16(starts + i * 2);
                if (c < start) return 0;
                var delta = U16(deltas + i * 2);
                var rangeOffset = U16(rangeOffsets + i * 2);
                if (rangeOffset == 0) return (c + delta) & 0xFFFF;
                var glyph = U16(rangeOffsets + i * 2 + rangeOffset + (c - start) * 2);
                return glyph == 0 ? 0 : (glyph + delta) & 0xFFFF;
            }
            return 0;
        }

        private int FindTable(string tag)
        {
            var tables = U16(4);
            for (var i = 0; i < tables; i++)
            {
                var record = 12 + i * 16;
                if (_font[record] == tag[0] && _font[record + 1] == tag[1] && _font[record + 2] == tag[2] && _font[record + 3] == tag[3])
                    return (int)U32(record + 8);
            }
            return -1;
        }

        private int U16(int at) => (_font[at] << 8) | _font[at + 1];
        private long U32(int at) => ((long)U16(at) << 16) | (uint)U16(at + 2);
    }
}
