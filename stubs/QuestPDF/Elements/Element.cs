// Stand-in for the QuestPDF library, written from its callers in this project.
using QuestPDF.Rendering;

namespace QuestPDF.Elements
{
    /// <summary>A measured size in points. Width is the natural width, at most the width offered.</summary>
    internal readonly record struct Size(float Width, float Height);

    /// <summary>
    /// A node of the layout tree. Measure says how much room the node needs within a width, Draw
    /// paints it into a box, and Split cuts it where a page ends.
    /// </summary>
    internal abstract class Element
    {
        /// <summary>Tolerance for comparing lengths, so rounding never pushes content to another page or line.</summary>
        internal const float Epsilon = 0.01f;

        internal abstract Size Measure(RenderContext context, float width);

        internal abstract void Draw(RenderContext context, float x, float y, float width, float height);

        /// <summary>
        /// Cuts the element so that the first part fits into <paramref name="height"/>. Returns
        /// (this, null) when it fits whole and (null, this) when nothing of it fits. With
        /// <paramref name="force"/> (the top of an empty page) something is always returned as the
        /// first part, even if it overflows, so that pagination always moves on.
        /// This default keeps the element whole.
        /// </summary>
        internal virtual (Element? Head, Element? Tail) Split(RenderContext context, float width, float height, bool force)
            => force || Measure(context, width).Height <= height + Epsilon ? (this, null) : (null, this);
    }
}
