// Stand-in for the QuestPDF library, written from its callers in this project.
using System;
using QuestPDF.Elements;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent
{
    /// <summary>
    /// Fills a container. Decorations put a new element into the slot and return it as the next
    /// slot, so <c>.Border(1).BorderColor(c).Padding(6).Text("x")</c> nests from outside in.
    /// </summary>
    public static class ContainerExtensions
    {
        private static T Attach<T>(IContainer container, T element) where T : Element
        {
            if (container is not Wrapper slot)
                throw new ArgumentException("This container was not made by this library.", nameof(container));
            if (slot.Child != null)
                throw new InvalidOperationException("This container already has content; each container takes one child.");
            slot.Child = element;
            return element;
        }

        // ---- borders -------------------------------------------------------------------------

        /// <summary>
        /// Border calls that follow each other directly (e.g. BorderRight(1).BorderBottom(1))
        /// add their sides to the same border, and BorderColor colours it.
        /// </summary>
        private static IContainer BorderSides(IContainer container, float left, float top, float right, float bottom)
        {
            if (container is BorderElement { Child: null } border)
            {
                border.Left = Math.Max(border.Left, left);
                border.Top = Math.Max(border.Top, top);
                border.Right = Math.Max(border.Right, right);
                border.Bottom = Math.Max(border.Bottom, bottom);
                return border;
            }
            return Attach(container, new BorderElement { Left = left, Top = top, Right = right, Bottom = bottom });
        }

        public static IContainer Border(this IContainer container, float value) => BorderSides(container, value, value, value, value);
        public static IContainer BorderLeft(this IContainer container, float value) => BorderSides(container, value, 0, 0, 0);
        public static IContainer BorderRight(this IContainer container, float value) => BorderSides(container, 0, 0, value, 0);
        public static IContainer BorderTop(this IContainer container, float value) => BorderSides(container, 0, value, 0, 0);
        public static IContainer BorderBottom(this IContainer container, float value) => BorderSides(container, 0, 0, 0, value);

        public static IContainer BorderColor(this IContainer container, Color color)
        {
            var border = (BorderElement)BorderSides(container, 0, 0, 0, 0);
            border.Color = color;
            return border;
        }

        // ---- fill and spacing ----------------------------------------------------------------

        public static IContainer Background(this IContainer container, Color color)
            => Attach(container, new BackgroundElement(color));

        public static IContainer Padding(this IContainer container, float value) => Pad(container, value, value, value, value);
        public static IContainer PaddingTop(this IContainer container, float value) => Pad(container, 0, value, 0, 0);
        public static IContainer PaddingBottom(this IContainer container, float value) => Pad(container, 0, 0, 0, value);
        public static IContainer PaddingLeft(this IContainer container, float value) => Pad(container, value, 0, 0, 0);
        public static IContainer PaddingHorizontal(this IContainer container, float value) => Pad(container, value, 0, value, 0);
        public static IContainer PaddingVertical(this IContainer container, float value) => Pad(container, 0, value, 0, value);

        private static IContainer Pad(IContainer container, float left, float top, float right, float bottom)
            => Attach(container, new PaddingElement(left, top, right, bottom));

        // ---- alignment -----------------------------------------------------------------------

        /// <summary>Shrinks the content to its natural width and pushes it to the right edge.</summary>
        public static IContainer AlignRight(this IContainer container) => Attach(container, new AlignElement(HorizontalAlignment.Right, false));

        /// <summary>Shrinks the content to its natural width and centres it across the box.</summary>
        public static IContainer AlignCenter(this IContainer container) => Attach(container, new AlignElement(HorizontalAlignment.Center, false));

        /// <summary>Shrinks the content to its natural height and centres it top to bottom.</summary>
        public static IContainer AlignMiddle(this IContainer container) => Attach(container, new AlignElement(null, true));

        // ---- content -------------------------------------------------------------------------

        public static void Column(this IContainer container, Action<ColumnDescriptor> handler)
            => handler(new ColumnDescriptor(Attach(container, new ColumnElement())));

        public static void Row(this IContainer container, Action<RowDescriptor> handler)
            => handler(new RowDescriptor(Attach(container, new RowElement())));

        public static void Table(this IContainer container, Action<TableDescriptor> handler)
            => handler(new TableDescriptor(Attach(container, new TableElement())));

        /// <summary>A text block in one style; chain FontSize, Bold, AlignCenter… on the result.</summary>
        public static TextBlockDescriptor Text(this IContainer container, string text)
        {
            var element = Attach(container, new TextElement());
            element.Runs.Add(new TextRun { Kind = RunKind.Literal, Text = text ?? "" });
            return new TextBlockDescriptor(element);
        }

        /// <summary>A text block made of spans, page numbers among them.</summary>
        public static void Text(this IContainer container, Action<TextDescriptor> handler)
            => handler(new TextDescriptor(Attach(container, new TextElement())));
    }
}
