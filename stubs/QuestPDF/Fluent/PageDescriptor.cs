// Stand-in for the QuestPDF library, written from its callers in this project.
using System;
using QuestPDF.Elements;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent
{
    /// <summary>Size, margins, colour, default text style, content and footer of a page set.</summary>
    public sealed class PageDescriptor
    {
        internal PageSize PageSize { get; private set; } = PageSizes.A4;
        internal float MarginLeftPoints { get; private set; }
        internal float MarginRightPoints { get; private set; }
        internal float MarginTopPoints { get; private set; }
        internal float MarginBottomPoints { get; private set; }
        internal Color Color { get; private set; } = Colors.White;
        internal TextStyle TextStyle { get; private set; } = TextStyle.Empty;
        internal Slot ContentSlot { get; } = new Slot();
        internal Slot FooterSlot { get; } = new Slot();

        internal PageDescriptor() { }

        public void Size(PageSize size) => PageSize = size ?? throw new ArgumentNullException(nameof(size));

        /// <summary>The same margin on all four sides.</summary>
        public void Margin(float value, Unit unit)
            => MarginLeftPoints = MarginRightPoints = MarginTopPoints = MarginBottomPoints = unit.ToPoints(value);

        public void MarginHorizontal(float value, Unit unit) => MarginLeftPoints = MarginRightPoints = unit.ToPoints(value);

        public void MarginTop(float value, Unit unit) => MarginTopPoints = unit.ToPoints(value);

        public void MarginBottom(float value, Unit unit) => MarginBottomPoints = unit.ToPoints(value);

        public void PageColor(Color color) => Color = color;

        /// <summary>The style every text on these pages starts from.</summary>
        public void DefaultTextStyle(Func<TextStyle, TextStyle> handler)
            => TextStyle = handler(TextStyle) ?? TextStyle.Empty;

        /// <summary>The main flow; what does not fit on one page continues on the next.</summary>
        public IContainer Content() => ContentSlot;

        /// <summary>Drawn at the bottom of every page, with that page's number and the page count.</summary>
        public IContainer Footer() => FooterSlot;
    }
}
