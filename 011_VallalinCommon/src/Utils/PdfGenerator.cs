/*
 * Builds a PDF in memory with iText and returns its bytes. Each image byte array is added in
 * sequence order as an Image element in the document flow.
 */
using iText.IO.Image;
using iText.Kernel.Pdf;
using iText.Layout;
using iText.Layout.Element;

namespace Vallalin.Common.Utils;

public static class PdfGenerator
{
        /// <summary>
        /// Генерация PDF-документа со страницами с qr-кодами
        /// </summary>
        /// <param name="qrCodes">
        /// массив images
        /// </param>
        /// <returns>
        /// масив байт
        /// </returns>
    public static byte[] GenerateWithQrCode(IEnumerable<byte[]> qrCodes)
    {
        using (MemoryStream ms = new MemoryStream())
       {
           using (PdfWriter wr = new PdfWriter(ms))
           {
               PdfDocument pdfDocument = new PdfDocument(wr);
               Document document = new Document(pdfDocument);

               foreach (var qrCode in qrCodes)
               {
                   // ImageDataFactory detects the image format from the bytes and throws on data
                   // it cannot read.
                   ImageData imageData = iText.IO.Image.ImageDataFactory.Create(qrCode);
                   Image image = new Image(imageData);

                   document.Add(image);
               }

               // Closing the PdfDocument finishes writing the PDF into the stream. ToArray must
               // come after it, or the bytes would be incomplete.
               pdfDocument.Close();

               return ms.ToArray();
           }
       }
    }
}
