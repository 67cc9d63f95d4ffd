// Stand-in for the QuestPDF library, written from its callers in this project.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using PdfSharpCore.Drawing;
using QuestPDF.Infrastructure;
using QuestPDF.Rendering;

namespace QuestPDF.Elements
{
    internal enum RunKind { Literal, PageNumber, TotalPages }

    /// <summary>A piece of text with its own style; page numbers are filled in when drawn.</summary>
    internal sealed class TextRun
    {
        internal RunKind Kind { get; init; }
        internal string Text { get; init; } = "";
        internal TextStyle Style { get; set; } = TextStyle.Empty;
    }

    /// <summary>
    /// A paragraph of styled runs, wrapped by words into the width it gets ("\n" starts a new
    /// line, a word wider than the whole line is broken between characters). It can be cut
    /// between lines at a page end.
    /// </summary>
    internal sealed class TextElement : Element
    {
        private sealed record Piece(string Text, XFont Font, Color Color, float Width, bool IsSpace);

        private sealed class Line
        {
            internal List<Piece> Pieces { get; } = new List<Piece>();
            internal float Width { get; set; }
            internal float Height { get; set; }
            internal float Baseline { get; set; }
        }

        internal List<TextRun> Runs { get; } = new List<TextRun>();

        /// <summary>The block's own style, under the runs' styles and over the page's default.</summary>
        internal TextStyle Style { get; set; } = TextStyle.Empty;

        internal HorizontalAlignment? Alignment { get; set; }

        // Which lines of the laid-out paragraph this element stands for; a page cut makes slices.
        private int _firstLine;
        private int? _lineCount;

        private (float Width, int Page, int Total, List<Line> Lines)? _cache;

        private List<Line> Lines(RenderContext context, float width)
        {
            if (_cache is { } c && Math.Abs(c.Width - width) < Epsilon && c.Page == context.PageNumber && c.Total == context.TotalPages)
                return c.Lines;

            var all = Layout(context, width);
            var first = Math.Min(_firstLine, all.Count);
            var count = Math.Min(_lineCount ?? all.Count - first, all.Count - first);
            var lines = all.GetRange(first, count);
            _cache = (width, context.PageNumber, context.TotalPages, lines);
            return lines;
        }

        internal override Size Measure(RenderContext context, float width)
        {
            var lines = Lines(context, width);
            return new Size(Math.Min(width, lines.Count == 0 ? 0 : lines.Max(l => l.Width)), lines.Sum(l => l.Height));
        }

        internal override void Draw(RenderContext context, float x, float y, float width, float height)
        {
            var top = y;
            foreach (var line in Lines(context, width))
            {
                var left = Alignment switch
                {
                    HorizontalAlignment.Right => x + width - line.Width,
                    HorizontalAlignment.Center => x + (width - line.Width) / 2,
                    _ => x
                };
                foreach (var piece in Merge(line.Pieces))
                {
                    context.Graphics.DrawString(piece.Text, piece.Font, RenderContext.Brush(piece.Color),
                        left, top + line.Baseline, XStringFormats.BaseLineLeft);
                    left += piece.Width;
                }
                top += line.Height;
            }
        }

        internal override (Element? Head, Element? Tail) Split(RenderContext context, float width, float height, bool force)
        {
            var lines = Lines(context, width);
            float used = 0;
            var fitting = 0;
            while (fitting < lines.Count && used + lines[fitting].Height <= height + Epsilon)
                used += lines[fitting++].Height;

            if (fitting == lines.Count) return (this, null);
            if (fitting == 0)
            {
                if (!force) return (null, this);
                fitting = 1;
                if (fitting == lines.Count) return (this, null);
            }
            return (Slice(_firstLine, fitting), Slice(_firstLine + fitting, lines.Count - fitting));
        }

        private TextElement Slice(int first, int count)
        {
            var slice = new TextElement { Style = Style, Alignment = Alignment, _firstLine = first, _lineCount = count };
            slice.Runs.AddRange(Runs);
            return slice;
        }

        private List<Line> Layout(RenderContext context, float width)
        {
            var blockStyle = Style.Over(context.DefaultStyle);
            var lines = new List<Line>();
            var current = new Line();
            var lastStyle = blockStyle;
            var afterWrap = false;

            void Finish(TextStyle style)
            {
                while (current.Pieces.Count > 0 && current.Pieces[^1].IsSpace)
                    current.Pieces.RemoveAt(current.Pieces.Count - 1);
                current.Width = current.Pieces.Sum(p => p.Width);

                var fonts = current.Pieces.Count > 0
                    ? current.Pieces.Select(p => p.Font).Distinct().ToList()
                    : new List<XFont> { context.Fonts.Get(style) };
                var ascent = fonts.Max(f => context.Fonts.Ascent(f));
                var descent = fonts.Max(f => context.Fonts.Descent(f));
                var spacing = fonts.Max(f => (float)f.GetHeight());
                // The font's own line spacing places the baseline; LineHeight only adds room below,
                // so texts of different LineHeight side by side share their first baseline.
                current.Height = Math.Max(spacing * (style.LineHeightFactor ?? 1f), ascent + descent);
                current.Baseline = Math.Max(0, spacing - ascent - descent) / 2 + ascent;
                lines.Add(current);
                current = new Line();
            }

            foreach (var run in Runs)
            {
                var style = run.Style.Over(blockStyle);
                var font = context.Fonts.Get(style);
                var color = style.Color ?? TextStyle.Fallback.Color!.Value;
                var text = context.Fonts.Printable(run.Kind switch
                {
                    RunKind.PageNumber => context.PageNumber.ToString(),
                    RunKind.TotalPages => context.TotalPages.ToString(),
                    _ => run.Text
                }, font);

                foreach (var token in Tokenize(text))
                {
                    if (token == "\n")
                    {
                        Finish(style);
                        afterWrap = false;
                        continue;
                    }

                    var isSpace = token[0] == ' ';
                    if (isSpace && afterWrap && current.Pieces.Count == 0) continue;
                    var tokenWidth = context.Fonts.Width(token, font);

                    if (isSpace)
                    {
                        current.Pieces.Add(new Piece(token, font, color, tokenWidth, true));
                        current.Width += tokenWidth;
                        continue;
                    }

                    var hasWord = current.Pieces.Any(p => !p.IsSpace);
                    if (hasWord && current.Width + tokenWidth > width + Epsilon)
                    {
                        Finish(style);
                        afterWrap = true;
                    }

                    // A word longer than the whole line is cut between characters.
                    var rest = token;
                    while (rest.Length > 0)
                    {
                        var take = rest.Length;
                        var takeWidth = tokenWidth;
                        while (current.Width + takeWidth > width + Epsilon && take > 1)
                        {
                            take--;
                            if (char.IsLowSurrogate(rest[take]) && take > 1) take--;
                            takeWidth = context.Fonts.Width(rest.Substring(0, take), font);
                        }
                        if (take == 1 && rest.Length > 1 && char.IsLowSurrogate(rest[1]))
                        {
                            take = 2; // never part a surrogate pair
                            takeWidth = context.Fonts.Width(rest.Substring(0, take), font);
                        }
                        current.Pieces.Add(new Piece(rest.Substring(0, take), font, color, takeWidth, false));
                        current.Width += takeWidth;
                        rest = rest.Substring(take);
                        if (rest.Length > 0)
                        {
                            Finish(style);
                            afterWrap = true;
                            tokenWidth = context.Fonts.Width(rest, font);
                        }
                    }
                }
                lastStyle = style;
            }
            Finish(lastStyle);
            return lines;
        }

        /// <summary>Words, runs of spaces and line breaks ("\n").</summary>
        private static IEnumerable<string> Tokenize(string text)
        {
            var token = new StringBuilder();
            var inSpaces = false;
            foreach (var raw in text)
            {
                if (raw == '\r') continue;
                if (raw == '\n')
                {
                    if (token.Length > 0) yield return token.ToString();
                    token.Clear();
                    yield return "\n";
                    continue;
                }
                var ch = raw == '\t' ? ' ' : raw;
                var isSpace = ch == ' ';
                if (token.Length > 0 && isSpace != inSpaces)
                {
                    yield return token.ToString();
                    token.Clear();
                }
                inSpaces = isSpace;
                token.Append(ch);
            }
            if (token.Length > 0) yield return token.ToString();
        }

        /// <summary>Neighbouring pieces in the same font and colour, joined into one string to draw.</summary>
        private static IEnumerable<Piece> Merge(List<Piece> pieces)
        {
            Piece? pending = null;
            foreach (var piece in pieces)
            {
                if (pending != null && ReferenceEquals(pending.Font, piece.Font) && pending.Color.Equals(piece.Color))
                {
                    pending = pending with { Text = pending.Text + piece.Text, Width = pending.Width + piece.Width };
                    continue;
                }
                if (pending != null) yield return pending;
                pending = piece;
            }
            if (pending != null) yield return pending;
        }
    }
}
