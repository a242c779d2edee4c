/*
 * Holds SMTP sending settings: sender address and name, server address and int port, credentials,
 * and flags for SSL and for enabling SMTP.
 */
namespace Vallalin.Common.ApiModels
{
    public class SmtpSettingsModel
    {
        public string SenderAddress { get; set; }

        public string SenderName { get; set; }

        public string Address { get; set; }

        public int Port { get; set; }

        public string Username { get; set; }

        public string Password { get; set; }

        public bool EnableSsl { get; set; }

        public bool EnableSmtp { get; set; }
    }
}
