/*
 * Carries a sensor check outcome: the status, optional range bounds, and critical and warning
 * flags that start false.
 */
using Vallalin.Common.Enums;

namespace Vallalin.SharedLogic.Types; 

public class CheckSensorResult {
	public HostStatus VariableStatus { get; set; }
	public double? RangeMin { get; set; }
	public double? RangeMax { get; set; }
	public bool IsCritical { get; set; } = false;
	public bool IsWarning { get; set; } = false;
}
