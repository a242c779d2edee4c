/*
 * Form factor string codes in read-only static fields.
 */
namespace Vallalin.Common.Types
{
    public static class FormFactor
    {
        public static readonly string Module = "module";
        public static readonly string BladeServer = "blade_server";
    }
}
