using System;
using System.Configuration;

namespace Vallalin.SharedLogic.Licensing
{
    /// <summary>
    /// How often the licence is re-checked. The value is read once, when the type is first used.
    /// </summary>
    public static class CheckLicenseInterval
    {
        public static TimeSpan Value => TimeSpan.FromMinutes(Minutes);

        // Если интервал проверки лицензии станет очень маленьким, то нужно будет делать кэш, чтобы избежать ошибки
        // 16:52:07 Error - Error while executing validation for license: '«Доззор 6»' at 10 May 2016 16:52:07
        // 16:52:07 Error - System.IO.IOException: Pipe is broken
        // 16:52:07 Error - System.IO.IOException:
        //  объяснение: перезапрос лицензии не успевает выполняться, вызывается после  завершения действия любого задания обертки.
        // взято из web.config
        private static readonly int Minutes = ConfigurationManager.AppSettings["CheckLicenseIntervalInSeconds"] != null ? int.Parse(ConfigurationManager.AppSettings["CheckLicenseIntervalInSeconds"]!) / 60 : 5;
    }

}
