/*
 * Renders Telegram bot settings as Russian text, with the token always shown as *** and only the
 * enable flag read from the settings.
 */
using Vallalin.Common.ApiModels;
using System.Text;

namespace Vallalin.SharedLogic.Dumpers;

public static class TelegramBotSettingsDumper
{
    public static string Dump(TelegramBotSettingsModel settings)
    {
        StringBuilder stringBuilder = new StringBuilder();
        stringBuilder.Append("Токен бота в telegram: ***, ");
        stringBuilder.Append($"Включить отправку уведомлений через Telegram: {settings.EnableTelegram}.");
        return stringBuilder.ToString();
    }
}
