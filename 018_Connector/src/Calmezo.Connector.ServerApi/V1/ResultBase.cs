/*
 * Fields shared by server results. After deserializing, RestApiClient overwrites StatusCode with
 * the HTTP status, and SocketApiClient overwrites Message with the raw frame.
 */
using System.Net;

namespace Calmezo.Connector.ServerApi.V1
{
    public class ResultBase
    {
        public string Details { get; set; }
        public string ExceptionTypeFullName { get; set; }
        public string Message { get; set; }
        public HttpStatusCode StatusCode { get; set; }
    }
}
