/*
 * Maps a license_agents row: a serial number, an activation flag and date, a MAC address, an
 * optional Guid and a manual serial number, linked to a license by a plain id.
 */
using NHibernate.Mapping.Attributes;

namespace Vallalin.Dal.DB.Entities;

[Class(Table = "license_agents")]
public class LicenseAgentEntity
{
    [Id(0, Name = "Id", Column = "id", Generator = "sequence")]
    public virtual int Id { get; set; }

    [Property(Column = "serial_number")]
    public virtual string SerialNumber { get; set; }

    [Property(Column = "activation_date")]
    public virtual DateTime? ActivationDateUtc { get; set; }

    /// <summary>
    /// New instances start as not activated until a caller sets the flag.
    /// </summary>
    [Property(Column = "is_activated")]
    public virtual bool IsActivated { get; set; } = false;

    [Property(Column = "mac")]
    public virtual string Mac { get; set; }

    [Property(Column = "uid")]
    public virtual Guid? Uid { get; set; }

    [Property(Column = "manual_serial_number")]
    public virtual string ManualSerialNumber { get; set; }

    [Property(Column = "license_id")]
    public virtual int LicenseId { get; set; }
}
