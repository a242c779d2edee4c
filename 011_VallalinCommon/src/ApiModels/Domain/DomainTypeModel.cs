/*
 * Describes one domain kind by Id and Name, with default values for the user class, filter and
 * attribute names. Each default matches the DomainModel property of the same name without the
 * Default suffix.
 */
namespace Vallalin.Common.ApiModels.Domain;

public class DomainTypeModel
{
    public int Id { get; set; }
    public string Name { get; set; }
    public string UserClassNameDefault { get; set; }
    public string UserFilterDefault { get; set; }
    public string UniqueIdAttributeNameDefault { get; set; }
    public string FullnameAttributeNameDefault { get; set; }
    public string LDAPUserLookupAttributeNameDefault { get; set; }
    public string ADUserLookupUPNAttributeNameDefault { get; set; }
    public string ADUserLookupSANAttributeNameDefault { get; set; }
}
