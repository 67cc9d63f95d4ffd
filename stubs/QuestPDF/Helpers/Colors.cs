// Stand-in for the QuestPDF library, written from its callers in this project.
using QuestPDF.Infrastructure;

namespace QuestPDF.Helpers
{
    /// <summary>Named colours the callers use.</summary>
    public static class Colors
    {
        public static readonly Color White = "#FFFFFF";
        public static readonly Color Black = "#000000";

        /// <summary>A neutral grey ramp, from the lightest (Lighten4) to the darkest (Darken2).</summary>
        public static class Grey
        {
            public static readonly Color Lighten4 = "#F5F5F5";
            public static readonly Color Lighten3 = "#EEEEEE";
            public static readonly Color Lighten2 = "#E0E0E0";
            public static readonly Color Lighten1 = "#BDBDBD";
            public static readonly Color Darken1 = "#757575";
            public static readonly Color Darken2 = "#616161";
        }
    }
}
