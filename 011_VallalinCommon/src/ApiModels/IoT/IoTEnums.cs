namespace Vallalin.Common.ApiModels.IoT
{
    /// <summary>
    /// Each enum has one member, so an unset value is that member (0).
    /// </summary>
    public enum IoTDeviceProtocol
    {
        MQTT
    }

    public enum IoTDeviceStatus
    {
        Ok
    }
}
