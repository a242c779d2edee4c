/*
 * Row shape for a host report: model, serial number, IP and MAC addresses, UID and status, all
 * kept as strings.
 */
namespace Vallalin.Common.ReportGeneration.Host.Models;

public class HostReportModel
{
    public string Model { get; set; }

    public string SerialNumber { get; set; }

    public string IpAddress { get; set; }
    
    public string MacAddress { get; set; }
    
    public string Uid { get; set; }     
    
    public string Status { get; set; }
}
