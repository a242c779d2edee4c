using System;
using System.Collections.Generic;
using System.Linq;
using NHibernate.Mapping.Attributes;
using Vallalin.Dal.DB.Enums;

namespace Vallalin.Dal.DB.Entities
{
  /// <summary>
  /// Device model image.
  /// </summary>
  [Class(Table = "device_model_image")]
  public class DeviceModelImageEntity
  {
    #region Properies


    /// <summary>
    /// Identifier.
    /// </summary>
    [Id(Name = "Id", Column = "id", Generator = "sequence")]
    public virtual int Id { get; set; }


    /// <summary>
    /// Тип картинки.
    /// </summary>
    [Property(Column = "img_kind", NotNull = true)]
    public virtual string Kind { get; set; }


    /// <summary>
    /// Идентификатор модели прибора.
    /// </summary>
    [Property(Column = "device_model_id")]
    public virtual int DeviceModelId { get; set; }


    /// <summary>
    /// Наименование картинки.
    /// </summary>
    [Property(Column = "img_name", NotNull = true)]
    public virtual string Name { get; set; }


    /// <summary>
    /// Расширение файла картинки.
    /// </summary>
    [Property(Column = "img_ext", NotNull = true)]
    public virtual string Ext { get; set; }


    /// <summary>
    /// Данные изображения.
    /// </summary>
    [Property(Column = "img_data")]
    public virtual byte[] Data { get; set; }
    

    #endregion


    #region Properties


    /// <summary>
    /// Type.
    /// </summary>
    public virtual DeviceImageKind GetKind()
    {
      // The stored kind is parsed once and cached; later edits to Kind are not seen by this
      // method. Enum.Parse here is case-sensitive and throws on a null, empty or unknown name.
      _deviceImageKind ??= Enum.Parse<DeviceImageKind>(Kind);

      return _deviceImageKind.Value;
    }

    /// <summary>
    /// Cache for GetKind; it is not mapped, so it starts empty for every loaded instance.
    /// </summary>
    DeviceImageKind? _deviceImageKind;
    #endregion
  }

  /// <summary>
  /// Configuration parameter of a device model, keyed by block and variable, optionally narrowed by
  /// a numeric or string index and a host.
  /// </summary>
  [Class(Table = "device_model_parameter")]
  public class DeviceModelParameterEntity
  {
    [Id(Name = "Id", Column = "id", Generator = "sequence")]
    public virtual long Id { get; set; }

    [Property(Column = "block_id")]
    public virtual int BlockId { get; set; }

    [Property(Column = "variable_id")]
    public virtual int VariableId { get; set; }

    [Property(Column = "index")]
    public virtual int? Index { get; set; }

    [Property(Column = "string_index")]
    public virtual string StringIndex { get; set; }

    [Property(Column = "host_id")]
    public virtual int? HostId { get; set; }

    [Property(Column = "missed")]
    public virtual bool Missed { get; set; }
  }


  /// <summary>
  /// Device profile.
  /// </summary>
  [Class(Table = "device_profile")]
  public class DeviceProfileEntity
  {
    #region Properies


    /// <summary>
    /// Identifier.
    /// </summary>
    [Id(Name = "Id", Column = "id")]
    public virtual int Id { get; set; }


    /// <summary>
    /// Идентификатор модели прибора.
    /// </summary>
    [Property(Column = "model_id")]
    public virtual int ModelId { get; set; }


    /// <summary>
    /// Имя профиля.
    /// </summary>
    [Property(Column = "name")]
    public virtual string Name { get; set; }


    /// <summary>
    /// Идентификатор версии.
    /// </summary>
    [Property(Column = "commitId")]
    public virtual string CommitId { get; set; }


    /// <summary>
    /// Поддерживаемые протоколы профилем устройства.
    /// </summary>
    [Property(Column = "protocols")]
    public virtual string Protocols { get; set; }


    /// <summary>
    /// Признак пассивного шасси. Для пассивного шасси атрибут не отображается в ГУИ.
    /// </summary>
    [Property(Column = "passive_chassis")]
    public virtual bool? PassiveChassis { get; set; }
    #endregion

    /// <summary>
    /// Used both to split Protocols and, by callers, to join them; changing it breaks reading of
    /// rows already stored.
    /// </summary>
    public static string ProtocolsSeparator => ";";


    /// <summary>
    /// Получить протоколы.
    /// </summary>
    /// <returns>Набор текстовых значений.</returns>
    public virtual IEnumerable<string> GetProtocols()
    {
      // A null or empty Protocols column yields an empty sequence rather than a single empty
      // string.
      IEnumerable<string> result = Enumerable.Empty<string>();

      if (!string.IsNullOrEmpty(Protocols))
      {
        // Split keeps empty entries, so "a;;b" gives three items and a trailing separator gives an
        // empty last item.
        result = Protocols.Split(ProtocolsSeparator);
      }

      return result;
    }
  }
}
