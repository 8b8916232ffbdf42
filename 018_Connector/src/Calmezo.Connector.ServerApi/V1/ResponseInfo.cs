/*
 * A snapshot of a failed HTTP response, carried by InvalidResponseException. ToString puts the
 * status code and content type on their own lines, followed by the raw body.
 */
using System;

namespace Calmezo.Connector.ServerApi.V1
{
    public sealed class ResponseInfo
    {
        public string ContentType { get; set; }

        public int StatusCode { get; set; }

        public string Content { get; set; }

        public override string ToString()
        {
            return $"StatusCode: {StatusCode}{Environment.NewLine}ContentType: {ContentType}{Environment.NewLine}{Content}";
        }
    }
}
