/*
 * Declares a service contract with a single Start method and no result.
 */
namespace Vallalin.Common.ServiceInterfaces
{
    public interface IVallalinVersionChecker
    {
        void Start();
    }
}
