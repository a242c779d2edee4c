// Replacement for the FastReport exports (the FastReport package is not served here): a plain
// stand-in writing the rows that Report.Prepare laid out as a table: PDFExport on PdfSharpCore
// (A4 landscape, long texts wrapped at spaces), HTMLExport as an HTML table, ImageExport as one JPEG drawn
// with SkiaSharp, Excel2007Export as an XLSX sheet through NPOI. Header rows are bold.
using System.Net;
using System.Text;
using NPOI.XSSF.UserModel;
using PdfSharpCore.Drawing;
using SkiaSharp;

namespace FastReport.Export
{
    public abstract class ExportBase
    {
        internal abstract void Export(Report report, Stream stream);

        internal static int ColumnCount(Report report) => report.Rows.Select(x => x.Cells.Count).DefaultIfEmpty(1).Max();
    }
}

namespace FastReport.Export.Html
{
    public class HTMLExport : ExportBase
    {
        internal override void Export(Report report, Stream stream)
        {
            var columns = ColumnCount(report);
            var html = new StringBuilder("<!DOCTYPE html>\n<html><head><meta charset=\"utf-8\"><title>")
                .Append(WebUtility.HtmlEncode(report.Name)).Append("</title></head><body>\n<table border=\"1\" cellspacing=\"0\" cellpadding=\"3\">\n");
            foreach (var (cells, header) in report.Rows)
            {
                html.Append("<tr>");
                for (var i = 0; i < cells.Count; i++)
                {
                    var span = i == cells.Count - 1 && cells.Count < columns ? $" colspan=\"{columns - i}\"" : string.Empty;
                    var tag = header ? "th" : "td";
                    html.Append($"<{tag}{span}>").Append(WebUtility.HtmlEncode(cells[i])).Append($"</{tag}>");
                }

                html.Append("</tr>\n");
            }

            var bytes = Encoding.UTF8.GetBytes(html.Append("</table>\n</body></html>\n").ToString());
            stream.Write(bytes, 0, bytes.Length);
        }
    }
}

namespace FastReport.Export.OoXML
{
    public class Excel2007Export : ExportBase
    {
        internal override void Export(Report report, Stream stream)
        {
            using var workbook = new XSSFWorkbook();
            var sheet = workbook.CreateSheet(NPOI.SS.Util.WorkbookUtil.CreateSafeSheetName(string.IsNullOrEmpty(report.Name) ? "Report" : report.Name));
            var bold = workbook.CreateCellStyle();
            var font = workbook.CreateFont();
            font.IsBold = true;
            bold.SetFont(font);
            var widths = new int[ColumnCount(report)];
            for (var r = 0; r < report.Rows.Count; r++)
            {
                var (cells, header) = report.Rows[r];
                var row = sheet.CreateRow(r);
                for (var i = 0; i < cells.Count; i++)
                {
                    var cell = row.CreateCell(i);
                    cell.SetCellValue(cells[i]);
                    if (header)
                        cell.CellStyle = bold;
                    if (cells.Count == widths.Length)
                        widths[i] = Math.Max(widths[i], cells[i].Length);
                }
            }

            for (var i = 0; i < widths.Length; i++)
                sheet.SetColumnWidth(i, Math.Min(Math.Max(widths[i], 8) + 2, 100) * 256);
            workbook.Write(stream, true);
        }
    }
}

namespace FastReport.Export.Pdf
{
    public class PDFExport : ExportBase
    {
        private const double Margin = 30, Padding = 3, FontSize = 9;

        internal override void Export(Report report, Stream stream)
        {
            var document = new PdfSharpCore.Pdf.PdfDocument();
            document.Info.Title = report.Name ?? string.Empty;
            var regular = new XFont(Fonts.Family, FontSize, XFontStyle.Regular, new XPdfFontOptions(PdfSharpCore.Pdf.PdfFontEncoding.Unicode));
            var bold = new XFont(Fonts.Family, FontSize, XFontStyle.Bold, new XPdfFontOptions(PdfSharpCore.Pdf.PdfFontEncoding.Unicode));
            XGraphics gfx = null;
            double y = 0, lineHeight = regular.GetHeight(), pageWidth = 0, pageBottom = 0;
            double[] widths = null;
            foreach (var (cells, header) in report.Rows.DefaultIfEmpty((new List<string>(), false)))
            {
                if (gfx == null)
                {
                    var page = document.AddPage();
                    page.Size = PdfSharpCore.PageSize.A4;
                    page.Orientation = PdfSharpCore.PageOrientation.Landscape;
                    gfx = XGraphics.FromPdfPage(page);
                    pageWidth = page.Width.Point - 2 * Margin;
                    pageBottom = page.Height.Point - Margin;
                    widths ??= ColumnWidths(report, gfx, bold, pageWidth);
                    y = Margin;
                }

                var font = header ? bold : regular;
                var cellWidths = Enumerable.Range(0, cells.Count)
                    .Select(i => i == cells.Count - 1 ? widths.Skip(i).Sum() : widths[i]).ToList();
                var lines = cells.Select((text, i) => Wrap(gfx, text, font, cellWidths[i] - 2 * Padding)).ToList();
                var height = lines.Select(x => x.Count).DefaultIfEmpty(1).Max() * lineHeight + 2 * Padding;
                if (y + height > pageBottom && y > Margin)
                {
                    gfx.Dispose();
                    gfx = null;
                    continue;
                }

                var x = Margin;
                for (var i = 0; i < cells.Count; i++)
                {
                    gfx.DrawRectangle(XPens.Black, x, y, cellWidths[i], height);
                    for (var l = 0; l < lines[i].Count; l++)
                        gfx.DrawString(lines[i][l], font, XBrushes.Black, x + Padding, y + Padding + l * lineHeight, XStringFormats.TopLeft);
                    x += cellWidths[i];
                }

                y += height;
            }

            gfx?.Dispose();
            document.Save(stream, false);
        }

        /// <summary>
        /// Each column gets the width of its longest text; when they do not fit the page, the widest
        /// columns share what the narrower ones leave. Spare width goes to the columns in proportion.
        /// </summary>
        private static double[] ColumnWidths(Report report, XGraphics gfx, XFont font, double pageWidth)
        {
            var natural = new double[ColumnCount(report)];
            foreach (var (cells, _) in report.Rows.Where(x => x.Cells.Count == natural.Length))
                for (var i = 0; i < cells.Count; i++)
                    natural[i] = Math.Max(natural[i], gfx.MeasureString(cells[i], font).Width + 2 * Padding + 1);
            var widths = new double[natural.Length];
            var open = Enumerable.Range(0, natural.Length).ToList();
            var remaining = pageWidth;
            while (open.Count > 0)
            {
                var share = remaining / open.Count;
                var fitting = open.Where(i => natural[i] <= share).ToList();
                if (fitting.Count == 0)
                {
                    open.ForEach(i => widths[i] = share);
                    return widths;
                }

                fitting.ForEach(i => { widths[i] = natural[i]; remaining -= natural[i]; open.Remove(i); });
            }

            var total = widths.Sum();
            return widths.Select(w => total > 0 ? w * pageWidth / total : pageWidth / widths.Length).ToArray();
        }

        /// <summary>The text broken at spaces into lines no wider than the width (a longer word keeps a line of its own).</summary>
        private static List<string> Wrap(XGraphics gfx, string text, XFont font, double width)
        {
            var lines = new List<string> { string.Empty };
            foreach (var word in text.Split(' '))
            {
                var joined = lines[^1].Length == 0 ? word : lines[^1] + " " + word;
                if (lines[^1].Length > 0 && gfx.MeasureString(joined, font).Width > width)
                    lines.Add(word);
                else
                    lines[^1] = joined;
            }

            return lines;
        }
    }
}

namespace FastReport.Export.Image
{
    public class ImageExport : ExportBase
    {
        private const float Padding = 4, FontSize = 14;

        internal override void Export(Report report, Stream stream)
        {
            using var regular = new SKFont(SKTypeface.FromFamilyName(Fonts.Family), FontSize);
            using var bold = new SKFont(SKTypeface.FromFamilyName(Fonts.Family, SKFontStyle.Bold), FontSize);
            var widths = new float[ColumnCount(report)];
            foreach (var (cells, header) in report.Rows.Where(x => x.Cells.Count == widths.Length))
                for (var i = 0; i < cells.Count; i++)
                    widths[i] = Math.Max(widths[i], (header ? bold : regular).MeasureText(cells[i]) + 2 * Padding);
            foreach (var (cells, header) in report.Rows.Where(x => x.Cells.Count < widths.Length && x.Cells.Count > 0))
                widths[cells.Count - 1] = Math.Max(widths[cells.Count - 1],
                    (header ? bold : regular).MeasureText(cells[^1]) + 2 * Padding - widths.Skip(cells.Count).Sum());
            var rowHeight = FontSize * 1.2f + 2 * Padding;
            var info = new SKImageInfo((int)Math.Ceiling(Math.Max(widths.Sum(), 1)) + 1, (int)Math.Ceiling(Math.Max(report.Rows.Count, 1) * rowHeight) + 1);
            using var surface = SKSurface.Create(info);
            var canvas = surface.Canvas;
            canvas.Clear(SKColors.White);
            using var paint = new SKPaint { Color = SKColors.Black, IsAntialias = true };
            using var border = new SKPaint { Color = SKColors.Black, Style = SKPaintStyle.Stroke };
            float y = 0;
            foreach (var (cells, header) in report.Rows)
            {
                float x = 0;
                for (var i = 0; i < cells.Count; i++)
                {
                    var width = i == cells.Count - 1 ? widths.Skip(i).Sum() : widths[i];
                    canvas.DrawRect(x, y, width, rowHeight, border);
                    canvas.DrawText(cells[i], x + Padding, y + Padding + FontSize, header ? bold : regular, paint);
                    x += width;
                }

                y += rowHeight;
            }

            using var image = surface.Snapshot();
            using var data = image.Encode(SKEncodedImageFormat.Jpeg, 90);
            data.SaveTo(stream);
        }
    }
}

namespace FastReport.Export
{
    internal static class Fonts
    {
        /// <summary>A font family with Latin and Cyrillic letters (Debian package fonts-dejavu-core).</summary>
        internal const string Family = "DejaVu Sans";
    }
}
