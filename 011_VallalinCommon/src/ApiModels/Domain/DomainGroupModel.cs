namespace Vallalin.Common.ApiModels.Domain;

/// <summary>
/// RoleId holds a Guid as a string, while Id is the numeric key.
/// </summary>
public class DomainGroupModel
{
    /// <summary>
    /// Domain group identifier
    /// </summary>
    public int Id { get; set; }

    /// <summary>
    /// Domain group name
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    /// Domain group (Guid) identifier.
    /// </summary>
    public string RoleId { get; set; }

    /// <summary>
    /// Domain identifier.
    /// </summary>
    public int DomainId { get; set; }
}
