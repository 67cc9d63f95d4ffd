// Stand-in for the QuestPDF library, written from its callers in this project.
namespace QuestPDF.Infrastructure
{
    /// <summary>Length units accepted by the page margin methods.</summary>
    public enum Unit
    {
        Centimetre
    }

    internal static class UnitExtensions
    {
        /// <summary>Converts a length to PDF points (1/72 inch).</summary>
        internal static float ToPoints(this Unit unit, float value) => unit switch
        {
            Unit.Centimetre => value * 72f / 2.54f,
            _ => value
        };
    }
}
