using System;
using NHibernate.Mapping.Attributes;
using Vallalin.Common.Enums;

namespace Vallalin.Dal.DB.Entities
{
  /// <summary>
  /// Задача на обновление прошивки
  /// </summary>
  [Class(Table = "firmware_update_task")]
  public class FirmwareUpdateTaskEntity
  {
    #region Properies


    /// <summary>
    /// Идента-р
    /// </summary>
    [Id(Name = "Id", Column = "id")]
    public virtual string Id { get; set; }


    /// <summary>
    /// ID прибора
    /// </summary>
    [Property(Column = "host_id", NotNull = true)]
    public virtual int HostId { get; set; }


    /// <summary>
    /// Статус
    /// </summary>
    [Property(Column = "status", NotNull = true)]
    public virtual string Status { get; set; }


    /// <summary>
    /// Имя файла прошивки
    /// </summary>
    [Property(Column = "firmware_update_file_name", NotNull = true)]
    public virtual string FirmwareUpdateFileName { get; set; }


    /// <summary>
    /// Дата создания прошивки
    /// </summary>
    [Property(Column = "firmware_update_create_date", NotNull = true)]
    public virtual string FirmwareUpdateCreatedDate { get; set; }


    /// <summary>
    /// Описание прошивки
    /// </summary>
    [Property(Column = "firmware_update_description", NotNull = true)]
    public virtual string FirmwareUpdateDescription { get; set; }


    /// <summary>
    /// Версия прошивки
    /// </summary>
    [Property(Column = "firmware_update_version", NotNull = true)]
    public virtual string FirmwareUpdateVersion { get; set; }


    /// <summary>
    /// UTC-дата создания задачи
    /// </summary>
    [Property(Column = "create_date_utc", NotNull = true)]
    public virtual DateTime CreateDateUtc { get; set; }

    /// <summary>
    /// Дата создания задачи
    /// </summary>
    [Property(Column = "firmware_update_timestamp", NotNull = true)]
    public virtual string Timestamp { get; set; }

    /// <summary>
    /// Ссылка на прошивку
    /// </summary>
    [Property(Column = "firmware_update_ref", NotNull = true)]
    public virtual string FirmwareUpdateRef { get; set; }

    /// <summary>
    /// Status.
    /// </summary>
    /// <returns></returns>
    public virtual FirmwareUpdateStatus GetStatus()
    {
      // Reads the cache first so the status text is parsed at most once per instance.
      FirmwareUpdateStatus? result = _status;

      if (!result.HasValue)
      {
        // Case-insensitive, so "done" and "Done" both parse; an unknown or null Status throws and
        // nothing is cached.
        result = Enum.Parse<FirmwareUpdateStatus>(Status, true);
        // The cached value is not reset if Status is changed later, so GetStatus keeps returning
        // the first parsed value.
        _status = result;
      }

      return result.Value;
    }

    #endregion

    #region Data


    /// <summary>
    /// Unmapped cache for GetStatus.
    /// </summary>
    FirmwareUpdateStatus? _status;

    #endregion
  }
}
