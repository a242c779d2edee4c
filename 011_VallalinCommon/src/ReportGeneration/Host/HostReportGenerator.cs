/*
 * Thin wrapper that passes host report rows, with their data name, template name and output
 * format, straight to the shared ReportGenerator and returns the stream it produces.
 */
using Vallalin.Common.ReportGeneration.Host.Models;

namespace Vallalin.Common.ReportGeneration.Host;

public class HostReportGenerator
{
    private readonly ReportGenerator _reportGenerator;
    
    public HostReportGenerator(ReportGenerator reportGenerator)
    {
        _reportGenerator = reportGenerator;
    }
    
    public MemoryStream GenerateReport(List<HostReportModel> data, string dataName, string templateName, ReportFormat reportFormat)
    {
        return _reportGenerator.GenerateReport(data, dataName, templateName, reportFormat);
    }
}
