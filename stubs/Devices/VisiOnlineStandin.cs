// Stand-in for the VisiOnline (Vingcard) REST API: POST sessions gives an id and access key for the user it
// knows; every other call must carry the HMAC-SHA1 signature made with that key ("AWS id:signature" over
// method, Content-MD5, content type, date and path); POST cards?action=encode encodes a card on a known
// encoder; DELETE sessions/{id} ends the session.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Calmezo.Standins
{
    public class VisiOnlineStandin : HttpStandin
    {
        readonly Dictionary<string, string> sessions = new Dictionary<string, string>();

        public VisiOnlineStandin(int port, string username, string password, params string[] encoders) : base(port, "/api/")
        {
            Username = username;
            Password = password;
            Encoders = new HashSet<string>(encoders);
        }

        public string Username { get; }
        public string Password { get; }
        public HashSet<string> Encoders { get; }
        public string ApiUrl => $"http://127.0.0.1:{Port}/api";
        public List<string> Calls { get; } = new List<string>();

        protected override Tuple<int, string, byte[]> Answer(HttpListenerRequest request, string body)
        {
            var call = $"{request.HttpMethod} {request.Url.PathAndQuery}";
            lock (Calls) Calls.Add(call);
            Output($"visionline: {call}");

            var answer = Answer(request, body, out var status);
            return Tuple.Create(status, "application/json", Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(answer)));
        }

        object Answer(HttpListenerRequest request, string body, out int status)
        {
            var path = request.Url.AbsolutePath.Substring("/api/".Length);
            if (request.HttpMethod == "POST" && path == "sessions")
            {
                var credentials = JObject.Parse(body);
                if ((string)credentials["Username"] != Username || (string)credentials["Password"] != Password)
                {
                    return Error(401, "Invalid credentials.", out status);
                }

                var id = Guid.NewGuid().ToString("N");
                lock (sessions) sessions[id] = Convert.ToBase64String(Guid.NewGuid().ToByteArray());
                status = 201;
                return new { id, accessKey = sessions[id] };
            }

            if (!IsSigned(request))
            {
                return Error(401, "Invalid signature.", out status);
            }

            if (request.HttpMethod == "DELETE" && path.StartsWith("sessions/"))
            {
                lock (sessions) sessions.Remove(path.Substring("sessions/".Length));
                status = 200;
                return new { };
            }

            if (request.HttpMethod == "POST" && path == "cards" && request.QueryString["action"] == "encode")
            {
                if (!Encoders.Contains(request.QueryString["encoder"]))
                {
                    return Error(404, $"Encoder {request.QueryString["encoder"]} not found.", out status);
                }

                status = 201;
                // This succeeds at once for any known encoder with no card involved, whereas a
                // real encoding needs a card presented at the encoder.
                return new { id = Guid.NewGuid().ToString("N"), cancelled = false };
            }

            return Error(404, "Unknown resource.", out status);
        }

        bool IsSigned(HttpListenerRequest request)
        {
            var authorization = request.Headers["Authorization"] ?? "";
            var parts = authorization.StartsWith("AWS ") ? authorization.Substring(4).Split(':') : new string[0];
            string key;
            lock (sessions)
            {
                if (parts.Length != 2 || !sessions.TryGetValue(parts[0], out key))
                {
                    return false;
                }
            }

            var stringToSign = $"{request.HttpMethod}\n{request.Headers["Content-MD5"]}\n{request.ContentType}\n{request.Headers["Date"]}\n{request.Url.PathAndQuery}";
            using (var hmac = new HMACSHA1(Encoding.UTF8.GetBytes(key)))
            {
                return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(stringToSign))) == parts[1];
            }
        }

        static object Error(int code, string message, out int status)
        {
            status = code;
            return new { code, message, developerMessage = message };
        }
    }
}
