/*
 * Report output formats. Xlsx is an alias of Excel, value 3.
 */
namespace Vallalin.Common.ReportGeneration;

public enum ReportFormat
{
    Pdf,
    Html,
    Image,
    Excel,
    Xlsx = Excel
}
