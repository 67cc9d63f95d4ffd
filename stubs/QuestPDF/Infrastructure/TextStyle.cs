// Stand-in for the QuestPDF library, written from its callers in this project.
namespace QuestPDF.Infrastructure
{
    /// <summary>
    /// An immutable set of text properties. Unset properties are taken from the style underneath
    /// (a span's from its text block, a block's from the page's DefaultTextStyle).
    /// </summary>
    public sealed class TextStyle
    {
        internal float? Size { get; private init; }
        internal string? Family { get; private init; }
        internal Color? Color { get; private init; }
        internal bool? IsBold { get; private init; }
        internal float? LineHeightFactor { get; private init; }

        internal static readonly TextStyle Empty = new TextStyle();

        /// <summary>What a property falls back to when no style sets it.</summary>
        internal static readonly TextStyle Fallback = new TextStyle
        {
            Size = 12f,
            Family = "Arial",
            Color = new Color(255, 0, 0, 0),
            IsBold = false,
            LineHeightFactor = 1f
        };

        private TextStyle() { }

        public TextStyle FontSize(float value) => With(size: value);
        public TextStyle FontFamily(string value) => With(family: value);
        public TextStyle FontColor(Color value) => With(color: value);

        internal TextStyle Bold() => With(bold: true);
        internal TextStyle LineHeight(float value) => With(lineHeight: value);

        /// <summary>This style with every unset property taken from <paramref name="under"/>.</summary>
        internal TextStyle Over(TextStyle under) => new TextStyle
        {
            Size = Size ?? under.Size,
            Family = Family ?? under.Family,
            Color = Color ?? under.Color,
            IsBold = IsBold ?? under.IsBold,
            LineHeightFactor = LineHeightFactor ?? under.LineHeightFactor
        };

        private TextStyle With(float? size = null, string? family = null, Color? color = null,
            bool? bold = null, float? lineHeight = null) => new TextStyle
        {
            Size = size ?? Size,
            Family = family ?? Family,
            Color = color ?? Color,
            IsBold = bold ?? IsBold,
            LineHeightFactor = lineHeight ?? LineHeightFactor
        };
    }
}
