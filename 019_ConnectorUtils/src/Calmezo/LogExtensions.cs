/*
 * log4net extension methods that wrap a message and an optional detail object into a LogItem
 * stamped with the current UTC time, then log it at the matching level.
 */
using log4net;
using Calmezo.Connector;
using Calmezo.Connector.Logs;

namespace Calmezo
{
    public static class LogExtensions
    {
        public static void LogDebug(this ILog log, string message, object detail = null)
        {
            log.Debug(GetLogItem(message, null, detail));
        }

        public static void LogInfo(this ILog log, string message, object detail = null)
        {
            log.Info(GetLogItem(message, null, detail));
        }

        public static void LogWarning(this ILog log, string message, object detail = null)
        {
            log.Warn(GetLogItem(message, null, detail));
        }

        public static void LogError(this ILog log, System.Exception exception = null, string message = null, object detail = null)
        {
            log.Error(GetLogItem(message, exception, detail));
        }

        private static LogItem GetLogItem(string message, System.Exception exception = null, object detail = null)
        {
            // Reduces the exception to its type name, message, Data and stack trace; with no
            // exception that member is null.
            var logDetail = new
            {
                Exception = exception.IfDefined(e => new
                {
                    Type = e.GetType().FullName,
                    e.Message,
                    e.Data,
                    e.StackTrace
                }),
                Detail = detail,
            };

            // With no message the exception's message is used, and if both are null the message
            // stays null.
            var logMessage = message ?? exception.IfDefined(e => e.Message);

            return new LogItem(System.DateTime.UtcNow, logMessage, logDetail);
        }
    }
}
