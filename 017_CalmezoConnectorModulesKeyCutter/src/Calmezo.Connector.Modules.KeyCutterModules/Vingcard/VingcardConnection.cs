/*
 * Talks to a JSON HTTP API through signed requests. CreateConnection posts the username and
 * password unsigned to "sessions" and keeps the returned access key and id. After that,
 * SendRequest, which ExecuteCommand and CloseConnection both use, refuses to run without the key.
 * It builds each request with Date and Content-MD5 headers, signs it with HMAC-SHA1 keyed by the
 * access key, and turns 4xx and 5xx replies into a VingcardError. The public calls report failure
 * by returning false and setting the ref error.
 */
using Newtonsoft.Json;
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using log4net;

namespace Calmezo.Connector.Modules.KeyCutterModules.Vingcard
{
    public class VingcardConnection
    {
        private const string JSONHeaderFieldValue = "application/json;charset=utf-8";
        private string authenticationToken;
        private string password;
        private string username;
        private string sessionId;

        private ILog log;

        /// <summary>
        /// Appends a trailing slash so that endpoints join directly: a base of "…/api" becomes
        /// "…/api/", and the endpoint "sessions" then gives "…/api/sessions".
        /// </summary>
        public VingcardConnection(string apiBaseUrlString, string username, string password)
        {
            if(StringExtensions.IsEmptyOrWhitespace(apiBaseUrlString)) { throw new ArgumentException("Api url must be filled up.", nameof(apiBaseUrlString)); }
            var apiBaseUrlStringNormalized = apiBaseUrlString;
            if (!apiBaseUrlStringNormalized.EndsWith("/")) { apiBaseUrlStringNormalized += "/"; }
            ApiBaseUrlString = apiBaseUrlStringNormalized;
            this.username = username;
            this.password = password;
        }

        public string ApiBaseUrlString { get; }
        public ILog Log => log.IfDefined(l => l,() => log = CreateLog());
        public bool IsAuthenticated => sessionId != null;

        /// <summary>
        /// Sent unsigned, since no access key exists yet. On success it stores the access key,
        /// later used as the HMAC key, and the session id placed in each Authorization header. Both
        /// fields must be present, or nothing is stored.
        /// </summary>
        public bool CreateConnection(ref VingcardError error)
        {
            var authenticationDetailsObject =
                new
                {
                    username, password
                };
            var response = SendRequest("sessions", authenticationDetailsObject, ref error, signRequest: false);
            if (response.IsEmpty()) { return false; }
            var authenticationResponse = JsonConvert.DeserializeObject<VingcardAuthenticationResponse>(response);
            if (authenticationResponse == null) { error = CreateDeserializationError(response); return false; }
            if (authenticationResponse.AccessKey == null || authenticationResponse.Id == null)
            {
                error = new VingcardError(
                    "Response doesn't contain a required field.", response);
                return false;
            }

            authenticationToken = authenticationResponse.AccessKey;
            sessionId = authenticationResponse.Id;
            return true;
        }

        public bool CloseConnection(ref VingcardError error)
        {
            // Signed DELETE of the current session; sessionId is cleared only when the server's
            // reply is not an error.
            var response = SendRequest($"sessions/{sessionId}", null, ref error, method:"DELETE");
            if (response == null) { return false; }
            sessionId = null;
            return true;
        }

        /// <summary>
        /// Posts the command's dictionary as a signed JSON body to its endpoint. A reply that the
        /// command cannot deserialize becomes an error carrying the raw reply.
        /// </summary>
        public bool ExecuteCommand<T>(VisiOnlineCommand<T> command, ref VingcardError error)
        {
            var response = SendRequest(command.Endpoint, command.CreateRequestDictionary(), ref error);
            if (response == null) { return false; }
            var commandResponseDeserialized = command.DeserializeResponse(response);
            if (commandResponseDeserialized == false) { error = new VingcardError("Failed to deserialize response.", response); return false; }
            return true;
        }

        private void AddDateFieldToRequest(HttpWebRequest request)
        {
            request.Date = DateTime.UtcNow.ToUniversalTime();
        }
        
        private void AddMD5FieldToRequest(HttpWebRequest request, string content)
        {
            // The hash covers the UTF-8 bytes of the body, so an empty body still gets the MD5 of
            // zero bytes in the header.
            var md5DigestBase64 = CalculateMD5Hash(content);
            var md5DigestBase64String = Convert.ToBase64String(md5DigestBase64);
            request.Headers["Content-MD5"] = md5DigestBase64String;
        }

        private byte[] CalculateMD5Hash(string input)
        {
            using (var md5 = MD5.Create())
            {
                var inputBytes = Encoding.UTF8.GetBytes(input);
                return md5.ComputeHash(inputBytes);
            }
        }

        private VingcardError CreateDeserializationError(string responseString) => new VingcardError("Failed deserializing JSON response.", responseString);
        private VingcardError CreateErrorFromResponse(string responseString)
        {
            // 4xx bodies are parsed as the API's error shape: Message becomes the error message,
            // and "Code: DeveloperMessage" becomes its details.
            var errorResponseObject = JsonConvert.DeserializeObject<VingcardErrorResponse>(responseString);
            if(errorResponseObject == null) { return CreateDeserializationError(responseString); }
            return new VingcardError(errorResponseObject.Message, $"{errorResponseObject.Code}: {errorResponseObject.DeveloperMessage}");
        }

        private HttpWebRequest CreateRequest(string urlString, string method, string bodyString)
        {
            Log.Info($"Creating request for URL: '{urlString}'");
            var request = WebRequest.CreateHttp(urlString);
            request.Method = method;
            // Keep-alive and Expect: 100-continue are turned off, so each request uses its own
            // connection and sends its body without waiting for an interim reply.
            request.KeepAlive = false;
            request.ServicePoint.Expect100Continue = false;
            request.ServicePoint.MaxIdleTime = 2000;

            // Content-Type and length are set only for a non-empty body, which also leaves
            // ContentType null in the signed string. ContentLength counts UTF-8 bytes, matching
            // what the StreamWriter in GetResponseForRequest writes.
            if (bodyString.Length > 0)
            {
                request.ContentType = JSONHeaderFieldValue;
                request.ContentLength = Encoding.UTF8.GetByteCount(bodyString);
            }
            // Date and Content-MD5 must be set here, because SignRequest reads both back from the
            // request.
            AddDateFieldToRequest(request);
            AddMD5FieldToRequest(request, bodyString);
            return request;
        }

        private VingcardError CreateServerError(HttpStatusCode statusCode, string responseString) =>
            new VingcardError($"Server error {statusCode.ToString()}", responseString);

        /// <summary>
        /// The body must be written before GetResponse is called. A WebException that carries a
        /// response, as with 4xx and 5xx statuses, yields that response so PreprocessResponse can
        /// map its status; other exceptions propagate to the caller.
        /// </summary>
        private HttpWebResponse GetResponseForRequest(HttpWebRequest request, string bodyString)
        {
            if (bodyString.Length > 0)
            {
                using (var writer = new StreamWriter(request.GetRequestStream()))
                {
                    writer.Write(bodyString);
                }
            }

            try
            {
                return (HttpWebResponse)request.GetResponse();
            }
            catch (WebException exception) when (exception.Response != null)
            {
                return (HttpWebResponse)exception.Response;
            }
        }

        private string PreprocessResponse(HttpWebResponse response, string responseString, ref VingcardError error)
        {
            // A status of 500 or above gives a generic server error with the raw body, 400–499 is
            // parsed as the API's error body, and anything lower returns the body unchanged.
            if ((int) response.StatusCode >= 500)
            {
                error = CreateServerError(response.StatusCode, responseString);
                return null;
            }
            else if ((int)response.StatusCode >= 400)
            {
                error = CreateErrorFromResponse(responseString);
                return null;
            }
            return responseString;
        }

        private string SendRequest(string endpoint, object body, ref VingcardError error, string method = "POST", bool signRequest = true)
        {
            Log.Info($"Sending request to entpoint: '{endpoint}'");
            // Every call except the login in CreateConnection is signed, and it fails here until
            // CreateConnection has stored an access key.
            if (signRequest && authenticationToken == null) { error = new VingcardError("This VisiOnline connection is not authenticated.", $"Trying to send {method} request to endpoint {endpoint}."); return null; }
            var urlString = ApiBaseUrlString + endpoint;
            // A null body, as in CloseConnection, becomes an empty string, giving a request with
            // no Content-Type and no body.
            var bodyString = body.IfDefined(b => JsonConvert.SerializeObject(b)) ?? string.Empty;
            var request = CreateRequest(urlString, method, bodyString);
            if(signRequest)
            {
                SignRequest(request, method, urlString);
            }
            var response = GetResponseForRequest(request, bodyString);
            if(response == null) { error = new VingcardError("Connection could not be established.", "The server could not be found."); return null; }
            using (var responseStreamReader = new StreamReader(response.GetResponseStream()))
                using (response)
                {
                    var responseString = responseStreamReader.ReadToEnd();
                    return PreprocessResponse(response, responseString, ref error);
                }
        }

        /// <summary>
        /// Signs the method, Content-MD5, Content-Type (empty when unset), the RFC 1123 date and
        /// the URL path with query, one per line. With a base of "…/api", a bodyless DELETE signs
        /// "DELETE\n&lt;md5&gt;\n\n&lt;date&gt;\n/api/sessions/&lt;id&gt;". The server must rebuild
        /// the same string, so the order and the empty lines matter.
        /// </summary>
        private void SignRequest(HttpWebRequest request, string method, string urlString)
        {
            var date = request.Date.ToUniversalTime().ToString("r");
            var contentMD5 = request.Headers["Content-MD5"];

            var stringToSign = method + "\n" + contentMD5 + "\n";
            if (request.ContentType != null)
            {
                stringToSign += request.ContentType;
            }
            stringToSign += $"\n{date}\n";

            Uri url = new Uri(urlString);
            stringToSign += url.PathAndQuery;

            Log.Debug($"Signing string {stringToSign}");
            var signature = "";
            using (HMACSHA1 hmac = new HMACSHA1(Encoding.UTF8.GetBytes(authenticationToken)))
            {
                byte[] dataBytes = Encoding.UTF8.GetBytes(stringToSign);
                byte[] hmacBytes = hmac.ComputeHash(dataBytes);

                signature = Convert.ToBase64String(hmacBytes);
            }
            Log.Debug($"Signed string: {signature}");

            // The header carries the session id and the Base64 HMAC-SHA1 of that string, after the
            // literal "AWS " prefix.
            request.Headers["Authorization"] = $"AWS {sessionId}:{signature}";
        }

        private ILog CreateLog() => LogManager.GetLogger(GetType());
    }
}
