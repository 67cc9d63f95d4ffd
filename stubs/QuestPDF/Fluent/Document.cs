// Stand-in for the QuestPDF library, written from its callers in this project.
using System;
using System.Collections.Generic;
using QuestPDF.Rendering;

namespace QuestPDF.Fluent
{
    /// <summary>A document described by page sets; GeneratePdf lays it out and writes the file.</summary>
    public sealed class Document
    {
        private readonly List<PageDescriptor> _pages;

        private Document(List<PageDescriptor> pages) => _pages = pages;

        public static Document Create(Action<DocumentContainer> handler)
        {
            if (handler == null) throw new ArgumentNullException(nameof(handler));
            var container = new DocumentContainer();
            handler(container);
            return new Document(container.Pages);
        }

        /// <summary>Writes the PDF to <paramref name="filePath"/>, replacing any file there.</summary>
        public void GeneratePdf(string filePath)
        {
            if (string.IsNullOrEmpty(filePath)) throw new ArgumentException("A file path is required.", nameof(filePath));
            DocumentRenderer.Render(_pages, filePath);
        }
    }

    /// <summary>Receives the page sets of a document.</summary>
    public sealed class DocumentContainer
    {
        internal List<PageDescriptor> Pages { get; } = new List<PageDescriptor>();

        internal DocumentContainer() { }

        /// <summary>Adds a page set: one content flow, spread over as many pages as it needs.</summary>
        public void Page(Action<PageDescriptor> handler)
        {
            if (handler == null) throw new ArgumentNullException(nameof(handler));
            var page = new PageDescriptor();
            handler(page);
            Pages.Add(page);
        }
    }
}
