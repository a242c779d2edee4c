namespace Vallalin.Common.Profile
{
    public class ReceivedData
    {
        public object Value;
        public object OriginValue;

        /// <summary>
        /// Статус полученного или рассчитанного значения:
        /// "ok" - получено нормально без ошибок (для матриц - считано без ошибок),
        /// "error: ..." - ошибка получения значения, содержит текст ошибки,
        /// "no_data" - значение еще не считано с устройства
        /// </summary>
        public string Status;

        public string OriginStatus;
        public bool IsUndefined;
        public Ipmi.HostIpmiSensor IpmiSensorData;

        /// <summary>
        /// Shallow copy: Value and OriginValue keep the same object references, and IsUndefined is
        /// not copied, so the clone always has it false.
        /// </summary>
        public ReceivedData Clone()
        {
            return new ReceivedData
            {
                Value = this.Value,
                OriginValue = this.OriginValue,
                Status = Status,
                OriginStatus = OriginStatus,
            };
        }
    }
}
