// Stand-in for the QuestPDF library, written from its callers in this project.
using QuestPDF.Elements;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent
{
    /// <summary>Styles a text block made by <c>Text(string)</c>; the calls chain in any order.</summary>
    public sealed class TextBlockDescriptor
    {
        private readonly TextElement _text;

        internal TextBlockDescriptor(TextElement text) => _text = text;

        public TextBlockDescriptor FontSize(float value) => Change(_text.Style.FontSize(value));
        public TextBlockDescriptor FontColor(Color value) => Change(_text.Style.FontColor(value));
        public TextBlockDescriptor Bold() => Change(_text.Style.Bold());

        /// <summary>Line height as a multiple of the font's normal line spacing.</summary>
        public TextBlockDescriptor LineHeight(float factor) => Change(_text.Style.LineHeight(factor));

        public TextBlockDescriptor AlignCenter()
        {
            _text.Alignment = HorizontalAlignment.Center;
            return this;
        }

        public TextBlockDescriptor AlignRight()
        {
            _text.Alignment = HorizontalAlignment.Right;
            return this;
        }

        private TextBlockDescriptor Change(TextStyle style)
        {
            _text.Style = style;
            return this;
        }
    }

    /// <summary>Builds a text block from spans, as in <c>Text(text => { text.Span(...); })</c>.</summary>
    public sealed class TextDescriptor
    {
        private readonly TextElement _text;

        internal TextDescriptor(TextElement text) => _text = text;

        public TextSpanDescriptor Span(string text) => Add(new TextRun { Kind = RunKind.Literal, Text = text ?? "" });

        /// <summary>The number of the page being drawn.</summary>
        public TextSpanDescriptor CurrentPageNumber() => Add(new TextRun { Kind = RunKind.PageNumber });

        /// <summary>The number of pages in the document.</summary>
        public TextSpanDescriptor TotalPages() => Add(new TextRun { Kind = RunKind.TotalPages });

        private TextSpanDescriptor Add(TextRun run)
        {
            _text.Runs.Add(run);
            return new TextSpanDescriptor(run);
        }
    }

    /// <summary>Styles one span.</summary>
    public sealed class TextSpanDescriptor
    {
        private readonly TextRun _run;

        internal TextSpanDescriptor(TextRun run) => _run = run;

        public TextSpanDescriptor FontSize(float value)
        {
            _run.Style = _run.Style.FontSize(value);
            return this;
        }

        public TextSpanDescriptor FontColor(Color value)
        {
            _run.Style = _run.Style.FontColor(value);
            return this;
        }
    }
}
