using Vallalin.Common.Enums;
using NHibernate.Mapping.Attributes;
using System;

namespace Vallalin.Dal.DB.Entities;

/// <summary>
/// Members are virtual so NHibernate can proxy the entity and its lazily loaded ApiVariable.
/// </summary>
[Class(Table = "sensors_range")]
public class SensorRangeEntity
{
    private MonitoringRule? _rule;

    [Id(0, Name = "Id", Column = "id", Generator = "sequence")]
    public virtual int Id { get; set; }

    [Property(Column = "host_id")]
    public virtual int HostId { get; set; }

    [ManyToOne(Column = "variable_id", Lazy = Laziness.Proxy)]
    public virtual ApiVariableEntity ApiVariable { get; set; }

    [Property(Column = "rule")]
    public virtual string Rule { get; set; }

    [Property(Column = "warning_min_auto")]
    public virtual double? WarningMinAuto { get; set; }

    [Property(Column = "warning_max_auto")]
    public virtual double? WarningMaxAuto { get; set; }

    [Property(Column = "critical_min_auto")]
    public virtual double? CriticalMinAuto { get; set; }

    [Property(Column = "critical_max_auto")]
    public virtual double? CriticalMaxAuto { get; set; }

    [Property(Column = "warning_min_manual")]
    public virtual double? WarningMinManual { get; set; }

    [Property(Column = "warning_max_manual")]
    public virtual double? WarningMaxManual { get; set; }

    [Property(Column = "critical_min_manual")]
    public virtual double? CriticalMinManual { get; set; }

    [Property(Column = "critical_max_manual")]
    public virtual double? CriticalMaxManual { get; set; }

    /// <summary>
    /// Caches the parsed rule on first call, and the parse ignores case. Changing Rule afterwards
    /// does not refresh the cached value. A null or unknown Rule throws.
    /// </summary>
    /// <summary>
    /// Range of the agent's variable (table variables), beside ApiVariable of a device profile.
    /// </summary>
    [ManyToOne(Column = "var_id", Lazy = Laziness.Proxy)]
    public virtual VariableEntity Variable { get; set; }

    /// <summary>
    /// The limits in force: the Auto or Manual set chosen by the rule; other rules set none.
    /// </summary>
    public virtual double? WarningMin => GetLimit(WarningMinAuto, WarningMinManual);
    public virtual double? WarningMax => GetLimit(WarningMaxAuto, WarningMaxManual);
    public virtual double? CriticalMin => GetLimit(CriticalMinAuto, CriticalMinManual);
    public virtual double? CriticalMax => GetLimit(CriticalMaxAuto, CriticalMaxManual);

    public virtual bool IsSet() => WarningMin.HasValue || WarningMax.HasValue || CriticalMin.HasValue || CriticalMax.HasValue;

    private double? GetLimit(double? auto, double? manual) =>
        string.IsNullOrEmpty(Rule) ? null : GetRule() switch
        {
            MonitoringRule.Auto => auto,
            MonitoringRule.Manual => manual,
            _ => null
        };

    public virtual MonitoringRule GetRule()
    {
        _rule ??= Enum.Parse<MonitoringRule>(Rule, true);

        return (MonitoringRule)_rule;
    }
}
