namespace Vallalin.Common.Ipmi
{
    /// <summary>
    /// Event status of an IPMI sensor reading.
    /// </summary>
    public enum IpmiSensorStatus
    {
        Unknown,
        Ok,
        NonCritical,
        Critical,
        NonRecoverable
    }
}
