/*
 * Monitoring part of host state; HostDataProcessor sets DeviceStatus to DeviceError when its
 * pipeline fails.
 */
using System;
using Vallalin.Common.Enums;

namespace QuasaVo.Processor.State;

public class MonitoringStateInfo
{
  public DateTime? LastMetrics { get; set; }
  public HostStatus DeviceStatus { get; set; }
  public AgentStatus AgentStatus { get; set; }
}
