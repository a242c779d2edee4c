/*
 * Holds one flag saying whether KVM remote management is enabled.
 */
using System.Runtime.CompilerServices;
using Vallalin.Common.Enums;
using Newtonsoft.Json;

namespace Vallalin.Common.Profile;

public class KvmRemoteManagementInfo
{
    public bool Enabled { get; set; }
}
