/*
 * Formats a LogModel as one log line. The prefix is the SyslogKey app setting, read on each call,
 * followed by the machine name and the model's Name.
 */
using System;
using System.Configuration;
using System.Text;
using Vallalin.Common.ApiModels;

namespace Vallalin.Common.Logging
{
    public static class LogModelExtensions
    {
        /// <summary>
        /// Builds "key machine name [user (id)] message"; the key is "vallalin" unless SyslogKey is
        /// set.
        /// </summary>
        public static String ToLogString (this LogModel logModel)
        {
            var sb = new StringBuilder();
            
            sb.Append(ConfigurationManager.AppSettings["SyslogKey"] ?? "vallalin");
            sb.Append(" ");
            sb.Append(Environment.MachineName);
            sb.Append(" ");

            // Name is written with the general "G" format.
            sb.Append(logModel.Name.ToString("G"));
            sb.Append(" ");

            // With UserName null the user and id part is left out altogether; for example user
            // "alice" with id 7 adds "alice (7) ".
            if (logModel.UserName != null)
            {
                sb.Append(logModel.UserName);
                sb.Append(" ");
                
                sb.Append("(" + logModel.UserId.ToString() + ")");
                sb.Append(" ");
            }

            // A null Message still leaves the trailing space after the name or user part.
            if (logModel.Message != null)
            {
                sb.Append(logModel.Message);
            }

            return sb.ToString();
        }
    }
}
