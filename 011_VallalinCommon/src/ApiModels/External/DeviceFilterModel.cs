using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Vallalin.Common.ApiModels.External
{
    /// <summary>
    /// Объект, описывающий характеристики устройства для получения данных
    /// </summary>
    public class DeviceFilterModel
    {
        /// <summary>
        /// Уникальный идентификатор устройства
        /// </summary>
        [JsonProperty("uid")]
        public Guid Uid { get; set; }

        /// <summary>
        /// Список объектов, описывающих группы свойств устройства для фильтрации
        /// </summary>
        [JsonProperty("resultFilter")]
        public IReadOnlyCollection<BlockFilterModel> ResultFilter { get; set; }
    }
}
