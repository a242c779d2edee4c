/*
 * Declares three ways to get the product version: a parsed Version, raw text, and a new version
 * string.
 */
using System;
using System.Threading.Tasks;

namespace Vallalin.Common.ServiceInterfaces
{
    public interface IVallalinVersionProvider
    {
        Task<Version> GetVersion();
        Task<string> GetRawVersion();
        string GetNewVersion();
    }
}
