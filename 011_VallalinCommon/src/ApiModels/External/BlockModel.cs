using System.Collections.Generic;
using Vallalin.Common.Enums;
using Newtonsoft.Json;

namespace Vallalin.Common.ApiModels.External
{
    /// <summary>
    /// Объект, описывающий группу свойств устройства
    /// </summary>
    public class BlockModel
    {
        /// <summary>
        /// Название группы свойств
        /// </summary>
        [JsonProperty("name")]
        public string Name { get; set; }

        /// <summary>
        /// Список свойств - переменных
        /// </summary>
        [JsonProperty("variables")]
        public List<VariableModel> Variables { get; set; }

        /// <summary>
        /// Список свойств - повторяемых элементов
        /// </summary>
        [JsonProperty("items")]
        public List<ListItemModel> Items { get; set; }

        /// <summary>
        /// Состояние группы свойств устройства при последних измерениях и проверках
        /// </summary>
        [JsonProperty("status")]
        public HostStatus? Status { get; set; }

        /// <summary>
        /// Состояние группы свойств устройства при последней инвентаризации
        /// </summary>
        [JsonProperty("inventoryStatus")]
        public HostStatus? InventoryStatus { get; set; }
    }
}
