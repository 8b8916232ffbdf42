// Stand-in for the SharpRaven Sentry client, which no registry here serves: only the members that
// Calmezo.Connector.log4net.Sentry.SentryAppender calls. Capture posts the event as JSON to the DSN's
// store address ({scheme}://{host}:{port}/api/{project}/store/) and returns the event id.
using System;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using SharpRaven.Data;

namespace SharpRaven
{
    public class RavenClient
    {
        private readonly Uri dsn;

        public RavenClient(string dsn)
        {
            this.dsn = new Uri(dsn);
        }

        public string Capture(SentryEvent @event)
        {
            var storeUrl = $"{dsn.Scheme}://{dsn.Host}:{dsn.Port}/api{dsn.AbsolutePath.TrimEnd('/')}/store/";
            var body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new
            {
                event_id = @event.EventId,
                message = @event.Message.Message,
                level = @event.Level.ToString().ToLowerInvariant(),
                extra = @event.Extra
            }));

            var request = (HttpWebRequest)WebRequest.Create(storeUrl);
            request.Method = "POST";
            request.ContentType = "application/json";
            request.Headers["X-Sentry-Auth"] = $"Sentry sentry_version=7, sentry_key={dsn.UserInfo.Split(':')[0]}";
            // Here a connection failure or an HTTP error status throws a WebException out of
            // Capture, unlike SharpRaven, whose Capture catches send errors and returns null
            // instead of an event id.
            using (var stream = request.GetRequestStream())
            {
                stream.Write(body, 0, body.Length);
            }

            using (var response = request.GetResponse())
            {
                return @event.EventId;
            }
        }
    }
}

namespace SharpRaven.Data
{
    public enum ErrorLevel
    {
        Fatal,
        Error,
        Warning,
        Info,
        Debug
    }

    public class SentryMessage
    {
        public SentryMessage(string message)
        {
            Message = message;
        }

        public string Message { get; }
    }

    public class SentryEvent
    {
        public SentryEvent(SentryMessage message)
        {
            Message = message;
        }

        public string EventId { get; } = Guid.NewGuid().ToString("N");

        public SentryMessage Message { get; }

        public ErrorLevel Level { get; set; }

        public object Extra { get; set; }
    }
}
