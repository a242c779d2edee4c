/*
 * Maps a device_model_attribute row: a named attribute of a device model, stored as a string value
 * plus the name of its type. GetValueType turns that name into the ValueType enum.
 */
using System;
using Vallalin.Common.Enums;
using NHibernate.Mapping.Attributes;
using ValueType = Vallalin.Common.Enums.ValueType;

namespace Vallalin.Dal.DB.Entities;

[Class(Table = "device_model_attribute")]
public class DeviceModelAttributeEntity
{
    [Id(Name = nameof(Id), Column = "id")]
    public virtual int Id { get; set; }

    [Property(Column = "device_model_id")]
    public virtual int DeviceModelId { get; set; }

    [Property(Column = "name", NotNull = true)]
    public virtual string Name { get; set; }

    [Property(Column = "type", NotNull = true)]
    public virtual string Type { get; set; }

    [Property(Column = "value", NotNull = true)]
    public virtual string Value { get; set; }

    /// <summary>
    /// Has no mapping attribute, so it is not persisted; it caches the parsed Type.
    /// </summary>
    private ValueType? _valueType;
    
    public virtual ValueType GetValueType()
    {
        if (!_valueType.HasValue)
        {
            // Parsing is case-sensitive here, and a name that is not in ValueType throws
            // ArgumentException, so nothing is cached and later calls throw again.
            _valueType = (ValueType)Enum.Parse(typeof(ValueType), Type);
        }

        return _valueType.Value;
    }
}
