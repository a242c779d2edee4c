// Replacement for the laziness enums of NHibernate.Mapping.Attributes (the package is not served
// here). HbmSerializer writes a member as its hbm.xml value: NoProxy -> "no-proxy".
namespace NHibernate.Mapping.Attributes;

/// <summary>lazy of many-to-one.</summary>
public enum Laziness
{
    Proxy,
    NoProxy
}

/// <summary>lazy of many-to-many.</summary>
public enum RestrictedLaziness
{
    Proxy
}

/// <summary>lazy of set and bag.</summary>
public enum CollectionLazy
{
    Extra
}
