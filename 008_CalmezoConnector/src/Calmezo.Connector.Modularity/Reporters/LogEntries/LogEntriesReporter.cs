/*
 * A log reporter that sends each logging event over HTTP to the configured Url as one line: date,
 * level, access token, message and a JSON body holding the token and the event's structured
 * detail. LogItem messages supply their own timestamp, text and detail; other messages fall back
 * to the current time and the rendered text. Each event uses a new HttpClient and a blocking POST,
 * and any failure is swallowed so logging never throws.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Net.Http.Headers;
using log4net.Core;
using Calmezo.Connector.Constants;
using Calmezo.Connector.Logs;
using Newtonsoft.Json;

namespace Calmezo.Connector.Modularity.Reporters.LogEntries
{
    public class LogEntriesReporter : ErrorReporter
    {
        public LogEntriesReporter(string url, string accessToken)
        {
            Url = url;
            AccessToken = accessToken;
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = Constant.CatchAllSuppressionJustification)]
        protected override void Append(LoggingEvent loggingEvent)
        {
            using (var client = new HttpClient())
            {
                try
                {
                    var logItem = loggingEvent.MessageObject as LogItem;

                    // The date is day-first with a 24-hour clock, for example 05-03-2024 14:07:09
                    // for 5 March 2024.
                    var date = logItem.IfDefined(i => i.DateTimeUtc, () => DateTime.UtcNow).ToString("dd-MM-yyyy HH:mm:ss");
                    var message = logItem.IfDefined(i => i.Message, () => loggingEvent.RenderedMessage);
                    // Detail is null when the message object is not a LogItem.
                    var body = new { Token = AccessToken, Detail = logItem.IfDefined(i => (object)i.Detail) };
                    var content = new StringContent(Escape(string.Format("[{0}] | {1} | {2} | {3} | {4}", date, loggingEvent.Level, AccessToken, message, JsonConvert.SerializeObject(body))));
                    content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                    // Blocks the logging thread until the server responds or the request fails.
                    client.PostAsync(Url, content).GetAwaiter().GetResult();
                }
                catch
                {
                    //We dont want handling errors in loggers.
                }
            }
        }

        /// <summary>
        /// Line breaks become spaces so each event is sent as a single line, and each doubled brace
        /// is doubled again: "a\r\nb" becomes "a  b".
        /// </summary>
        string Escape(string str) =>
            str.Replace("\r", " ").Replace("\n", " ").Replace("{{", "{{{{").Replace("}}", "}}}}");

        string Url { get; }
        string AccessToken { get; }
    }
}
