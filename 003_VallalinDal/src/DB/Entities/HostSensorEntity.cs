/*
 * Maps a host_sensor row holding a sensor's current value and state for a host and parameter.
 * GetState turns the stored state text into a HostStatus and caches the result on the instance.
 */
using Vallalin.Common.Enums;
using NHibernate.Mapping.Attributes;

namespace Vallalin.Dal.DB.Entities;

[Class(Table = "host_sensor")]
public class HostSensorEntity
{
    /// <summary>
    /// Cache for GetState. Once it is filled, later assignments to State do not change what
    /// GetState returns.
    /// </summary>
    private HostStatus? _state;

    [Id(0, Name = "Id", Column = "id", Generator = "sequence")]
    public virtual long Id { get; set; }

    [Property(Column = "host_id")]
    public virtual int HostId { get; set; }

    [ManyToOne(Lazy = Laziness.Proxy, Column = "parameter_id")]
    public virtual ParameterEntity Parameter { get; set; }

    [Property(Column = "current_value")]
    public virtual string CurrentValue { get; set; }

    [Property(Column = "state")]
    public virtual string State { get; set; }

    [Property(Column = "change_date")]
    public virtual DateTime? ChangeDate { get; set; }

    public virtual HostStatus GetState()
    {
        if (!_state.HasValue)
        {
            // Parsing ignores case, so "ok" and "OK" both give HostStatus.Ok. A null State also
            // gives Ok, and text that names no member makes Enum.Parse throw.
            _state = State != null ? (HostStatus)Enum.Parse(typeof(HostStatus), State, true) : HostStatus.Ok;
        }

        return _state.GetValueOrDefault();
    }
}
