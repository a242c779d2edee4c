namespace Vallalin.Common.ApiModels.IoT
{
    public class IoTDeviceModel
    {
        public int Id { get; set; }
        public string Identifier { get; set; }
        public int DeviceTypeId { get; set; }
        public string Description { get; set; }
        public IoTDeviceProtocol Protocol { get; set; }
        public string Connection { get; set; }
        public IoTDeviceStatus Status { get; set; }
        /// <summary>
        /// Plain doubles: unset coordinates are 0, which cannot be told from a real 0.
        /// </summary>
        public double Latitude { get; set; }
        public double Longitude { get; set; }
    }
}
