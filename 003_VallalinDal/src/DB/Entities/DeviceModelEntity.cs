/*
 * Maps a device_model row: a model's name, description, rack size and form flags, its host type,
 * and several settings kept as strings. GetDataSource, GetNetAppApi and GetChassisType turn three
 * of those strings into enums. Each parses without regard to case on first use and keeps the
 * result in an unmapped field. The host type is a many-to-one reference read through the host_type
 * column.
 */
#nullable enable
using System;
using Vallalin.Common.Enums;
using NHibernate.Mapping.Attributes;
using ChassisType = Vallalin.Common.Enums.ChassisType;
using DataSource = Vallalin.Common.Enums.DataSource;


namespace Vallalin.Dal.DB.Entities;

[Class(Table = "device_model")]
public class DeviceModelEntity
{
    [Id(Name = nameof(Id), Column = "id")]
    public virtual long Id { get; set; }

    [Property(Column = "name")]
    public virtual string Name { get; set; }

    [Property(Column = "description")]
    public virtual string? Description { get; set; }

    [Property(Column = "half_unit")]
    public virtual bool IsHalfUnit { get; set; }

    [Property(Column = "is_blade")]
    public virtual bool IsBlade { get; set; }

    [Property(Column = "units")]
    public virtual int SizeUnits { get; set; }

    [ManyToOne(Lazy = Laziness.Proxy, Column = "host_type")]
    public virtual HostTypeEntity HostType { get; set; }

    [Property(Column = "commitId")]
    public virtual string? CommitId { get; set; }

    [Property(Column = "data_source", NotNull = true)]
    public virtual string DataSource { get; set; }

    [Property(Column = "has_jbods", NotNull = true)]
    public virtual bool HasJbods { get; set; }

    [Property(Column = "netapp_api")]
    public virtual string? NetAppApi { get; set; }

    [Property(Column = "require_license")]
    public virtual bool RequireLicense { get; set; }

    [Property(Column = "chassisType")]
    public virtual string? ChassisType { get; set; }
    
    [Property(Column = "slots")]
    public virtual string? Slots { get; set; }
    
    [Property(Column = "blocks")]
    public virtual string? Blocks { get; set; }
    
    [Property(Column = "form_factor")]
    public virtual string FormFactor { get; set; }

    [Property(Column = "show_monitoring_card")]
    public virtual bool ShowMonitoringCard { get; set; }

    /// <summary>
    /// These caches are not mapped and are never reset, so once filled they keep their value even
    /// if the string property is changed later.
    /// </summary>
    private DataSource? _dataSource;
    private NetAppApi? _netAppApi;
    private ChassisType? _chassisType;

    public virtual DataSource GetDataSource()
    {
        if (!_dataSource.HasValue)
        {
            // The column is NotNull, so a value is always expected; text that names no DataSource
            // member throws ArgumentException and leaves the cache empty.
            _dataSource = Enum.Parse<DataSource>(DataSource, true);
        }
        return _dataSource.Value;
    }
    
    public virtual NetAppApi? GetNetAppApi()
    {
        // For a null or empty column the method skips parsing and returns whatever is cached,
        // which is null unless an earlier call parsed a value.
        if (!string.IsNullOrEmpty(NetAppApi))
        {
            _netAppApi ??= Enum.Parse<NetAppApi>(NetAppApi, true);
        }
        return _netAppApi;
    }
    
    public virtual ChassisType? GetChassisType()
    {
        // Follows the same rule as GetNetAppApi: empty text returns the cached value, null if
        // never parsed.
        if (!string.IsNullOrEmpty(ChassisType))
        {
            _chassisType ??= Enum.Parse<ChassisType>(ChassisType, true);
        }
        return _chassisType;
    }
}
