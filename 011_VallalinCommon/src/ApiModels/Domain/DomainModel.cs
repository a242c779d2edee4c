/*
 * Holds one directory domain's connection settings (address, port, bind account, base DN) and the
 * attribute names used to find and name users, plus flags and the domain's groups. DomainTypeId is
 * a plain int beside the DomainType enum. The two are set independently, and nothing here keeps
 * them equal.
 */
using System;
using System.Collections.Generic;

namespace Vallalin.Common.ApiModels.Domain;

public class DomainModel
{
    /// <summary>
    /// Nullable, so a model can be passed with no identifier.
    /// </summary>
    public int? Id { get; set; }
    public string Name { get; set; } // Short domain name.
    public string FQDN { get; set; } // Fully qualified domain name.
    public string Address { get; set; }
    public int Port { get; set; }
    public string Username { get; set; }
    public string Password { get; set; } // The password must be decrypted back-end side        
    public string BaseDN { get; set; }
    public string Description { get; set; }
    public string UserClassName { get; set; }
    public string UserFilter { get; set; }
    public string UniqueIdAttributeName { get; set; }
    public string FullnameAttributeName { get; set; }
    public string LDAPUserLookupAttributeName { get; set; }
    public string ADUserLookupUPNAttributeName { get; set; }
    public string ADUserLookupSANAttributeName { get; set; }
    public bool AutocreateUser { get; set; }
    public int DomainTypeId { get; set; }
    public long UsersCount { get; set; } // Only needed for grid UI on admin page.
    public bool IsDisabled { get; set; }
    public bool IsDefault { get; set; }
    public DomainType DomainType { get; set; }
    public Guid? Guid { get; set; }
    /// <summary>
    /// The domain's groups. Each DomainGroupModel also carries its own DomainId.
    /// </summary>
    public IList<DomainGroupModel> Groups { get; set; }
}
