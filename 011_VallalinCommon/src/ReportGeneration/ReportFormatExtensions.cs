/*
 * Maps each ReportFormat to the file extension and MIME type of the export that ReportGenerator
 * produces for it.
 */
using System;

namespace Vallalin.Common.ReportGeneration
{
    public static class ReportFormatExtensions
    {
        public static string ToFileFormat(this ReportFormat format)
        {
            switch (format)
            {
                case ReportFormat.Pdf:
                    return ".pdf";
                case ReportFormat.Html:
                    return ".html";
                // Image maps to JPEG in both methods, so the extension and the MIME type stay
                // consistent.
                case ReportFormat.Image:
                    return ".jpg";
                case ReportFormat.Excel:
                    // .xlsx matches the Excel 2007 exporter that ReportGenerator uses.
                    return ".xlsx";
                default:
                    // Any value other than Pdf, Html, Image and Excel throws
                    // NotSupportedException, including an undefined integer cast to the enum.
                    throw new NotSupportedException();
            }
        }

        public static string ToMimeType(this ReportFormat format)
        {
            switch (format)
            {
                case ReportFormat.Pdf:
                    return "application/pdf";
                case ReportFormat.Html:
                    return "text/html";
                case ReportFormat.Image:
                    return "image/jpeg";
                case ReportFormat.Excel:
                    return "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";
                default:
                    throw new NotSupportedException();
            }
        }
    }
}
