namespace Vallalin.Common.Licensing;

/// <summary>
/// A license state.
/// </summary>
public enum LicenseState
{
	/// <summary>
	/// No license is present in the system.
	/// </summary>
	NoLicense,

	/// <summary>
	/// The current license is active.
	/// </summary>
	Active,
	Applied = Active,
	Assigned = Active,
	Valid = Active,

	/// <summary>
	/// The current license is not active.
	/// </summary>
	NotActive,
}
