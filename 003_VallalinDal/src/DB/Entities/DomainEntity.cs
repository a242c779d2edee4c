using System;
using NHibernate.Mapping.Attributes;

namespace Vallalin.Dal.DB.Entities
{
  /// <summary>
  /// Domain.
  /// </summary>
  [Class(Table = "domains")]
  public class DomainEntity
  {
    #region Properies


    /// <summary>
    /// Identifier.
    /// </summary>
    [Id(Name = "Id", Column = "id", Generator = "sequence")]
    public virtual int Id { get; set; }


    /// <summary>
    /// Name.
    /// </summary>
    [Property(Column = "name", NotNull = true)]
    public virtual string Name { get; set; }


    /// <summary>
    /// Fully qualified domain name.
    /// </summary>
    [Property(Column = "fqdn", NotNull = true)]
    public virtual string FQDN { get; set; }


    /// <summary>
    /// Address.
    /// </summary>
    [Property(Column = "address", NotNull = true)]
    public virtual string Address { get; set; }


    /// <summary>
    /// Port.
    /// </summary>
    [Property(Column = "port", NotNull = true)]
    public virtual int Port { get; set; }


    /// <summary>
    /// User name.
    /// </summary>
    [Property(Column = "username", NotNull = true)]
    public virtual string Username { get; set; }


    /// <summary>
    /// Password.
    /// </summary>
    [Property(Column = "password")]
    public virtual string Password { get; set; }


    /// <summary>
    /// BaseDN.
    /// </summary>
    [Property(Column = "basedn", NotNull = false)]
    public virtual string BaseDN { get; set; }


    /// <summary>
    /// Description.
    /// </summary>
    [Property(Column = "description", NotNull = false)]
    public virtual string Description { get; set; }


    /// <summary>
    /// UserClassName.
    /// </summary>
    [Property(Column = "user_class_name", NotNull = true)]
    public virtual string UserClassName { get; set; }


    /// <summary>
    /// UserFilter.
    /// </summary>
    [Property(Column = "user_filter", NotNull = false)]
    public virtual string UserFilter { get; set; }


    /// <summary>
    /// UniqueIdAttributeName.
    /// </summary>
    [Property(Column = "uniqueid_attribute_name", NotNull = true)]
    public virtual string UniqueIdAttributeName { get; set; }


    /// <summary>
    /// FullnameAttributeName.
    /// </summary>
    [Property(Column = "fullname_attribute_name", NotNull = true)]
    public virtual string FullnameAttributeName { get; set; }


    /// <summary>
    /// LDAPUserLookupAttributeName.
    /// </summary>
    [Property(Column = "ldap_user_lookup_attribute_name", NotNull = false)]
    public virtual string LDAPUserLookupAttributeName { get; set; }


    /// <summary>
    /// ADUserLookupUPNAttributeName.
    /// </summary>
    [Property(Column = "ad_user_lookup_upn_attribute_name", NotNull = false)]
    public virtual string ADUserLookupUPNAttributeName { get; set; }


    /// <summary>
    /// ADUserLookupSANAttributeName.
    /// </summary>
    [Property(Column = "ad_user_lookup_san_attribute_name", NotNull = false)]
    public virtual string ADUserLookupSANAttributeName { get; set; }


    /// <summary>
    /// AutocreateUser.
    /// </summary>
    [Property(Column = "autocreate_user", NotNull = true)]
    public virtual bool AutocreateUser { get; set; }


    /// <summary>
    /// DomainType.
    /// </summary>
    [ManyToOne(Column = "type", Lazy = Laziness.Proxy)]
    public virtual DomainTypeEntity DomainType { get; set; }


    /// <summary>
    /// IsDisabled.
    /// </summary>
    [Property(Column = "is_disabled", NotNull = true)]
    public virtual bool IsDisabled { get; set; }


    /// <summary>
    /// IsDefault.
    /// </summary>
    [Property(Column = "is_default", NotNull = true)]
    public virtual bool IsDefault { get; set; }


    /// <summary>
    /// Guid.
    /// </summary>
    [Property(Column = "guid")]
    public virtual Guid Guid { get; set; }
    #endregion
  }
}
