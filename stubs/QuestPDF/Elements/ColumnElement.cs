// Stand-in for the QuestPDF library, written from its callers in this project.
using System;
using System.Collections.Generic;
using System.Linq;
using QuestPDF.Rendering;

namespace QuestPDF.Elements
{
    /// <summary>Items stacked top to bottom, with a fixed gap between neighbours.</summary>
    internal sealed class ColumnElement : Element
    {
        internal float Spacing { get; set; }
        internal List<Element> Items { get; } = new List<Element>();

        internal override Size Measure(RenderContext context, float width)
        {
            float naturalWidth = 0, height = 0;
            for (var i = 0; i < Items.Count; i++)
            {
                var size = Items[i].Measure(context, width);
                naturalWidth = Math.Max(naturalWidth, size.Width);
                height += size.Height + (i > 0 ? Spacing : 0);
            }
            return new Size(naturalWidth, height);
        }

        internal override void Draw(RenderContext context, float x, float y, float width, float height)
        {
            var top = y;
            foreach (var item in Items)
            {
                var itemHeight = item.Measure(context, width).Height;
                item.Draw(context, x, top, width, itemHeight);
                top += itemHeight + Spacing;
            }
        }

        /// <summary>
        /// Keeps the items that fit, cuts the first one that does not (if it can be cut) and sends
        /// the rest on. Only the very first item of an empty page is forced in.
        /// </summary>
        internal override (Element? Head, Element? Tail) Split(RenderContext context, float width, float height, bool force)
        {
            if (Measure(context, width).Height <= height + Epsilon) return (this, null);

            var head = new List<Element>();
            var tail = new List<Element>();
            float used = 0;
            for (var i = 0; i < Items.Count; i++)
            {
                var gap = head.Count > 0 ? Spacing : 0;
                var itemHeight = Items[i].Measure(context, width).Height;
                if (used + gap + itemHeight <= height + Epsilon)
                {
                    head.Add(Items[i]);
                    used += gap + itemHeight;
                    continue;
                }

                var (itemHead, itemTail) = Items[i].Split(context, width, height - used - gap, force && head.Count == 0);
                if (itemHead != null) head.Add(itemHead);
                if (itemTail != null) tail.Add(itemTail);
                tail.AddRange(Items.Skip(i + 1));
                break;
            }

            if (head.Count == 0) return (null, this);
            return (WithItems(head), tail.Count == 0 ? null : WithItems(tail));
        }

        private ColumnElement WithItems(IEnumerable<Element> items)
        {
            var column = new ColumnElement { Spacing = Spacing };
            column.Items.AddRange(items);
            return column;
        }
    }
}
