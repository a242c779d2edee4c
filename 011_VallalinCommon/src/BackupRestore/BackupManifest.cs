/*
 * Records when a backup was made (in UTC), a version string, and whether passwords were included.
 */
using System;

namespace Vallalin.Common.BackupRestore
{
    public class BackupManifest
    {
        public DateTime CreatedDateUtc { get; set; }

        public string SmdVersion { get; set; }

        public bool IncludePasswords { get; set; }
    }
}
