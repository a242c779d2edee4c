using System.Collections.Generic;
using FastReport.Utils.Json.Serialization;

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
        [JsonProperty("name", true)]
        public string Name { get; set; }

        /// <summary>
        /// Список названий свойств устройства
        /// </summary>
        [JsonProperty("variables", true)]
        public IReadOnlyCollection<string> Variables { get; set; }
    }
}
