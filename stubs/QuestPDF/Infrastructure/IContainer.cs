// Stand-in for the QuestPDF library, written from its callers in this project.
namespace QuestPDF.Infrastructure
{
    /// <summary>
    /// A slot in the layout that takes exactly one piece of content. The extension methods in
    /// QuestPDF.Fluent fill it: decorations (Border, Padding, Background, Align…) return the inner
    /// slot, content (Text, Column, Row, Table) ends the chain.
    /// </summary>
    public interface IContainer
    {
    }
}
