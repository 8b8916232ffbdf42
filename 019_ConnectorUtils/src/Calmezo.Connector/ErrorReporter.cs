/*
 * log4net appender that forwards every logging event to the shared static Instance, which must be
 * set before any event arrives.
 */
using log4net.Appender;
using log4net.Core;

namespace Calmezo.Connector
{
    public class ErrorReporter : AppenderSkeleton
    {
        public static ErrorReporter Instance { get; set; }

        protected override void Append(LoggingEvent loggingEvent)
        {
            Instance.Append(loggingEvent);
        }
    }
}
