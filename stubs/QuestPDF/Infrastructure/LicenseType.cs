// Stand-in for the QuestPDF library, written from its callers in this project.
namespace QuestPDF.Infrastructure
{
    /// <summary>License kinds the callers name.</summary>
    public enum LicenseType
    {
        Community
    }
}
