/*
 * RestApiClient throws this for a 404, a failed state update or a transport or deserialization
 * error. It can hold a ResponseInfo snapshot of the response, which ToString appends to the normal
 * exception text.
 */
using System;
using System.Runtime.InteropServices;

namespace Calmezo.Connector.ServerApi.V1
{
    [Serializable]
    [ComVisible(true)]
    public class InvalidResponseException : ApplicationException
    {
        public InvalidResponseException() : this("Invalid response.", null, null)
        {
        }

        public InvalidResponseException(string message, ResponseInfo info = null, Exception exception = null)
            : base(message, exception)
        {
            Info = info;
        }

        public ResponseInfo Info { get; protected set; }

        public override string ToString()
        {
            var result = base.ToString();
            // When Info is set, the response dump follows the base text after a dashed separator
            // line; otherwise only the base text is returned.
            return Info.IfDefined(i => $"{result}{Environment.NewLine}----------{Environment.NewLine}{Info}", () => result);
        }
    }
}
