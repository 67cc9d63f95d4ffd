// Stand-in for the QuestPDF library, written from its callers in this project.
using System;
using System.Collections.Generic;
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;
using QuestPDF.Elements;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;

namespace QuestPDF.Rendering
{
    /// <summary>
    /// Two passes: first every page set's content is cut into page-sized slices (so the page
    /// count is known), then each page is drawn with its slice and its footer.
    /// </summary>
    internal static class DocumentRenderer
    {
        /// <summary>A bound on pages, so that a layout fault can never loop forever.</summary>
        private const int MaxPages = 10000;

        private sealed record PlannedPage(PageDescriptor Set, Element Content, float ContentHeight, float FooterHeight);

        internal static void Render(IReadOnlyList<PageDescriptor> sets, string filePath)
        {
            using var measureGraphics = XGraphics.CreateMeasureContext(new XSize(2000, 2000), XGraphicsUnit.Point, XPageDirection.Downwards);
            var fonts = new FontCache(measureGraphics);

            var planned = new List<PlannedPage>();
            foreach (var set in sets)
                planned.AddRange(Paginate(set, new RenderContext(measureGraphics, fonts, Style(set), 1, 1)));

            using var document = new PdfDocument();
            for (var i = 0; i < planned.Count; i++)
            {
                var page = planned[i];
                var set = page.Set;
                var pdfPage = document.AddPage();
                pdfPage.Width = XUnit.FromPoint(set.PageSize.Width);
                pdfPage.Height = XUnit.FromPoint(set.PageSize.Height);

                using var graphics = XGraphics.FromPdfPage(pdfPage);
                var context = new RenderContext(graphics, fonts, Style(set), i + 1, planned.Count);
                var width = ContentWidth(set);

                graphics.DrawRectangle(RenderContext.Brush(set.Color), 0, 0, set.PageSize.Width, set.PageSize.Height);

                // Content that had to be forced onto a page (taller than a page) is clipped to the content area.
                var state = graphics.Save();
                graphics.IntersectClip(new XRect(set.MarginLeftPoints, set.MarginTopPoints, width, page.ContentHeight));
                var contentHeight = Math.Min(page.Content.Measure(context, width).Height, page.ContentHeight);
                page.Content.Draw(context, set.MarginLeftPoints, set.MarginTopPoints, width, contentHeight);
                graphics.Restore(state);

                var footerTop = set.PageSize.Height - set.MarginBottomPoints - page.FooterHeight;
                set.FooterSlot.Draw(context, set.MarginLeftPoints, footerTop, width, page.FooterHeight);
            }

            document.Save(filePath);
        }

        private static TextStyle Style(PageDescriptor set) => set.TextStyle.Over(TextStyle.Fallback);

        private static float ContentWidth(PageDescriptor set)
            => Math.Max(1, set.PageSize.Width - set.MarginLeftPoints - set.MarginRightPoints);

        private static IEnumerable<PlannedPage> Paginate(PageDescriptor set, RenderContext context)
        {
            var width = ContentWidth(set);
            var footerHeight = set.FooterSlot.Measure(context, width).Height;
            var contentHeight = set.PageSize.Height - set.MarginTopPoints - set.MarginBottomPoints - footerHeight;
            if (contentHeight <= 0)
                throw new InvalidOperationException("The margins and footer leave no room for the page content.");

            Element? remaining = set.ContentSlot;
            var count = 0;
            while (remaining != null)
            {
                if (++count > MaxPages)
                    throw new InvalidOperationException($"The document needs more than {MaxPages} pages; its layout is probably at fault.");

                // force: the top of an empty page always takes something, so every pass moves on.
                var (head, tail) = remaining.Split(context, width, contentHeight, force: true);
                yield return new PlannedPage(set, head ?? remaining, contentHeight, footerHeight);
                remaining = head == null ? null : tail;
            }
        }
    }
}
