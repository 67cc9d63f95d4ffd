// Stand-in for the QuestPDF library, written from its callers in this project.
using System;
using System.Collections.Generic;
using System.Linq;
using QuestPDF.Rendering;

namespace QuestPDF.Elements
{
    /// <summary>
    /// Items side by side. Constant items get their own width; relative items share what is left
    /// in proportion to their weights. Every item is drawn as tall as the tallest one.
    /// A row is never cut across pages.
    /// </summary>
    internal sealed class RowElement : Element
    {
        private readonly List<(Element Item, float? Constant, float Weight)> _items = new();

        internal void AddConstant(Element item, float width) => _items.Add((item, width, 0));
        internal void AddRelative(Element item, float weight) => _items.Add((item, null, weight));

        private float[] ItemWidths(float width)
        {
            var constant = _items.Sum(i => i.Constant ?? 0);
            var weights = _items.Where(i => i.Constant == null).Sum(i => i.Weight);
            var left = Math.Max(0, width - constant);
            return _items
                .Select(i => i.Constant ?? (weights > 0 ? left * i.Weight / weights : 0))
                .ToArray();
        }

        internal override Size Measure(RenderContext context, float width)
        {
            var widths = ItemWidths(width);
            float height = 0;
            for (var i = 0; i < _items.Count; i++)
                height = Math.Max(height, _items[i].Item.Measure(context, widths[i]).Height);

            var naturalWidth = _items.Any(i => i.Constant == null) ? width : Math.Min(width, widths.Sum());
            return new Size(naturalWidth, height);
        }

        internal override void Draw(RenderContext context, float x, float y, float width, float height)
        {
            var widths = ItemWidths(width);
            var left = x;
            for (var i = 0; i < _items.Count; i++)
            {
                _items[i].Item.Draw(context, left, y, widths[i], height);
                left += widths[i];
            }
        }
    }
}
