/*
 * Immutable log entry with a UTC timestamp, a message and an arbitrary detail; ToString joins the
 * message with the Json.NET serialization of the detail and leaves out the timestamp.
 */
using System;
using Newtonsoft.Json;

namespace Calmezo.Connector.Logs
{
    public class LogItem
    {
        public LogItem(DateTime dateTimeUtc, string message, object detail)
        {
            DateTimeUtc = dateTimeUtc;
            Message = message;
            Detail = detail;
        }

        public DateTime DateTimeUtc { get; }

        public string Message { get; }

        public object Detail { get; }

        public override string ToString()
        {
            return $"{this.Message} | {JsonConvert.SerializeObject(this.Detail)}";
        }
    }
}
