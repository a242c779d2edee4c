/*
 * Pairs a host status with an inventory status for one list entry.
 */
using System.Runtime.CompilerServices;
using Vallalin.Common.Enums;

namespace Vallalin.SharedLogic.State;

public class ListItemSummary {
	public HostStatus Status { get; set; }
	public HostStatus InventoryStatus { get; set; }
}
