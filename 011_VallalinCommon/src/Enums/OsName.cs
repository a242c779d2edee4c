/*
 * Operating system family, with Windows as 0 and Linux as 1.
 */
namespace Vallalin.Common.Enums;

public enum OsName
{
	Windows,
	Linux
}
