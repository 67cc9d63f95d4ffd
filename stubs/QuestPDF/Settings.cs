// Stand-in for the QuestPDF library, written from its callers in this project.
using QuestPDF.Infrastructure;

namespace QuestPDF
{
    /// <summary>Process-wide settings. The callers only record which license they use.</summary>
    public static class Settings
    {
        /// <summary>The license the application declares. The stand-in stores it and checks nothing.</summary>
        public static LicenseType? License { get; set; }
    }
}
