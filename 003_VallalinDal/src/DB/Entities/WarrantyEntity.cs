using System;
using NHibernate.Mapping.Attributes;

namespace Vallalin.Dal.DB.Entities;

/// <summary>
/// Информация о сроках гарантии устройств доступных системе
/// </summary>
[Class(Table = "warranties")]
public class WarrantyEntity : ICloneable
{
    /// <summary>
    /// ID сроков гарантии для базы данных
    /// </summary>
    [Id(0, Name = "Id", Column = "id", Generator = "sequence")]
    public virtual int Id { get; set; }
        
    /// <summary>
    /// Серийный номер устройства
    /// </summary>
    [Property(Column = "serial_number", NotNull = false)]
    public virtual string SerialNumber { get; set; }

    /// <summary>
    /// Программа обслуживания
    /// </summary>
    [Property(Column = "program_id", NotNull = false)]
    public virtual int? ProgramId { get; set; }

    /// <summary>
    /// Тариф
    /// </summary>
    [Property(Column = "plan", NotNull = false)]
    public virtual string Plan { get; set; }
        
    /// <summary>
    /// Дата начала действия сроков гарантии 
    /// </summary>
    [Property(Column = "start_date", NotNull = false)]
    public virtual DateTime? StartDate { get; set; }

    /// <summary>
    /// Дата окончания действия сроков гарантии
    /// </summary>
    [Property(Column = "finish_date", NotNull = false)]
    public virtual DateTime? FinishDate { get; set; }

    /// <summary>
    /// Дата последней синхронизации срока гарантии  
    /// </summary>
    [Property(Column = "last_synchronize_date", NotNull = true)]
    public virtual DateTime LastSynchronizeDate { get; set; }

    /// <summary>
    /// This column is not null, so a value must be set before saving.
    /// </summary>
    [Property(Column = "warranty", NotNull = true)]
    public virtual string Warranty { get; set; }

    /// <summary>
    /// Признак актуальности данных
    /// </summary>
    [Property(Column = "up_to_date", NotNull = true)]
    public virtual bool UpToDate { get; set; }

    /// <summary>
    /// Сервис отчетов о состоянии устройств
    /// </summary>
    [Property(Column = "call_home", NotNull = true)]
    public virtual string CallHome { get; set; }

    /// <summary>
    /// Shallow copy that keeps the same Id. The copy therefore compares equal to the original until
    /// a field changes.
    /// </summary>
    public virtual object Clone()
    {
        return new WarrantyEntity
        {
            Id = Id,
            SerialNumber = SerialNumber,
            ProgramId = ProgramId,
            Plan = Plan,
            StartDate = StartDate,
            FinishDate = FinishDate,
            LastSynchronizeDate = LastSynchronizeDate,
            Warranty = Warranty,
            UpToDate = UpToDate,
            CallHome = CallHome
        };
    }

    /// <summary>
    /// Exact type match is required, so an NHibernate proxy and a plain instance of the same row
    /// are never equal.
    /// </summary>
    public override bool Equals(object obj)
    {
        if (ReferenceEquals(null, obj)) return false;
        if (ReferenceEquals(this, obj)) return true;
        if (obj.GetType() != this.GetType()) return false;
        return Equals((WarrantyEntity) obj);
    }

    /// <summary>
    /// LastSynchronizeDate is left out, so two records that differ only in sync time count as
    /// equal.
    /// </summary>
    private bool Equals(WarrantyEntity other)
    {
        return Id == other.Id
               && SerialNumber == other.SerialNumber
               && ProgramId == other.ProgramId
               && Plan == other.Plan
               && StartDate == other.StartDate
               && FinishDate == other.FinishDate
               && Warranty == other.Warranty
               && UpToDate == other.UpToDate
               && CallHome == other.CallHome
            ;
    }

    /// <summary>
    /// Hashes the same fields that Equals compares. The inner tuple keeps the outer tuple at eight
    /// elements.
    /// </summary>
    public override int GetHashCode()
    {
        return (Id, SerialNumber, ProgramId, Plan, StartDate, FinishDate, Warranty, (UpToDate, CallHome)).GetHashCode();
    }
}
