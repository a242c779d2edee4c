using System;

namespace Vallalin.Common.ServiceInterfaces
{
    public interface IVallalinVersionProvider
    {
        Version GetVersion();
        string GetRawVersion();
        string GetNewVersion();
    }
}
