/*
 * Holds Telegram bot settings: token, name, enable and installed flags, and a proxy URL string.
 */
using Newtonsoft.Json;

namespace Vallalin.Common.ApiModels
{
    public class TelegramBotSettingsModel
    {
        public string Token { get; set; }
        public string Name { get; set; }
        public bool EnableTelegram { get; set; }
        public bool TelegramBotInstalled { get; set; }
        public string ProxyUrl { get; set; }
    }
}
