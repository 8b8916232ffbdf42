/*
 * Sends each log4net event to Sentry through SharpRaven. Append picks the instance Url, falling
 * back to the static DefaultUrl that all instances share, then builds a client. It wraps the
 * rendered message, maps the level and attaches location and stack frames as extra data before
 * capturing.
 */
using System;
using System.Text;

using log4net.Appender;
using log4net.Core;
using SharpRaven;
using SharpRaven.Data;

namespace Calmezo.Connector.log4net.Sentry
{
    public sealed class SentryAppender
        : AppenderSkeleton
    {
        public static String DefaultUrl
        { get; set; }
        public String Url
        { get; set; }

        /// <summary>
        /// A new client is created for every event, so a change to Url or DefaultUrl takes effect
        /// from the next event.
        /// </summary>
        protected override void Append(LoggingEvent loggingEvent)
        {
            var url = Url ?? DefaultUrl;
            var client = new RavenClient(url);
            var ravenMessage = new SentryMessage(loggingEvent.RenderedMessage);
            var data = new SentryEvent(ravenMessage)
            {
                Level = ConvertToSentryErrorLevel(loggingEvent.Level),
                Extra = ExtractExtra(loggingEvent)
            };
            client.Capture(data);
        }

        private Object ExtractExtra(LoggingEvent loggingEvent)
        {
            return new
            {
                stackTrace = ExtractStackTrace(loggingEvent)
            };
        }
        /// <summary>
        /// Returns null when no location exists; any failure while reading frames is returned as
        /// text rather than thrown.
        /// </summary>
        private String ExtractStackTrace(LoggingEvent loggingEvent)
        {
            try
            {
                var locationInfo = loggingEvent.LocationInformation;
                if (locationInfo == null)
                    return null;

                var all = new StringBuilder();
                // The text is the summary line, a blank line, then one line per stack frame.
                all.AppendLine(locationInfo.FullInfo)
                    .AppendLine();
                
                foreach (var stackFrame in locationInfo.StackFrames)
                {
                    all.AppendLine(stackFrame.FullInfo);
                }

                return all.ToString();
            }
            catch (Exception exception)
            {
                return "Extract-stack-trace-error: " + exception.ToString();
            }
        }

        /// <summary>
        /// Thresholds are checked from highest down, so a level between Warn and Error maps to
        /// Warning; null and levels below Debug become Info.
        /// </summary>
        private ErrorLevel ConvertToSentryErrorLevel(Level level)
        {
            if (level == null)
                return ErrorLevel.Info;

            var value = level.Value;

            if (value >= Level.Fatal.Value) return ErrorLevel.Fatal;
            if (value >= Level.Error.Value) return ErrorLevel.Error;
            if (value >= Level.Warn.Value) return ErrorLevel.Warning;
            if (value >= Level.Info.Value) return ErrorLevel.Info;
            if (value >= Level.Debug.Value) return ErrorLevel.Debug;
            return ErrorLevel.Info;
        }
    }
}
