// Stand-in for the Calmezo platform: the connector REST API (signIn, commands/getAllActive, commands/update,
// payments/updateState, preauthorizations/updateState, fiscalRecords/addItalianFiscalPrinter) and the
// /ws/connector socket. It serves the commands it is given (a JSON file at the start or POST /stub/commands),
// pushes a Pending event to the connected sockets when it gets new ones, and prints every call it receives.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace Calmezo.Standins
{
    public class PlatformStandin : IDisposable
    {
        static readonly string[] FinalStates = { "Processed", "Error", "Cancelled" };

        readonly HttpServer server;
        readonly object syncRoot = new object();
        readonly List<JObject> commands = new List<JObject>();
        readonly Dictionary<string, string> states = new Dictionary<string, string>();

        public PlatformStandin(int port, string connectorToken, string timeZone = "Europe/Prague")
        {
            ConnectorToken = connectorToken;
            TimeZone = timeZone;
            server = new HttpServer(IPAddress.Loopback, port);
            server.OnPost += (s, e) => Handle(e.Request.Url.AbsolutePath, ReadBody(e.Request.InputStream), e.Response);
            server.AddWebSocketService<ConnectorSocket>("/ws/connector", socket => socket.Platform = this);
        }

        public string ConnectorToken { get; }
        public string TimeZone { get; }
        public string AccessToken { get; private set; }
        public string Address => $"http://127.0.0.1:{server.Port}";

        readonly List<KeyValuePair<string, JObject>> calls = new List<KeyValuePair<string, JObject>>();

        /// <summary>A copy of every call received so far: path and JSON body (socket messages under /ws/connector).</summary>
        public List<KeyValuePair<string, JObject>> Calls
        {
            get { lock (syncRoot) return calls.ToList(); }
        }

        public Action<string> Output { get; set; } = Console.WriteLine;

        public void Start() => server.Start();

        public void Dispose() => server.Stop();

        /// <summary>Ends the session: calls with the issued access token are answered 401 from now on.</summary>
        public void SignOut() => AccessToken = null;

        public void AddCommands(JArray newCommands)
        {
            lock (syncRoot)
            {
                commands.AddRange(newCommands.OfType<JObject>());
            }

            Output($"commands added: {string.Join(", ", newCommands.Select(c => c["Id"]))}");
            server.WebSocketServices["/ws/connector"].Sessions.Broadcast(JsonConvert.SerializeObject(new { Events = new[] { new { State = "Pending" } } }));
        }

        public string StateOf(string commandId)
        {
            lock (syncRoot)
            {
                return states.TryGetValue(commandId, out var state) ? state : null;
            }
        }

        internal void Print(string line) => Output(line);

        void Handle(string path, string body, WebSocketSharp.Net.HttpListenerResponse response)
        {
            var request = body.TrimStart().StartsWith("{") ? JObject.Parse(body) : new JObject();
            lock (syncRoot)
            {
                calls.Add(new KeyValuePair<string, JObject>(path, request));
            }

            var token = (string)request["AccessToken"];
            object answer;
            var status = HttpStatusCode.OK;

            switch (path)
            {
                case "/stub/commands":
                    AddCommands(JArray.Parse(body));
                    answer = new { };
                    break;
                case "/api/connector/v1/app/signIn":
                    if (string.IsNullOrEmpty(ConnectorToken) || token != ConnectorToken)
                    {
                        Output($"signIn refused for token '{token}'");
                        status = HttpStatusCode.Unauthorized;
                        answer = new { Message = "Invalid connector token." };
                        break;
                    }

                    AccessToken = Guid.NewGuid().ToString("N");
                    Output($"signIn: access token {AccessToken}");
                    answer = new { AccessToken, Enterprise = new { Id = "enterprise-1", Name = "Stand-in hotel", TimeZoneIdentifier = TimeZone } };
                    break;
                default:
                    if (AccessToken == null || token != AccessToken)
                    {
                        Output($"{path}: unauthorized token '{token}'");
                        status = HttpStatusCode.Unauthorized;
                        answer = new { Message = "Not signed in." };
                        break;
                    }

                    answer = HandleSignedIn(path, request, ref status);
                    break;
            }

            var data = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(answer));
            response.StatusCode = (int)status;
            response.ContentType = "application/json";
            response.ContentLength64 = data.Length;
            response.OutputStream.Write(data, 0, data.Length);
            response.Close();
        }

        object HandleSignedIn(string path, JObject request, ref HttpStatusCode status)
        {
            switch (path)
            {
                case "/api/connector/v1/commands/getAllActive":
                    lock (syncRoot)
                    {
                        var active = commands.Where(c => !FinalStates.Contains(StateOf((string)c["Id"]))).ToArray();
                        Output($"getAllActive: {active.Length} command(s)");
                        return new { Commands = active };
                    }
                case "/api/connector/v1/commands/update":
                    lock (syncRoot)
                    {
                        states[(string)request["CommandId"]] = (string)request["State"];
                    }

                    Output($"update: {request["CommandId"]} {request["State"]} {request["Notes"]}".TrimEnd());
                    return new { };
                case "/api/connector/v1/payments/updateState":
                case "/api/connector/v1/preauthorizations/updateState":
                case "/api/connector/v1/fiscalRecords/addItalianFiscalPrinter":
                    var copy = (JObject)request.DeepClone();
                    copy.Remove("AccessToken");
                    copy.Remove("ClientToken");
                    Output($"{path.Substring("/api/connector/v1/".Length)}: {copy.ToString(Formatting.None)}");
                    return new { };
                default:
                    status = HttpStatusCode.NotFound;
                    return new { Message = "Unknown path." };
            }
        }

        static string ReadBody(Stream stream)
        {
            using (var reader = new StreamReader(stream, Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }

        class ConnectorSocket : WebSocketBehavior
        {
            public PlatformStandin Platform { get; set; }

            protected override void OnOpen() => Platform.Print("socket connected");

            protected override void OnMessage(MessageEventArgs e)
            {
                var message = JObject.Parse(e.Data);
                lock (Platform.syncRoot) Platform.calls.Add(new KeyValuePair<string, JObject>("/ws/connector", message));
                Platform.Print("socket: " + (string)message["Type"]);
            }
        }
    }
}
