/*
 * Builds the two login name forms for a user from UserName and the domain's names. UserLoginType
 * is carried, but neither property reads it.
 */
#nullable enable
namespace Vallalin.Common.ApiModels.Domain;

public class UserDomainLogin
{
    public string? UserName { get; set; }

    // Domain information.
    public DomainModel? Domain { get; set; }

    public UserLoginType? UserLoginType { get; set; }

    public string? UserPrincipalName => string.IsNullOrWhiteSpace( UserName ) || string.IsNullOrWhiteSpace( Domain?.FQDN )
        ? null
        // ReSharper disable once HeapView.StringAllocation
        : $@"{UserName}@{Domain.FQDN}";

    public string? SamAccountName => string.IsNullOrWhiteSpace( UserName ) || string.IsNullOrWhiteSpace( Domain?.FQDN )
        ? null
        // ReSharper disable once HeapView.StringAllocation
        : $@"{Domain.Name}\{UserName}";
}
