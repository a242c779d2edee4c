/*
 * Builds a downloadable device report. It loads all hosts through HostService, turns each into a
 * HostReportModel row with "na" fallbacks for missing text, and passes the rows and a
 * format-specific template path to HostReportGenerator. The generated stream's bytes are then
 * wrapped in a VallalinFile named "devices" plus the format's extension and MIME type.
 */
using Vallalin.Common.ApiModels;
using Vallalin.Common.ReportGeneration;
using Vallalin.Common.ReportGeneration.Host;
using Vallalin.Dal.DB.Entities;
using System.Text;

namespace Vallalin.SharedLogic.Services
{
  public class HostReportService
  {
    private readonly HostReportGenerator _hostReportGenerator;
    private readonly HostService _hostService;

    public HostReportService(HostReportGenerator hostReportGenerator, HostService hostService)
    {
      _hostReportGenerator = hostReportGenerator;
      _hostService = hostService;
    }
    public async Task<VallalinFile> Get(ReportFormat reportFormat)
    {
      var hosts = (await _hostService.GetAll()).ToList();

      var data = hosts.Select(x => new Common.ReportGeneration.Host.Models.HostReportModel
      {
        Model = GetModelName(x),
        SerialNumber = !string.IsNullOrEmpty(x.SerialNumber) ? x.SerialNumber : "na",
        IpAddress = GetIpAddresses(x),
        MacAddress = GetMacAddresses(x),
        Uid = x.DeviceGuid?.ToString() ?? "na",
        Status = x.State
      }).ToList();

      // Xlsx gets its own template and every other format shares host_template.frx; the stream is
      // disposed when Get returns, after ToArray has copied its bytes out.
      using var reportStream = _hostReportGenerator.GenerateReport(data, 
        "HostReportModel",
        Path.Combine("ReportGeneration", "Host", "Templates", reportFormat == ReportFormat.Xlsx ? "host_template_xlsx.frx" : "host_template.frx"), reportFormat);
      
      return new VallalinFile("devices"+reportFormat.ToFileFormat(), reportStream.ToArray(), reportFormat.ToMimeType());
    }

    private string GetModelName(HostEntity host)
    {
      // The slot is appended after a space, so model "X" with slot "2" becomes "X 2".
      return string.IsNullOrEmpty(host.Slot) ? host.Model.Name : $"{host.Model.Name} {host.Slot}";
    }

    private string GetIpAddresses(HostEntity host)
    {
      StringBuilder ipAddresses = new StringBuilder();
      ipAddresses.Append(host.IpAddress);

      if (!string.IsNullOrEmpty(host.ControllerIp2))
      {
        ipAddresses.Append(";");
        ipAddresses.Append(host.ControllerIp2);
      }

      if (!string.IsNullOrEmpty(host.SantricityIp))
      {
        ipAddresses.Append(";");
        ipAddresses.Append(host.SantricityIp);
      }

      return ipAddresses.ToString();
    }

    private string GetMacAddresses(HostEntity host)
    {
      StringBuilder macAddresses = new StringBuilder();

      macAddresses.Append(host.Mac);

      if (!string.IsNullOrEmpty(host.Mac2))
      {
        // The separator is added only after a non-empty Mac, so an empty Mac with Mac2 "AA" gives
        // "AA", and both empty give "na".
        if (macAddresses.Length > 0)
        {
          macAddresses.Append(";");
        }
        macAddresses.Append(host.Mac2);
      }

      if (macAddresses.Length == 0)
      {
        macAddresses.Append("na");
      }

      return macAddresses.ToString();
    }
  }
}
