// Stand-in for the QuestPDF library, written from its callers in this project.
using System;
using PdfSharpCore.Drawing;
using QuestPDF.Infrastructure;
using QuestPDF.Rendering;

namespace QuestPDF.Elements
{
    /// <summary>
    /// An element holding at most one child inside some insets. Every IContainer the fluent API
    /// hands out is one of these. Splitting one splits the child and gives each part a copy of
    /// the wrapper, so a bordered box cut by a page end is bordered on both pages.
    /// </summary>
    internal abstract class Wrapper : Element, IContainer
    {
        internal Element? Child { get; set; }

        protected virtual float InsetLeft => 0;
        protected virtual float InsetTop => 0;
        protected virtual float InsetRight => 0;
        protected virtual float InsetBottom => 0;

        /// <summary>A copy of this wrapper's own settings, without the child.</summary>
        protected abstract Wrapper CopyEmpty();

        internal Wrapper CopyWith(Element child)
        {
            var copy = CopyEmpty();
            copy.Child = child;
            return copy;
        }

        protected float InnerWidth(float width) => Math.Max(0, width - InsetLeft - InsetRight);

        internal override Size Measure(RenderContext context, float width)
        {
            var inner = Child?.Measure(context, InnerWidth(width)) ?? new Size(0, 0);
            return new Size(Math.Min(width, inner.Width + InsetLeft + InsetRight), inner.Height + InsetTop + InsetBottom);
        }

        internal override void Draw(RenderContext context, float x, float y, float width, float height)
        {
            DrawBelow(context, x, y, width, height);
            Child?.Draw(context, x + InsetLeft, y + InsetTop, InnerWidth(width), Math.Max(0, height - InsetTop - InsetBottom));
            DrawAbove(context, x, y, width, height);
        }

        protected virtual void DrawBelow(RenderContext context, float x, float y, float width, float height) { }
        protected virtual void DrawAbove(RenderContext context, float x, float y, float width, float height) { }

        internal override (Element? Head, Element? Tail) Split(RenderContext context, float width, float height, bool force)
        {
            if (Measure(context, width).Height <= height + Epsilon) return (this, null);
            if (Child == null) return force ? (this, null) : (null, this);

            var (head, tail) = Child.Split(context, InnerWidth(width), height - InsetTop - InsetBottom, force);
            if (head == null) return (null, this);
            return (CopyWith(head), tail == null ? null : CopyWith(tail));
        }
    }

    /// <summary>A plain slot: a column item, a row item, a table cell, the page content or footer.</summary>
    internal sealed class Slot : Wrapper
    {
        protected override Wrapper CopyEmpty() => new Slot();
    }

    internal sealed class PaddingElement : Wrapper
    {
        private readonly float _left, _top, _right, _bottom;

        internal PaddingElement(float left, float top, float right, float bottom)
        {
            _left = left; _top = top; _right = right; _bottom = bottom;
        }

        protected override float InsetLeft => _left;
        protected override float InsetTop => _top;
        protected override float InsetRight => _right;
        protected override float InsetBottom => _bottom;

        protected override Wrapper CopyEmpty() => new PaddingElement(_left, _top, _right, _bottom);
    }

    /// <summary>Fills its whole box before the child is drawn.</summary>
    internal sealed class BackgroundElement : Wrapper
    {
        private readonly Color _color;

        internal BackgroundElement(Color color) => _color = color;

        protected override Wrapper CopyEmpty() => new BackgroundElement(_color);

        protected override void DrawBelow(RenderContext context, float x, float y, float width, float height)
            => context.Graphics.DrawRectangle(RenderContext.Brush(_color), x, y, width, height);
    }

    /// <summary>
    /// Lines along the inside of its box's edges, drawn over the child. Borders take no room of
    /// their own; the callers pad the content away from them.
    /// </summary>
    internal sealed class BorderElement : Wrapper
    {
        internal float Left { get; set; }
        internal float Top { get; set; }
        internal float Right { get; set; }
        internal float Bottom { get; set; }
        internal Color Color { get; set; } = "#000000";

        protected override Wrapper CopyEmpty() => new BorderElement
        {
            Left = Left, Top = Top, Right = Right, Bottom = Bottom, Color = Color
        };

        protected override void DrawAbove(RenderContext context, float x, float y, float width, float height)
        {
            var brush = RenderContext.Brush(Color);
            var g = context.Graphics;
            if (Left > 0) g.DrawRectangle(brush, x, y, Math.Min(Left, width), height);
            if (Right > 0) g.DrawRectangle(brush, x + width - Math.Min(Right, width), y, Math.Min(Right, width), height);
            if (Top > 0) g.DrawRectangle(brush, x, y, width, Math.Min(Top, height));
            if (Bottom > 0) g.DrawRectangle(brush, x, y + height - Math.Min(Bottom, height), width, Math.Min(Bottom, height));
        }
    }

    internal enum HorizontalAlignment { Center, Right }

    /// <summary>
    /// Places its child at the child's natural size, pushed right or centred across the box
    /// (horizontal), or centred top to bottom (vertical).
    /// </summary>
    internal sealed class AlignElement : Wrapper
    {
        private readonly HorizontalAlignment? _horizontal;
        private readonly bool _middle;

        internal AlignElement(HorizontalAlignment? horizontal, bool middle)
        {
            _horizontal = horizontal;
            _middle = middle;
        }

        protected override Wrapper CopyEmpty() => new AlignElement(_horizontal, _middle);

        internal override void Draw(RenderContext context, float x, float y, float width, float height)
        {
            if (Child == null) return;
            var size = Child.Measure(context, width);

            float childX = x, childWidth = width;
            if (_horizontal != null)
            {
                childWidth = size.Width;
                childX = _horizontal == HorizontalAlignment.Right ? x + width - childWidth : x + (width - childWidth) / 2;
            }

            float childY = y, childHeight = height;
            if (_middle)
            {
                childHeight = Math.Min(size.Height, height);
                childY = y + (height - childHeight) / 2;
            }

            Child.Draw(context, childX, childY, childWidth, childHeight);
        }

        internal override (Element? Head, Element? Tail) Split(RenderContext context, float width, float height, bool force)
        {
            // Centring vertically only means something on a whole box, so that one is never cut.
            if (_middle)
                return force || Measure(context, width).Height <= height + Epsilon ? (this, null) : (null, this);
            return base.Split(context, width, height, force);
        }
    }
}
