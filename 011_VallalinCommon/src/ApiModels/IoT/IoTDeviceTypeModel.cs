namespace Vallalin.Common.ApiModels.IoT
{
    public class IoTDeviceTypeModel
    {
        public int Id { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
    }
}
