using System;
using Vallalin.Common.Enums;
using NHibernate.Mapping.Attributes;

namespace Vallalin.Dal.DB.Entities
{
  /// <summary>
  /// Параметры ПЕРИ.
  /// </summary>
  [Class(Table = "host_configuration")]
  public class HostConfigurationEntity
  {
    #region Properies


    /// <summary>
    /// Идентификатор.
    /// </summary>
    [Id(Name = "Id", Column = "id")]
    public virtual long Id { get; set; }


    /// <summary>
    /// Идентификатор ПЕРИ.
    /// </summary>
    [Property(Column = "host_id")]
    public virtual int HostId { get; set; }


    /// <summary>
    /// DeviceModelParameter.
    /// </summary>
    [ManyToOne(Column = "device_model_parameter_id", Lazy = Laziness.Proxy)]
    public virtual DeviceModelParameterEntity Parameter { get; set; }


    /// <summary>
    /// Parameter of an agent upload (table parameters), on the rows the agent path writes instead of Parameter.
    /// </summary>
    [ManyToOne(Column = "parameter_id", Lazy = Laziness.Proxy)]
    public virtual ParameterEntity ArmParameter { get; set; }


    /// <summary>
    /// Расчетное значение.
    /// </summary>
    [Property(Column = "reference_value")]
    public virtual string ReferenceValue { get; set; }


    /// <summary>
    /// Текущее значение.
    /// </summary>
    [Property(Column = "current_value")]
    public virtual string CurrentValue { get; set; }


    /// <summary>
    /// Дата изменения.
    /// </summary>
    [Property(Column = "change_date")]
    public virtual DateTime? ChangeDate { get; set; }


    /// <summary>
    /// Дата последней проверки.
    /// </summary>
    [Property(Column = "last_date")]
    public virtual DateTime? LastDate { get; set; }


    /// <summary>
    /// Статус.
    /// </summary>
    [Property(Column = "status")]
    public virtual string Status { get; set; }
    #endregion

    #region Methods


    /// <summary>
    /// Статус ПЕРИ.
    /// </summary>
    public virtual HostStatus GetStatus()
    {
      // Case-insensitive parse, cached on first success. Status is a nullable column, and a null
      // or unknown value throws here.
      _status ??= Enum.Parse<HostStatus>(Status, true);

      return _status.Value;
    }

    /// <summary>
    /// Unmapped cache for GetStatus; it survives changes to Status within the same instance.
    /// </summary>
    HostStatus? _status;

    /// <summary>
    /// Like a host sensor, a configuration without a stored status counts as Ok.
    /// </summary>
    public virtual HostStatus GetState() => Status != null ? GetStatus() : HostStatus.Ok;

    /// <summary>
    /// Set in memory while a state is walked; not stored.
    /// </summary>
    public virtual bool Visited { get; set; }
    #endregion
  }
}
