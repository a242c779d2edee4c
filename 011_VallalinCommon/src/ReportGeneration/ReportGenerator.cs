/*
 * Fills a FastReport template with one data set and exports the prepared report into a new memory
 * stream in the requested format. The steps run in a fixed order: register the data, load the
 * template, run the optional caller hook, prepare, then export.
 */
using System;
using System.Collections;
using System.IO;
using FastReport;
using FastReport.Data;
using FastReport.Export;
using FastReport.Export.Html;
using FastReport.Export.Image;
using FastReport.Export.OoXML;
using FastReport.Export.Pdf;

namespace Vallalin.Common.ReportGeneration
{
    public class ReportGenerator
    {
        public MemoryStream GenerateReport(
            IEnumerable data,
            string dataName,
            string templateName,
            ReportFormat reportFormat,
            Action<Report> handleBlocksVisibility = null)
        {
            var report = new Report();
            // Registration comes before Load so the template's data bands can bind to the source
            // named dataName.
            report.RegisterData(data, dataName);
            report.Load(templateName);

            var exportStream = new MemoryStream();
            ExportBase export = null;

            switch (reportFormat)
            {
                case ReportFormat.Pdf:
                    export = new PDFExport();
                    break;
                case ReportFormat.Html:
                    export = new HTMLExport();
                    break;
                case ReportFormat.Image:
                    export = new ImageExport();
                    break;
                case ReportFormat.Excel:
                    export = new Excel2007Export();
                    break;
            }

            // The hook runs on the loaded but unprepared report, when objects can be found by name
            // and events can be attached.
            handleBlocksVisibility?.Invoke(report);

            report.Prepare();
            report.Export(export, exportStream);

            return exportStream;
        }
    }
    
}
