using System;
using System.Configuration;
using System.Threading.Tasks;
using NSysLog;

namespace Vallalin.Common.Logging.Loggers
{
    internal class SyslogLogger: IVallalinLogger
    {             
        private readonly LoggingModule _loggingModule;
        
        public SyslogLogger()
        {
            _loggingModule = new LoggingModule(ConfigurationManager.AppSettings["SysLogIpAddress"] ?? "127.0.0.1", int.Parse(ConfigurationManager.AppSettings["SysLogPort"] ?? "514"));
            // Every message sent through this module carries a UTC timestamp.
            _loggingModule.IncludeUtcTimestamp = true;
        }

        public void Log(String message)
        {
            _loggingModule.Log(message);
        }

        public Task LogAsync(String message)
        {
            return _loggingModule.LogAsync(message);
        }
    }
}
