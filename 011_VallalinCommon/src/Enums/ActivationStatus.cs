/*
 * Device activation state. Active is an alias that shares Activated's value 1.
 */
namespace Vallalin.Common.Enums;

public enum ActivationStatus
{
	Deactivated = 0,
	Activated = 1,
	Active = Activated
}
