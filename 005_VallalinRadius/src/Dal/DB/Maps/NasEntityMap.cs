/*
 * Maps NasEntity to the nas table for FluentNHibernate, takes ids from the nas_id_seq sequence and
 * marks which columns accept null.
 */
using Vallalin.Radius.Dal.DB.Entities;
using FluentNHibernate.Mapping;

namespace Vallalin.Radius.Dal.DB.Maps;

internal class NasEntityMap: ClassMap<NasEntity>
{
    internal NasEntityMap()
    {
        Table("nas");

        // NHibernate draws the Id from the database sequence when the entity is saved, so callers
        // do not set it.
        Id(x => x.Id)
         .Column("id")
         .GeneratedBy.Sequence("nas_id_seq");

        Map(x => x.Community)
         .Column("community")
         .Nullable();

        Map(x => x.Description)
         .Column("description")
         .Nullable();

        // NasName, Secret, ShortName and Type are required columns even though their properties
        // are nullable strings.
        Map(x => x.NasName)
         .Column("nasname")
         .Not.Nullable();

        Map(x => x.Ports)
         .Column("ports")
         .Nullable();

        Map(x => x.Secret)
         .Column("secret")
         .Not.Nullable();

        Map(x => x.Server)
         .Column("server")
         .Nullable();

        Map(x => x.ShortName)
         .Column("shortname")
         .Not.Nullable();

        Map(x => x.Type)
         .Column("type")
         .Not.Nullable();
    }
}
