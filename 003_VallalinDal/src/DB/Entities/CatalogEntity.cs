/*
 * Maps the catalogs table as a tree: each catalog points to its parent through parent_id, lists
 * the child catalogs that point back to it, and lists the hosts whose catalog_id names it. It also
 * implements ICatalog, whose Parent, Children and Objects expose the same data under interface
 * types. Both collections are inverse, so the child rows own the key columns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Selrelio.OBAC.Core.Hierarchy;
using NHibernate.Mapping.Attributes;
using Vallalin.Common.Obac;

namespace Vallalin.Dal.DB.Entities;

[Class(Table = "catalogs")]
public class CatalogEntity : ICatalog
{
    [Id(Name = nameof(Id), Column = "id", Generator = "sequence")]
    public virtual int Id { get; set; }
    /// <summary>
    /// Has no mapping attribute, so it is computed rather than stored, and every catalog reports
    /// ObacTypes.Catalog.
    /// </summary>
    public virtual System.Guid Type => ObacTypes.Catalog;

    ICatalog? ICatalog.Parent => Parent;
    /// <summary>
    /// Each access enumerates Children into a fresh list of ICatalog references.
    /// </summary>
    IList<ICatalog>? ICatalog.Children => Children.Select(x => (ICatalog)x).ToList();
    /// <summary>
    /// Builds a new list on each access, so additions to it are not persisted.
    /// </summary>
    IList<IObject>? ICatalog.Objects => Objects?.Cast<IObject>().ToList();

    [Property(Column = "name", Length = 512)]
    public virtual string Name { get; set; }

    /// <summary>
    /// parent_id also keys the Children bag, so both directions of the tree rest on this one
    /// column.
    /// </summary>
    [ManyToOne(Lazy = Laziness.Proxy, Column = "parent_id")]
    public virtual CatalogEntity? Parent { get; set; }

    /// <summary>
    /// Being extra-lazy, the bag fetches its rows on demand; being inverse, adding to it writes
    /// nothing, and only a child's Parent sets parent_id.
    /// </summary>
    [Bag(0, Lazy = CollectionLazy.Extra, Inverse = true, Name = "Children")]
    [Key(1, Column = "parent_id")]
    [OneToMany(2, ClassType = typeof(CatalogEntity))]
    public virtual IList<CatalogEntity>? Children { get; set; }
    
    /// <summary>
    /// Hosts are linked through their own catalog_id column, which this inverse bag does not write.
    /// </summary>
    [Bag(0, Lazy = CollectionLazy.Extra, Inverse = true, Name = "Objects")]
    [Key(1, Column = "catalog_id")]
    [OneToMany(2, ClassType = typeof(HostEntity))]
    public virtual IList<HostEntity>? Objects { get; set; }
    
    /// <summary>
    /// New catalogs inherit their parent's permissions unless this is set to false before saving.
    /// </summary>
    [Property(Column = "inherit_parent_permissions", NotNull = true)]
    public virtual bool InheritParentPermissions { get; set; } = true;
}
