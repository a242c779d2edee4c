/*
 * Plain data holder for a device: numeric id, serial number, IP, title, OS version, Guid,
 * activation status and a free-form JSON view.
 */
using System;
using Newtonsoft.Json.Linq;

namespace QuasaVo.Processor.State;

public class DeviceStateInfo
{
  public int Id { get; set; }
  public string SerialNumber { get; set; }
  public string Ip { get; set; }
  public string Title { get; set; }
  public string OsVersion { get; set; }
  public Guid Guid { get; set; }
  public string ActivationStatus { get; set; }
  public JObject View { get; set; }
}
