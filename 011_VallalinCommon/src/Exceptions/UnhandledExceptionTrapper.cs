/*
 * Logs every exception that reaches the AppDomain unhandled. Creating an instance subscribes it,
 * and nothing unsubscribes, so each instance adds its own log entry per exception.
 */
using System;
using System.Reflection;
using log4net;

namespace Vallalin.Common.Exceptions
{
    public class UnhandledExceptionTrapper
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public UnhandledExceptionTrapper()
        {
            AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
        }

        private void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject is formatted through ToString, so an Exception logs its type,
            // message and stack trace.
            Log.Error($"Unhandled exception {Environment.NewLine} {e.ExceptionObject}");
        }
        
    }
}
