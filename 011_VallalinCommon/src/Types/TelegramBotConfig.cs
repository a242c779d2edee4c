using System.Configuration;

namespace Vallalin.Common.Types;

public class TelegramBotConfig
{
    /// <summary>
    /// The installed Telegram bot program; its presence means the bot is installed.
    /// </summary>
    public static readonly string TelegramBotFilePath = ConfigurationManager.AppSettings["TelegramBotFilePath"] ?? "/usr/local/bin/telegram-bot";

    /// <summary>
    /// Base address of the Telegram Bot API.
    /// </summary>
    public static readonly string TelegramApiUrl = ConfigurationManager.AppSettings["TelegramApiUrl"] ?? "https://api.telegram.org";
}
