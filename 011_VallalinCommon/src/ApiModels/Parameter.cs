/*
 * Wraps a name that is set once in the constructor and is read-only afterwards.
 */
namespace Vallalin.Common.ApiModels
{
    public class Parameter
    {
        public Parameter(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }
}
