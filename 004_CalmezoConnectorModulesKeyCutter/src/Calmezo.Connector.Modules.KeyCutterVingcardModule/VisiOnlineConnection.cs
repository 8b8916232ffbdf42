/*
 * Talks to a session-based JSON HTTP API. CreateConnection sends the username and password
 * unsigned to the sessions endpoint and keeps the returned access key and session id. Later
 * requests are signed by default with an HMAC-SHA1 over the method, Content-MD5, content type,
 * date and path. Each request passes through SendRequest in this order: CreateRequest,
 * SignRequest, GetResponseForRequest, then PreprocessResponse. Failures are reported as a false or
 * null result plus the ref Error, and HTTP error statuses do not throw.
 */
using log4net;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Calmezo.Connector.Modules.KeyCutterVingcardModule
{
    public class VisiOnlineConnection
    {
        #region Constants

        /// <summary>
        /// Sent as Content-Type only when there is a body; it then also becomes part of the string
        /// that SignRequest signs.
        /// </summary>
        private const string JSONHeaderFieldValue = "application/json;charset=utf-8";

        #endregion

        #region Instance

        /// <summary>
        /// Access key from a successful CreateConnection, used as the HMAC key; while it is null,
        /// SendRequest rejects every signed request.
        /// </summary>
        private string authenticationToken;

        private string password;

        /// <summary>
        /// Session id, placed in the Authorization header and in the DELETE path; being non-null is
        /// what IsAuthenticated reports.
        /// </summary>
        private string sessionId;

        private ILog log;

        #endregion

        #region Constructors

        public VisiOnlineConnection(string apiBaseUrlString, string username, string password)
        {
            if (String.IsNullOrWhiteSpace(apiBaseUrlString))
            {
                throw new ArgumentException("Api url must be filled up.", "apiBaseUrlString");
            }

            // Endpoints are appended directly to the base, so the base is normalised to end in a
            // slash: "api" becomes "api/", and endpoint "sessions" then gives "api/sessions".
            string formattedApiBaseUrlString = apiBaseUrlString;
            if (!formattedApiBaseUrlString.EndsWith("/"))
            {
                formattedApiBaseUrlString += "/";
            }

            ApiBaseUrlString = formattedApiBaseUrlString;

            Username = username;
            this.password = password;
        }

        #endregion

        #region Properties

        public string ApiBaseUrlString { get; private set; }

        public ILog Log
        {
            get
            {
                // Created on first use and cached for later calls.
                return log ?? (log = CreateLog());
            }
        }

        public bool IsAuthenticated
        {
            get
            {
                return sessionId != null;
            }
        }

        public string Username { get; private set; }

        #endregion

        #region Indexers

        #endregion

        #region Public Methods

        /// <summary>
        /// Opens a session; on success both the token and the session id are set, and each is
        /// needed by every signed request that follows.
        /// </summary>
        public bool CreateConnection(ref Error error)
        {
            // Sent unsigned, since no access key exists yet to sign with.
            string response = SendRequest("sessions", new { Username, Password = password }, ref error, "POST", false);
            if (response == null)
            {
                return false;
            }

            AuthenticationResponse authResponse = JsonConvert.DeserializeObject<AuthenticationResponse>(response);
            if (authResponse == null)
            {
                error = CreateDeserializationError(response);
                return false;
            }

            // Both fields are required: the key signs requests and the id identifies the session,
            // so a reply missing either leaves the connection unauthenticated.
            if (authResponse.AccessKey == null || authResponse.Id == null)
            {
                error = new Error("Response doesn't contain a required field.", response);
                return false;
            }

            authenticationToken = authResponse.AccessKey;
            sessionId = authResponse.Id;

            return true;
        }

        public bool CloseConnection(ref Error error)
        {
            // Signed DELETE of the current session; the session id forms part of the path.
            string response = SendRequest("sessions/" + sessionId, null, ref error, "DELETE", true);

            if (response == null)
            {
                return false;
            }

            // Only sessionId is cleared, so IsAuthenticated becomes false while
            // authenticationToken keeps its value.
            sessionId = null;

            return true;
        }

        public bool ExecuteCommand<T>(VisiOnlineCommand<T> command, ref Error error)
        {
            // Uses SendRequest's defaults, a signed POST, so CreateConnection must have succeeded
            // first.
            string response = SendRequest(command.Endpoint, command.CreateRequestDictionary(), ref error);
            if (response == null)
            {
                return false;
            }

            if (!command.DeserializeResponse(response))
            {
                error = new Error("Failed to deserialize response.", response);
                return false;
            }

            return true;
        }

        #endregion

        #region Other Methods

        private void AddDateFieldToRequest(HttpWebRequest request)
        {
            // SignRequest reads this value back, so the date that is sent and the date that is
            // signed are the same instant.
            request.Date = DateTime.UtcNow.ToUniversalTime();
        }

        /// <summary>
        /// The hash covers the UTF-8 bytes of the body; an empty body still gets the hash of zero
        /// bytes, and that value is also signed.
        /// </summary>
        private void AddMD5FieldToRequest(HttpWebRequest request, string content)
        {
            byte[] md5Hash = CalculateMD5Hash(content);
            string md5Base64Encoded = Convert.ToBase64String(md5Hash);
            request.Headers["Content-MD5"] = md5Base64Encoded;
        }

        private string BytesToString(byte[] bytes)
        {
            StringBuilder builder = new StringBuilder();
            for (int i = 0; i < bytes.Length; i++)
            {
                builder.Append(bytes[i].ToString("x2"));
            }
            return builder.ToString();
        }

        private byte[] CalculateMD5Hash(string input)
        {
            using (MD5 md5 = MD5.Create())
            {
                byte[] inputBytes = Encoding.UTF8.GetBytes(input);
                return md5.ComputeHash(inputBytes);
            }
        }

        private Error CreateDeserializationError(string responseString)
        {
            return new Error("Failed deserializing JSON response.", responseString);
        }

        private Error CreateErrorFromResponse(string responseString)
        {
            // An empty body deserializes to null and is reported as a deserialization error;
            // otherwise the code and developer message are joined as "code: developerMessage".
            ErrorResponse response = JsonConvert.DeserializeObject<ErrorResponse>(responseString);
            if (response == null)
            {
                return CreateDeserializationError(responseString);
            }
            else
            {
                return new Error(response.Message, string.Format("{0}: {1}", response.Code, response.DeveloperMessage));
            }
        }

        private HttpWebRequest CreateRequest(string urlString, string method, string bodyString)
        {
            Log.Info($"Creating request for URL: '{urlString}'");
            HttpWebRequest request = WebRequest.CreateHttp(urlString);
            request.Method = method;
            request.KeepAlive = false;
            // With Expect100Continue off, the body is sent straight away instead of first waiting
            // for a 100 Continue reply.
            request.ServicePoint.Expect100Continue = false;
            request.ServicePoint.MaxIdleTime = 2000;

            if (bodyString.Length > 0)
            {
                request.ContentType = JSONHeaderFieldValue;
                // Counts BOM-less UTF-8 bytes, which matches what StreamWriter's default encoding
                // writes in GetResponseForRequest.
                request.ContentLength = new UTF8Encoding(false).GetByteCount(bodyString);
            }

            // Date and Content-MD5 are set here because SignRequest reads both; signing must
            // therefore come after CreateRequest.
            AddDateFieldToRequest(request);
            AddMD5FieldToRequest(request, bodyString);
            return request;
        }

        private Error CreateServerError(HttpStatusCode statusCode, string responseString)
        {
            return new Error("Server error " + statusCode.ToString(), responseString);
        }

        private HttpWebResponse GetResponseForRequest(HttpWebRequest request, string bodyString)
        {
            // The body is written only after signing, because headers can no longer change once
            // the request stream is open.
            if (bodyString.Length > 0)
            {
                using (StreamWriter streamWriter = new StreamWriter(request.GetRequestStream()))
                {
                    streamWriter.Write(bodyString);
                }
            }

            try
            {
                return (HttpWebResponse)request.GetResponse();
            }
            catch (WebException e) when (e.Response != null)
            {
                return (HttpWebResponse)e.Response;
            }
        }

        private string PreprocessResponse(HttpWebResponse response, string responseString, ref Error error)
        {
            // For example, 503 gives a server error, 404 gives an error parsed from the body, and
            // 200 or any status below 400 returns the body unchanged.
            if ((int)response.StatusCode >= 500)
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

        private string SendRequest(string endpoint, object body, ref Error error, string method = "POST", bool signRequest = true)
        {
            Log.Info($"Sending request to entpoint: '{endpoint}'");
            // Checks the token rather than sessionId, so the check still passes after
            // CloseConnection.
            if (signRequest && authenticationToken == null)
            {
                error = new Error("This VisiOnline connection is not authenticated.",
                                  string.Format("Trying to send {0} request to endpoint {1}.", method, endpoint));
                return null;
            }

            string apiUrlString = ApiBaseUrlString + endpoint;
            string bodyString = "";
            if (body != null)
            {
                bodyString = JsonConvert.SerializeObject(body);
            }

            HttpWebRequest request = CreateRequest(apiUrlString, method, bodyString);
            if (signRequest)
            {
                SignRequest(request, method, apiUrlString);
            }

            HttpWebResponse response = GetResponseForRequest(request, bodyString);
            if (response == null)
            {
                error = new Error("Connection could not be established.", "The server could not be found.");
                return null;
            }

            // Disposes both the reader and the response once the body has been read.
            using (StreamReader streamReader = new StreamReader(response.GetResponseStream()))
            {
                using (response)
                {
                    string responseString = streamReader.ReadToEnd();
                    return PreprocessResponse(response, responseString, ref error);
                }
            }
        }

        private void SignRequest(HttpWebRequest request, string method, string urlString)
        {
            // Formatted as RFC 1123 ("r"), the same format in which HttpWebRequest sends the Date
            // header.
            string requestDate = request.Date.ToUniversalTime().ToString("r");
            string contentMD5 = request.Headers["Content-MD5"];

            // Fields are joined with newlines, for example
            // "POST\n<md5>\napplication/json;charset=utf-8\n<date>\n/api/sessions/x"; when there
            // is no body, the content type line is empty.
            string stringToSign = method + "\n" + contentMD5 + "\n";
            if (request.ContentType != null)
            {
                stringToSign += request.ContentType;
            }

            stringToSign = stringToSign + "\n" + requestDate + "\n";

            Uri uri = new Uri(urlString);
            // Only the path and query are signed, not the scheme or host, so a base URL with a
            // path prefix includes that prefix here.
            stringToSign += uri.PathAndQuery;

            Log.Debug("Signing string '" + stringToSign);

            string signedStr = "";
            using (HMACSHA1 hmac = new HMACSHA1(Encoding.UTF8.GetBytes(authenticationToken)))
            {
                byte[] hashValue = hmac.ComputeHash(Encoding.UTF8.GetBytes(stringToSign));

                // Convert it to base64string...
                signedStr = Convert.ToBase64String(hashValue);
            }

            Log.Debug("Signed string: '" + signedStr);

            // The header carries the session id and the base64 signature, separated by a colon.
            request.Headers["Authorization"] = string.Format("AWS {0}:{1}", sessionId, signedStr);
        }

        private ILog CreateLog()
        {
            return LogManager.GetLogger(GetType());
        }

        /// <summary>
        /// Shape of the reply to session creation; CreateConnection uses id and accessKey.
        /// </summary>
        private class AuthenticationResponse
        {
            #region Properties

            [JsonProperty("id")]
            public string Id { get; set; }

            [JsonProperty("accessKey")]
            public string AccessKey { get; set; }

            #endregion
        }

        /// <summary>
        /// Shape of a 4xx error body; CreateErrorFromResponse combines its fields into an Error.
        /// </summary>
        private class ErrorResponse
        {
            #region Properties

            [JsonProperty("code")]
            public int Code { get; set; }

            [JsonProperty("developerMessage")]
            public string DeveloperMessage { get; set; }

            [JsonProperty("message")]
            public string Message { get; set; }

            #endregion
        }

        #endregion
    }
}
