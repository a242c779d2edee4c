/*
 * Enumerates kinds of change in a host's alerts.
 */
namespace Vallalin.Dal.TextTemplates.HostEvents.Alerts
{
	public enum AlertChange
	{
		Same = 0,
		Increase = 1,
		Decrease = 2,
		New = 3,
		Change = 4,
		Finished = 5,
		/// <summary>
		/// These later names reuse the six base values, so each pair compares equal.
		/// </summary>
		NotChanged = Same,
		Unchanged = Same,
		AddAlert = Increase,
		RemoveAlert = Decrease,
		Decreased = Decrease,
		NewAlert = New,
		Raised = New,
		UpdatedHostInfo = Change,
		FinishedAlert = Finished,
		Canceled = Finished
	}
}
