// ReSharper disable InconsistentNaming
namespace Vallalin.Common.Enums;

/// <summary>
/// Storage API of a model, or a host's NetApp option. Names that mean the same API share a value,
/// so text stored under any of them parses to the same member.
/// </summary>
public enum NetAppApi
{
    ONTAP,
    SANTRICITY_V1,
    SANtricity = SANTRICITY_V1,
    SANTRICITY_V2,
    REST,
    Rest = REST,
    rest = REST,
    RestApiDefault = REST,
    Both,
    manual
}
