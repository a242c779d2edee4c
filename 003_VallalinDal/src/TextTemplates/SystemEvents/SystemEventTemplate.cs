/*
 * Enumerates the name and description parts of a system event template.
 */
namespace Vallalin.Dal.TextTemplates.SystemEvents;

public enum SystemEventTemplate
{
	Name,
	Description
}
