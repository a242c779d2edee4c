/*
 * Maps RadCheckEntity to the radcheck table and draws ids from radcheck_id_seq; every data column
 * is required.
 */
using Vallalin.Radius.Dal.DB.Entities;
using FluentNHibernate.Mapping;

namespace Vallalin.Radius.Dal.DB.Maps;

internal class RadCheckEntityMap: ClassMap<RadCheckEntity>
{
    internal RadCheckEntityMap()
    {
        Table("radcheck");

        Id(x => x.Id)
         .Column("id")
         .GeneratedBy.Sequence("radcheck_id_seq");

        Map(x => x.Attribute)
         .Column("attribute")
         .Not.Nullable();
        
        Map(x => x.UserName)
         .Column("username")
         .Not.Nullable();

        // Length(2) limits the operator column to two characters, such as ":=".
        Map(x => x.Op)
         .Column("op")
         .Not.Nullable()
         .Length(2);

        Map(x => x.Value)
         .Column("value")
         .Not.Nullable();
    }
}
