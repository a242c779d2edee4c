/*
 * Checks a username and password against a RADIUS server synchronously, using its secret.
 */
using Vallalin.Radius.Protocol;

namespace Vallalin.Radius.Services;

public interface IRadiusUserChecker
{
    public bool Check(string username, string password, RadiusServerAddress serverAddress, string secret);
}
