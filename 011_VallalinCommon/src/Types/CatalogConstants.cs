/*
 * Catalog separator, a single backslash, held in a writable static field.
 */
namespace Vallalin.Common.Types
{
    public static class CatalogConstants
    {
        public static string Separator = "\\";
    }
}
