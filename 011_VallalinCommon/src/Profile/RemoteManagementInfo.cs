/*
 * Remote management settings of a profile: web, SSH and KVM sections, each of which may be null.
 */
namespace Vallalin.Common.Profile;

public class RemoteManagementInfo
{
    public WebRemoteManagementInfo Web { get; set; }
    public SshRemoteManagementInfo Ssh { get; set; }
    public KvmRemoteManagementInfo Kvm { get; set; }
}

public class WebRemoteManagementInfo
{
    /// <summary>
    /// The lowercase members are aliases with the same values, so "https" and "Https" both give
    /// Https when parsed.
    /// </summary>
    public enum WebProtocol
    {
        Http,
        http = Http,
        Https,
        https = Https
    }
    public WebProtocol Protocol { get; set; }
    public int Port { get; set; }
}

public class SshRemoteManagementInfo
{
    public int Port { get; set; }
}
