    /*
     * Maps one row of domain_types: a named kind of user directory with default values for the
     * user class name, user filter, unique-id and full-name attribute names, and the lookup
     * attribute names. DomainEntity refers to a row through its lazily proxied DomainType
     * reference on column type, and keeps its own per-domain columns with matching names. Unlike
     * DomainEntity, whose Id comes from a sequence, this Id names no generator.
     */
    using NHibernate.Mapping.Attributes;

namespace Vallalin.Dal.DB.Entities
{
  /// <summary>
  /// DomainType.
  /// </summary>
  [Class(Table = "domain_types")]
  public class DomainTypeEntity
  {
    /// <summary>
    /// These are fixed integer codes for the three kinds. Because they are const, their values are
    /// copied into every assembly that reads them, so changing one means rebuilding those callers
    /// as well.
    /// </summary>
    public const int ActiveDirectory = 1;
    public const int LDAP = 2;
    public const int Local = 3;

    #region Properies


    /// <summary>
    /// Identifier.
    /// </summary>
    [Id(Name = "Id", Column = "id")]
    public virtual int Id { get; set; }


    /// <summary>
    /// Name.
    /// </summary>
    [Property(Column = "name", NotNull = true)]
    public virtual string Name { get; set; }


    /// <summary>
    /// UserClassNameDefault.
    /// </summary>
    [Property(Column = "user_class_name_default", NotNull = true)]
    public virtual string UserClassNameDefault { get; set; }


    /// <summary>
    /// UserFilterDefault.
    /// </summary>
    [Property(Column = "user_filter_default", NotNull = false)]
    public virtual string UserFilterDefault { get; set; }


    /// <summary>
    /// UniqueIdAttributeNameDefault.
    /// </summary>
    [Property(Column = "uniqueid_attribute_name_default", NotNull = true)]
    public virtual string UniqueIdAttributeNameDefault { get; set; }


    /// <summary>
    /// FullnameAttributeNameDefault.
    /// </summary>
    [Property(Column = "fullname_attribute_name_default", NotNull = true)]
    public virtual string FullnameAttributeNameDefault { get; set; }


    /// <summary>
    /// LDAPUserLookupAttributeNameDefault.
    /// </summary>
    [Property(Column = "ldap_user_lookup_attribute_name_default", NotNull = false)]
    public virtual string LDAPUserLookupAttributeNameDefault { get; set; }


    /// <summary>
    /// ADUserLookupUPNAttributeNameDefault.
    /// </summary>
    [Property(Column = "ad_user_lookup_upn_attribute_name_default", NotNull = false)]
    public virtual string ADUserLookupUPNAttributeNameDefault { get; set; }


    /// <summary>
    /// ADUserLookupSANAttributeNameDefault.
    /// </summary>
    [Property(Column = "ad_user_lookup_san_attribute_name_default", NotNull = false)]
    public virtual string ADUserLookupSANAttributeNameDefault { get; set; }
    #endregion
  }
}
