using System.Collections.Generic;

namespace Vallalin.SharedLogic.Polling.Ping
{
    /// <summary>
    /// Outcome of PingExecutor.Ping. PingDetails maps each tried address field name to whether it
    /// answered.
    /// </summary>
    public class PingResult
    {
        public bool Available { get; set; }

        /// <summary>
        /// True, если хост доступен, но для него не будут существовать данные, т.к.
        /// 1) для полного пуллинга хранилки нужен ip контроллер и santricity ip, а после проверки пинга он оказался недоступен
        /// </summary>
        public bool NoData { get; set; }
        
        public Dictionary<string, bool> PingDetails { get; set; } = new();
    }
}
