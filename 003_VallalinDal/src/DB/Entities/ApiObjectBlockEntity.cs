/*
 * Maps one row of public.api_object_block for NHibernate: a named block of a profile with an
 * optional start and end index, flags for array, processing and string index, and a description.
 */
using NHibernate.Mapping.Attributes;

namespace Vallalin.Dal.DB.Entities;

/// <summary>
/// DbContext strips the catalog attribute from the generated mapping, so only the table and schema
/// named here take effect.
/// </summary>
[Class(Table = "api_object_block", Schema = "public", Catalog = "raltevex")]
public class ApiObjectBlockEntity
{
    /// <summary>
    /// No generator is given, unlike the sequence ids of other entities here, so the id is not
    /// drawn from a sequence.
    /// </summary>
    [Id(Name = nameof(Id), Column = "id")]
    public virtual int Id { get; set; }

    [Property(Length = 255, Column = "name", NotNull = false)]
    public virtual string? Name { get; set; }

    [Property(Column = "start_index", NotNull = false)]
    public virtual int? StartIndex { get; set; }

    [Property(Column = "end_index", NotNull = false)]
    public virtual int? EndIndex { get; set; }

    [Property(Column = "is_array")]
    public virtual bool IsArray { get; set; }

    [Property(Column = "may_be_processed", NotNull = false)]
    public virtual bool MayBeProcessed { get; set; }

    [Property(Column = "description")]
    public virtual string Description { get; set; }

    [Property(Column = "profile_id")]
    public virtual int ProfileId { get; set; }

    [Property(Column = "has_string_index")]
    public virtual bool HasStringIndex { get; set; }
}
