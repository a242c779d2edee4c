/*
 * Names the licence attribute keys with a special meaning. All is filled from the three values
 * when the type is initialised, and LicenseExtensions copies every attribute outside All into
 * Params.
 */
namespace Vallalin.Common.Licensing;

using System.Collections.Generic;

public static class LicenseAttributes
{
    public static string LicensePublicKey = "License Public Key";
    public static string ActivationDate = "Activation Date";
    public static string CreationDateUtc = "Creation Date (UTC)";

    public static HashSet<string> All = new HashSet<string>
    {
        LicensePublicKey, ActivationDate, CreationDateUtc
    };
}
