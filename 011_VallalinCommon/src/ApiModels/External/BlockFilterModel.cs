using System.Collections.Generic;
using Newtonsoft.Json;

namespace Vallalin.Common.ApiModels.External
{
    /// <summary>
    /// Объект, описывающий группу свойств устройства
    /// </summary>
    public class BlockFilterModel
    {
        /// <summary>
        /// Название группы свойств
        /// </summary>
        [JsonProperty("name")]
        public string Name { get; set; }

        /// <summary>
        /// Список названий свойств устройства
        /// </summary>
        [JsonProperty("variables")]
        public IReadOnlyCollection<string> Variables { get; set; }
    }
}
