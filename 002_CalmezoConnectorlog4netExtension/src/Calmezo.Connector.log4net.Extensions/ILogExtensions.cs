/*
 * Logs an exception through a log4net ILog, picking the log level from the severity that
 * GetSeverity reports and using the exception's message as the log text.
 */
namespace log4net
{
    using System;
    using Calmezo.Connector;

    public static class ILogExtensions 
    {
        public static void Exception(this ILog self, Exception exception)
        {
            // A null logger or exception makes the call return without logging or throwing.
            if (Check.IsNull(self) || Check.IsNull(exception))
            {
                return;
            }

            switch (exception.GetSeverity())
            {
                case ExceptionSeverity.Information:
                    self.Info(exception.Message, exception);
                    break;
                case ExceptionSeverity.Warning:
                    self.Warn(exception.Message, exception);
                    break;
                case ExceptionSeverity.Error:
                    self.Error(exception.Message, exception);
                    break;
                case ExceptionSeverity.Fatal:
                    self.Fatal(exception.Message, exception);
                    break;
                // Any severity other than the four handled values is still logged, at Error level.
                default:
                    self.Error(exception.Message, exception);
                    break;
            }
        }
    }
}
