/*
 * How often a scheduled item repeats: once, daily or weekly.
 */
namespace Vallalin.Common.Enums;

public enum Frequency
{
    Once,
    Daily,
    Weekly
}
