/*
 * Client for a JSON HTTP API that reports failures through a ref Error and a false or null result
 * rather than by throwing. CreateConnection posts the credentials unsigned to "sessions" and
 * stores the returned access key and session id. ExecuteCommand and CloseConnection must come
 * after it, because their requests are signed with an HMAC-SHA1 keyed by that access key. Every
 * request runs through SendRequest, which builds it (CreateRequest), signs it (SignRequest), sends
 * it (GetResponseForRequest) and classifies the status (PreprocessResponse).
 */
using System;
using System.IO;
using System.Net;
using log4net;
using Newtonsoft.Json;

namespace Calmezo.Connector.Modules.KeyCutterModules.Vingcard
{
    public class VisiOnlineConnection
    {
        public VisiOnlineConnection(string apiBaseUrlString, string username, string password)
        {
            if (string.IsNullOrWhiteSpace(apiBaseUrlString))
                throw new ArgumentException("Api url must be filled up.", nameof(apiBaseUrlString));

            var url = apiBaseUrlString;
            if (!url.EndsWith("/"))
                url += "/";

            ApiBaseUrlString = url;
            Username = username;
            Password = password;
        }

        public string ApiBaseUrlString { get; private set; }

        /// <summary>
        /// The logger is created on first access and cached in the log field.
        /// </summary>
        public ILog Log => log ?? (log = CreateLog());

        /// <summary>
        /// Whether the visionline connection has an established session with the api
        /// </summary>
        public bool IsAuthenticated => sessionId != null;

        /// <summary>
        /// Username which is used to log into visionline API.
        /// </summary>
        public string Username { get; private set; }

        /// <summary>
        /// Password which is used to log into visionline API.
        /// </summary>
        public string Password { get; }

        /// <summary>
        /// Create Connection to the VisiOnline
        /// </summary>
        public bool CreateConnection(ref Error error)
        {
            // The request is sent unsigned because no access key exists yet; the body serializes
            // as an object with Username and Password properties.
            var responseString = SendRequest("sessions", new { Username, Password }, ref error, "POST", false);
            // A null result means SendRequest has already set error.
            if (responseString == null)
            {
                return false;
            }

            var authResponse = JsonConvert.DeserializeObject<AuthenticationResponse>(responseString);
            if (authResponse == null)
            {
                error = CreateDeserializationError(responseString);
                return false;
            }

            // Both fields are required: AccessKey becomes the HMAC key and Id goes into the
            // Authorization header and the DELETE path.
            if (authResponse.AccessKey == null || authResponse.Id == null)
            {
                error = new Error("Response doesn't contain a required field.", responseString);
                return false;
            }

            authenticationToken = authResponse.AccessKey;
            sessionId = authResponse.Id;
            return true;
        }

        /// <summary>
        /// Close visionline connection.
        /// </summary>
        public bool CloseConnection(ref Error error)
        {
            // A DELETE with a null body sends no content, so it is signed with no content type.
            var responseString = SendRequest($"sessions/{sessionId}", null, ref error, "DELETE");
            if (responseString == null)
            {
                return false;
            }

            // Only sessionId is cleared, so IsAuthenticated turns false while authenticationToken
            // stays set.
            sessionId = null;
            return true;
        }

        /// <summary>
        /// Execute visionline command.
        /// </summary>
        /// <typeparam name="T">Type of the command response.</typeparam>
        /// <param name="command">Command which is executed.</param>
        /// <param name="error">Error which may occur while executing command.</param>
        public bool ExecuteCommand<T>(VisiOnlineCommand<T> command, ref Error error)
        {
            // The command supplies the endpoint and the body; the request defaults to a signed
            // POST.
            var responseString = SendRequest(command.Endpoint, command.CreateRequestDictionary(), ref error);
            if (responseString == null)
            {
                return false;
            }

            // The command parses and keeps the result itself; on failure the raw response text
            // becomes the error details.
            if (!command.DeserializeResponse(responseString))
            {
                error = new Error("Failed to deserialize response.", responseString);
                return false;
            }

            return true;
        }

        private void AddDateFieldToRequest(HttpWebRequest request)
        {
            // SignRequest reads this value back, so the signed date and the sent Date header
            // agree.
            request.Date = DateTime.UtcNow.ToUniversalTime();
        }

        private void AddMD5FieldToRequest(HttpWebRequest request, string content)
        {
            // The base64 MD5 of the UTF-8 body is added even when the body is empty, and the
            // signature covers it.
            var hashBytes = CalculateMD5Hash(content);
            var hashString = System.Convert.ToBase64String(hashBytes);
            request.Headers["Content-MD5"] = hashString;
        }

        private byte[] CalculateMD5Hash(string input)
        {
            using (var md5 = System.Security.Cryptography.MD5.Create())
            {
                var inputBytes = System.Text.Encoding.UTF8.GetBytes(input);
                return md5.ComputeHash(inputBytes);
            }
        }

        private Error CreateDeserializationError(string responseString)
        {
            return new Error("Failed deserializing JSON response.", responseString);
        }

        private Error CreateErrorFromResponse(string responseString)
        {
            // An error body maps to Message, with Details set to "code: developerMessage", e.g.
            // code 401 gives "401: …"; a null result falls back to the generic deserialization
            // error.
            var error = JsonConvert.DeserializeObject<ErrorResponse>(responseString);
            if (error == null)
            {
                return CreateDeserializationError(responseString);
            }

            return new Error(error.Message, $"{error.Code}: {error.DeveloperMessage}");
        }

        private HttpWebRequest CreateRequest(string urlString, string method, string bodyString)
        {
            Log.LogDebug($"Creating request for URL: '{urlString}'");

            var request = WebRequest.CreateHttp(urlString);
            request.Method = method;
            // With keep-alive and 100-continue off, each request uses its own connection and the
            // body is sent without waiting for an interim reply.
            request.KeepAlive = false;
            request.ServicePoint.Expect100Continue = false;
            request.ServicePoint.MaxIdleTime = 2000; //2 seconds

            //This is needed for self signed certificate
            request.ServerCertificateValidationCallback =
                (sender, certificate, chain, errors) => true;

            //only set content type and content length when sending body content
            if (bodyString.Length > 0)
            {
                // ContentType is set only when there is a body, which also decides whether
                // SignRequest includes it in the string to sign.
                request.ContentType = JSONHeaderFieldValue;
                // The UTF-8 byte count matches what the StreamWriter in GetResponseForRequest
                // writes, since its default encoding is UTF-8.
                request.ContentLength = System.Text.Encoding.UTF8.GetByteCount(bodyString);
            }

            // Date and Content-MD5 must be set before signing, because SignRequest reads both from
            // the request.
            AddDateFieldToRequest(request);
            AddMD5FieldToRequest(request, bodyString);

            return request;
        }

        private Error CreateServerError(HttpStatusCode statusCode, string responseString)
        {
            return new Error("Server error " + statusCode, responseString);
        }

        private HttpWebResponse GetResponseForRequest(HttpWebRequest request, string bodyString)
        {
            if (bodyString.Length > 0)
            {
                // Disposing the writer closes the request stream, which must happen before
                // GetResponse.
                using (var writer = new StreamWriter(request.GetRequestStream()))
                {
                    writer.Write(bodyString);
                }
            }

            try
            {
                // The filter returns error statuses that carry a response (4xx, 5xx) so
                // PreprocessResponse can classify them; WebExceptions without a response
                // propagate.
                return (HttpWebResponse) request.GetResponse();
            }
            catch (WebException e) when (e.Response != null)
            {
                return (HttpWebResponse) e.Response;
            }
        }

        private string PreprocessResponse(HttpWebResponse response, string responseString, ref Error error)
        {
            // For example, a 503 gives the message "Server error ServiceUnavailable" with the raw
            // body as details.
            if ((int) response.StatusCode >= 500)
            {
                error = CreateServerError(response.StatusCode, responseString);
                return null;
            }

            // Codes 400–499 are parsed as the API's error body; every lower code passes the body
            // through unchanged.
            if ((int) response.StatusCode >= 400)
            {
                error = CreateErrorFromResponse(responseString);
                return null;
            }

            return responseString;
        }

        private string SendRequest(string endpoint, object body, ref Error error, string method = "POST",
            bool signRequest = true)
        {
            Log.LogDebug($"Sending request to entpoint: '{endpoint}'");

            // A signed request before a successful CreateConnection fails here without touching
            // the network.
            if (signRequest && authenticationToken == null)
            {
                error = new Error("This VisiOnline connection is not authenticated.",
                    $"Trying to send {method} request to endpoint {endpoint}.");
                return null;
            }

            var url = ApiBaseUrlString + endpoint;
            var bodyString = "";

            if (body != null)
            {
                bodyString = JsonConvert.SerializeObject(body);
            }

            // An empty body string means CreateRequest sets no content headers and nothing is
            // written.
            var request = CreateRequest(url, method, bodyString);

            // Signing comes after CreateRequest because it reads the Date, Content-MD5 and
            // ContentType that CreateRequest set.
            if (signRequest)
            {
                SignRequest(request, method, url);
            }

            var response = GetResponseForRequest(request, bodyString);
            if (response == null)
            {
                error = new Error("Connection could not be established.", "The server could not be found.");
                return null;
            }

            // The reader and the response are both disposed; the caller gets either the body or
            // null with error set.
            using (var streamReader = new StreamReader(response.GetResponseStream()))
            using (response)
            {
                var responseString = streamReader.ReadToEnd();
                return PreprocessResponse(response, responseString, ref error);
            }
        }

        private void SignRequest(HttpWebRequest request, string method, string urlString)
        {
            // Format "r" is the RFC 1123 form that HttpWebRequest uses for the Date header.
            var dateString = request.Date.ToUniversalTime().ToString("r");
            var md5String = request.Headers["Content-MD5"];

            // The layout is method, MD5, content type, date and path, separated by newlines; a
            // bodyless DELETE gives "DELETE\n<md5>\n\n<date>\n/api/sessions/<id>".
            var stringToSign = method + "\n" + md5String + "\n";
            if (request.ContentType != null)
                stringToSign += request.ContentType;
            stringToSign += "\n" + dateString + "\n";

            // Only the path and query are signed, so the base path is included but the scheme and
            // host are not.
            var uri = new Uri(urlString);
            stringToSign += uri.PathAndQuery;

            Log.LogDebug($"Signing string '{stringToSign}");

            var signedString = "";

            using (var hmac = new System.Security.Cryptography.HMACSHA1(System.Text.Encoding.UTF8.GetBytes(authenticationToken)))
            {
                var signedBytes = hmac.ComputeHash(
                    System.Text.Encoding.UTF8.GetBytes(stringToSign));
                signedString = System.Convert.ToBase64String(signedBytes);
            }

            Log.LogDebug($"Signed string: '{signedString}");

            // The header takes the form "AWS <sessionId>:<base64 signature>".
            request.Headers["Authorization"] = $"AWS {sessionId}:{signedString}";
        }

        private ILog CreateLog()
        {
            return LogManager.GetLogger(GetType());
        }

        private class AuthenticationResponse
        {
            [JsonProperty("id")]
            public string Id { get; set; }

            [JsonProperty("accessKey")]
            public string AccessKey { get; set; }
        }

        private class ErrorResponse
        {
            [JsonProperty("code")]
            public int Code { get; set; }

            [JsonProperty("developerMessage")]
            public string DeveloperMessage { get; set; }

            [JsonProperty("message")]
            public string Message { get; set; }
        }

        private const string JSONHeaderFieldValue = "application/json;charset=utf-8";
        /// <summary>
        /// Set by CreateConnection and used as the HMAC key; it is never cleared.
        /// </summary>
        private string authenticationToken;
        /// <summary>
        /// Set by CreateConnection and cleared by CloseConnection; IsAuthenticated checks it, and
        /// it is embedded in the Authorization header.
        /// </summary>
        private string sessionId;
        private ILog log;
    }

    /// <summary>
    /// A message and details pair returned through the ref parameters; the JSON names are lowercase
    /// and the setters are private, so instances are filled only by the constructor.
    /// </summary>
    public class Error
    {
        public Error(string message, string details)
        {
            Details = details;
            Message = message;
        }

        [JsonProperty("details")]
        public string Details { get; private set; }

        [JsonProperty("message")]
        public string Message { get; private set; }
    }
}
