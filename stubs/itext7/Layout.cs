// Replacement for iText.Layout.Document, iText.Layout.Element.Image, iText.IO.Image.ImageData and
// ImageDataFactory (the itext7 package is not served here). Added images flow down A4 pages with
// 36 pt margins, one pixel to one point, scaled down to fit a page; an image that does not fit
// below the previous one starts a new page.
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;

namespace iText.IO.Image
{
    public class ImageData
    {
        internal readonly byte[] Bytes;

        internal ImageData(byte[] bytes) => Bytes = bytes;
    }

    public static class ImageDataFactory
    {
        public static ImageData Create(byte[] bytes) => new ImageData(bytes);
    }
}

namespace iText.Layout.Element
{
    public class Image
    {
        internal readonly iText.IO.Image.ImageData Data;

        public Image(iText.IO.Image.ImageData data) => Data = data;
    }
}

namespace iText.Layout
{
    public class Document
    {
        private const double Margin = 36;
        private readonly iText.Kernel.Pdf.PdfDocument _pdf;
        private PdfPage _page;
        private double _y;

        public Document(iText.Kernel.Pdf.PdfDocument pdf) => _pdf = pdf;

        public Document Add(iText.Layout.Element.Image image)
        {
            using var xImage = XImage.FromStream(() => new MemoryStream(image.Data.Bytes));
            if (_page == null)
                NewPage();
            double maxWidth = _page.Width.Point - 2 * Margin, maxHeight = _page.Height.Point - 2 * Margin;
            var scale = Math.Min(1, Math.Min(maxWidth / xImage.PixelWidth, maxHeight / xImage.PixelHeight));
            double width = xImage.PixelWidth * scale, height = xImage.PixelHeight * scale;
            if (_y + height > _page.Height.Point - Margin)
                NewPage();
            using (var gfx = XGraphics.FromPdfPage(_page))
                gfx.DrawImage(xImage, Margin, _y, width, height);
            _y += height;
            return this;
        }

        private void NewPage()
        {
            _page = _pdf.Document.AddPage();
            _page.Size = PdfSharpCore.PageSize.A4;
            _y = Margin;
        }
    }
}
