// Stand-in for the QuestPDF library, written from its callers in this project.
using System;
using System.Collections.Generic;
using System.Linq;
using QuestPDF.Rendering;

namespace QuestPDF.Elements
{
    /// <summary>
    /// Cells placed left to right across relative-width columns, starting a new row when a row is
    /// full. A row is as tall as its tallest cell. Page ends fall between rows.
    /// </summary>
    internal sealed class TableElement : Element
    {
        internal List<float> ColumnWeights { get; } = new List<float>();
        internal List<Element> Cells { get; } = new List<Element>();

        private int ColumnCount => Math.Max(1, ColumnWeights.Count);

        private IEnumerable<Element[]> Rows => Cells.Chunk(ColumnCount);

        private float[] ColumnWidths(float width)
        {
            if (ColumnWeights.Count == 0) return new[] { width };
            var total = ColumnWeights.Sum();
            return ColumnWeights.Select(w => total > 0 ? width * w / total : 0).ToArray();
        }

        private static float RowHeight(RenderContext context, Element[] row, float[] widths)
        {
            float height = 0;
            for (var i = 0; i < row.Length; i++)
                height = Math.Max(height, row[i].Measure(context, widths[i]).Height);
            return height;
        }

        internal override Size Measure(RenderContext context, float width)
        {
            var widths = ColumnWidths(width);
            return new Size(width, Rows.Sum(row => RowHeight(context, row, widths)));
        }

        internal override void Draw(RenderContext context, float x, float y, float width, float height)
        {
            var widths = ColumnWidths(width);
            var top = y;
            foreach (var row in Rows)
            {
                var rowHeight = RowHeight(context, row, widths);
                var left = x;
                for (var i = 0; i < row.Length; i++)
                {
                    row[i].Draw(context, left, top, widths[i], rowHeight);
                    left += widths[i];
                }
                top += rowHeight;
            }
        }

        internal override (Element? Head, Element? Tail) Split(RenderContext context, float width, float height, bool force)
        {
            var widths = ColumnWidths(width);
            var rows = Rows.ToList();
            float used = 0;
            var fitting = 0;
            while (fitting < rows.Count)
            {
                var rowHeight = RowHeight(context, rows[fitting], widths);
                if (used + rowHeight > height + Epsilon) break;
                used += rowHeight;
                fitting++;
            }

            if (fitting == rows.Count) return (this, null);
            if (fitting == 0)
            {
                if (!force) return (null, this);
                fitting = 1; // a row taller than a whole page is placed and clipped
            }
            if (fitting == rows.Count) return (this, null);

            return (WithRows(rows.Take(fitting)), WithRows(rows.Skip(fitting)));
        }

        private TableElement WithRows(IEnumerable<Element[]> rows)
        {
            var table = new TableElement();
            table.ColumnWeights.AddRange(ColumnWeights);
            table.Cells.AddRange(rows.SelectMany(r => r));
            return table;
        }
    }
}
