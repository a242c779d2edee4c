/*
 * Enums for a domain's login name form and its directory kind.
 */
namespace Vallalin.Common.ApiModels.Domain;

public enum UserLoginType
{
    UserPrincipalName = 0,
    SamAccountName = 1
}

public enum DomainType
{
    ActiveDirectory = 1,
    LDAP = 2,
    Local = 3
}
