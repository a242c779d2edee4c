/*
 * Renders SMTP settings as one Russian-language line of labelled values, joined with commas and
 * ending with a period. The password is not written at all.
 */
using System.Text;
using Vallalin.Common.ApiModels;

namespace Vallalin.SharedLogic.Dumpers
{
    public static class SmtpSettingsDumper
    {
        public static string Dump(SmtpSettingsModel settings)
        {
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.Append($"Адрес отправителя: {settings.SenderAddress}, ");
            stringBuilder.Append($"Имя отправителя: {settings.SenderName}, ");
            stringBuilder.Append($"Адрес SMTP-сервера: {settings.Address}, ");
            stringBuilder.Append($"Порт SMTP-сервера: {settings.Port}, ");
            stringBuilder.Append($"Использовать SSL/TLS: {settings.EnableSsl}, ");
            stringBuilder.Append($"Использовать SSL/TLS: {settings.EnableSsl}, ");
            stringBuilder.Append($"Включить отправку уведомлений по эл. почте.: {settings.EnableSmtp}, ");
            stringBuilder.Append($"Имя пользователя: {settings.Username}.");
            return stringBuilder.ToString();
        }
    }
}
