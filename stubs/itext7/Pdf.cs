// Replacement for iText.Kernel.Pdf.PdfWriter and PdfDocument (the itext7 package is not served
// here). The document is built with PdfSharpCore and written to the writer's stream on Close().
namespace iText.Kernel.Pdf
{
    public class PdfWriter : IDisposable
    {
        internal readonly Stream Stream;

        public PdfWriter(Stream stream) => Stream = stream;

        public void Dispose() => Stream.Flush();
    }

    public class PdfDocument
    {
        internal readonly PdfSharpCore.Pdf.PdfDocument Document = new PdfSharpCore.Pdf.PdfDocument();
        private readonly PdfWriter _writer;

        public PdfDocument(PdfWriter writer) => _writer = writer;

        /// <summary>Writes the document (one empty page if nothing was added) to the writer's stream.</summary>
        public void Close()
        {
            if (Document.PageCount == 0)
                Document.AddPage();
            Document.Save(_writer.Stream, false);
        }
    }
}
