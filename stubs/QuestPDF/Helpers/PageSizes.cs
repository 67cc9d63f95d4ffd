// Stand-in for the QuestPDF library, written from its callers in this project.
namespace QuestPDF.Helpers
{
    /// <summary>A page size in PDF points.</summary>
    public sealed class PageSize
    {
        internal float Width { get; }
        internal float Height { get; }

        internal PageSize(float width, float height)
        {
            Width = width;
            Height = height;
        }
    }

    /// <summary>Page sizes the callers use.</summary>
    public static class PageSizes
    {
        /// <summary>ISO A4, 210 mm × 297 mm.</summary>
        public static PageSize A4 { get; } = new PageSize(210f / 25.4f * 72f, 297f / 25.4f * 72f);
    }
}
