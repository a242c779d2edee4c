// ReSharper disable InconsistentNaming
namespace Vallalin.Common.Mellanox
{
    /// <summary>
    /// Return/status code of a Mellanox XML API response; anything but API_OK is an error.
    /// </summary>
    public enum MellanoxApiStatusCode
    {
        API_OK = 0,
        API_SESSION_FAIL = 1
    }
}
