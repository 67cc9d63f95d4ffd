// Stand-in for the QuestPDF library, written from its callers in this project.
using PdfSharpCore.Drawing;
using QuestPDF.Infrastructure;

namespace QuestPDF.Rendering
{
    /// <summary>
    /// What elements need while they are measured and drawn: the graphics to measure or paint
    /// with, the fonts, the page's default text style and the page numbers for the footer.
    /// </summary>
    internal sealed class RenderContext
    {
        internal XGraphics Graphics { get; }
        internal FontCache Fonts { get; }
        internal TextStyle DefaultStyle { get; }
        internal int PageNumber { get; }
        internal int TotalPages { get; }

        internal RenderContext(XGraphics graphics, FontCache fonts, TextStyle defaultStyle, int pageNumber, int totalPages)
        {
            Graphics = graphics;
            Fonts = fonts;
            DefaultStyle = defaultStyle;
            PageNumber = pageNumber;
            TotalPages = totalPages;
        }

        internal static XSolidBrush Brush(Color color) => new XSolidBrush(XColor.FromArgb(color.A, color.R, color.G, color.B));
    }
}
