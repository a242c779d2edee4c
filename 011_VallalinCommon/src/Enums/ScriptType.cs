/*
 * Script language a command runs as: Cmd, PowerShell or Bash.
 */
namespace Vallalin.Common.Enums;

public enum ScriptType
{
    Cmd,
    PowerShell,
    Bash
}
