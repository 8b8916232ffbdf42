/*
 * Keeps one WebSocket connection to the platform's connector endpoint and turns its callbacks into
 * the Connected, Disconnected, MessageReceived and ErrorOccured events. Connect builds a socket
 * that carries the tokens in its URL and cookies, subscribes to it and opens it. Disconnect
 * unsubscribes the socket, closes it and drops it. The client field, guarded by syncRoot, marks
 * the current socket, and every callback first checks that its sender is that socket, so late
 * callbacks from a replaced socket are ignored and detached. IsConnected changes on open and close
 * callbacks or in Disconnect, and every assignment raises the matching event.
 */
using Calmezo.Connector.Linq;
using Calmezo.Connector.ServerApi.V1.Result;
using Newtonsoft.Json;
using System;
using System.Diagnostics;


using WebSocket = WebSocketSharp.WebSocket;
using CloseEventArgs = WebSocketSharp.CloseEventArgs;
using ErrorEventArgs = WebSocketSharp.ErrorEventArgs;
using MessageEventArgs = WebSocketSharp.MessageEventArgs;
using System.IO;
using System.Net;

namespace Calmezo.Connector.ServerApi.V1
{
    public sealed class SocketApiClient
    {
        /// <summary>
        /// Guards the client field and the create-and-connect and close-and-clear sequences.
        /// </summary>
        readonly object syncRoot = new object();
        static readonly string DefaultPlatformAddress = "wss://playground.platform.example";
        static readonly string WsPath = "/ws/connector";
        /// <summary>
        /// The entry assembly's name is read once for the type and is sent in every ping.
        /// </summary>
        static readonly string AssemblyFullName = System.Reflection.Assembly.GetEntryAssembly().FullName;

        bool isConnected;
        WebSocket client;

        public string PlatformAddress { get; set; }
        public string AccessToken { get; set; }
        public string ClientToken { get; set; }

        public event EventHandler Connected;
        public event EventHandler Disconnected;
        public event EventHandler<ValueEventArgs<WsResult>> MessageReceived;
        public event EventHandler<ExceptionEventArgs> ErrorOccured;

        public log4net.ILog Log => log4net.LogManager.GetLogger(GetType());

        public bool IsConnected
        {
            get { return isConnected; }

            // Every assignment raises Connected or Disconnected, even when the value is unchanged,
            // which is why Disconnect checks the value before clearing it.
            private set
            {
                isConnected = value;

                isConnected.Match(t => OnConnected(EventArgs.Empty),
                                  f => OnDisconnected(EventArgs.Empty));
            }
        }

        public void Reconnect()
        {
            // Disconnect runs first, so that Connect sees IsConnected as false and builds a new
            // socket.
            Disconnect();
            Connect();
        }

        public void Connect()
        {
            if(!IsConnected)
            {
                lock(syncRoot)
                {
                    // This second check, inside the lock, stops two callers that both passed the
                    // outer check from each creating a socket.
                    if(!IsConnected)
                    {
                        client = new WebSocket(GetWebSocketUrl());
                        // A token is also set as a cookie, besides travelling in the query string,
                        // only when IfDefined accepts it.
                        AccessToken.IfDefined(t => client.SetCookie(new WebSocketSharp.Net.Cookie("AccessToken", t)));
                        ClientToken.IfDefined(t => client.SetCookie(new WebSocketSharp.Net.Cookie("ClientToken", t)));

                        // For secure (wss) URLs, only TLS 1.1 and 1.2 are enabled.
                        if (client.IsSecure) client.SslConfiguration.EnabledSslProtocols = System.Security.Authentication.SslProtocols.Tls11 | System.Security.Authentication.SslProtocols.Tls12;

                        // Handlers are attached before Connect, so the open callback of this
                        // socket reaches Client_OnOpen.
                        SubscribeClient(client);
                        client.Connect();
                    }
                }
            }
        }

        public void Disconnect()
        {
            lock(syncRoot)
            {
                // Unsubscribing before Close keeps this socket's close callback away from
                // Client_OnClose, so Disconnected is raised below instead, and only if the client
                // was connected.
                client.IfDefined(c =>
                    {
                        UnsubscribeClient(client);
                        client.Close();
                        client = null;
                    });

                if(IsConnected)
                {
                    IsConnected = false;
                }
            }
        }

        public bool TryPing()
        {
            Exception ex;

            return TryPing(out ex);
        }

        /// <summary>
        /// Any failure, including a null client before the first Connect, is caught, reported
        /// through ErrorOccured and returned as false with the exception.
        /// </summary>
        public bool TryPing(out Exception thrownException)
        {
            thrownException = null;

            try
            {
                // A status message describing the host process, serialized to JSON and sent as a
                // text frame.
                var ping = new
                {
                    Type = "Ping",
                    AssemblyFullName = AssemblyFullName,
                    OSVersion = Environment.OSVersion.ToString(),
                    NETVersion = Environment.Version.ToString(),
                    Is64BitOperatingSystem = Environment.Is64BitOperatingSystem,
                };

                Log.LogInfo("Ping", ping);
                client.Send(JsonConvert.SerializeObject(ping));
            }
            catch(Exception ex)
            {
                thrownException = ex;

                OnErrorOccured(new ExceptionEventArgs(ex));

                return false;
            }

            return true;
        }

        #region Events
        void SubscribeClient(WebSocket subject)
        {
            subject.OnOpen += Client_OnOpen;
            subject.OnClose += Client_OnClose;
            subject.OnError += Client_OnError;
            subject.OnMessage += Client_OnMessage;
        }

        void UnsubscribeClient(WebSocket subject)
        {
            subject.OnOpen -= Client_OnOpen;
            subject.OnClose -= Client_OnClose;
            subject.OnError -= Client_OnError;
            subject.OnMessage -= Client_OnMessage;
        }

        /// <summary>
        /// Returns true only for the current socket. A callback from any other socket detaches all
        /// four handlers from it, so that socket raises no more events here.
        /// </summary>
        bool EnsureClientValidity(object sender)
        {
            WebSocket senderSocket = sender as WebSocket;

            if(senderSocket == null)
                return false;

            lock(syncRoot)
            {
                if(client == senderSocket)
                    return true;
            }

            // This runs outside the lock because it only touches the stale socket, not the client
            // field.
            UnsubscribeClient(senderSocket);

            return false;
        }

        void Client_OnMessage(object sender, MessageEventArgs e)
        {
            if(EnsureClientValidity(sender))
            {
                // ParseWsResult returns null for empty or whitespace text, and subscribers then
                // get args wrapping null.
                var message = ParseWsResult(e.Data);

                ValueEventArgs<WsResult> args = new ValueEventArgs<WsResult>(message);

                OnMessageReceived(args);
            }
        }

        void Client_OnError(object sender, ErrorEventArgs args)
        {
            if(EnsureClientValidity(sender))
            {
                // The trimmed exception message and the socket's error message are joined with '-'
                // by MkString.
                var errorMessage = new[]
                    {
                        args.Exception.IfDefined(e => e.Message.Trim()),
                        args.Message.IfDefined(m => m.Trim())
                    }
                    .MkString("-", trimItems: true);

                // When there is an exception, it becomes the inner exception. Without one,
                // FirstNonEmpty supplies the fallback text if the joined message is empty.
                var ex = args.Exception.IfDefined(e => new ApplicationException(errorMessage, e),
                                                  () => new ApplicationException(errorMessage.FirstNonEmpty("Unkown error in SocketApiClient")));

                OnErrorOccured(new ExceptionEventArgs(ex));
            }
        }

        void Client_OnClose(object sender, CloseEventArgs e)
        {
            if(EnsureClientValidity(sender))
            {
                Debug.WriteLine($"Subject_OnClose(Code: {e.Code}, WasClean: {e.WasClean}, Reason: {e.Reason})");

                // Setting this raises Disconnected for a close that was not started by Disconnect.
                IsConnected = false;
            }
        }

        void Client_OnOpen(object sender, EventArgs e)
        {
            if(EnsureClientValidity(sender))
            {
                IsConnected = true;
            }
        }
        #endregion

        #region Logic
        string GetNormalizedPlatformAddress()
        {
            var address = PlatformAddress;

            if(address.IsEmptyOrWhitespace())
            {
                address = DefaultPlatformAddress;
            }

            // Same normalization as the REST client: the address is trimmed and trailing slashes
            // are removed before the path is appended.
            return address.Trimmed().RemoveTrailingChars('/');
        }

        string GetWebSocketUrl()
        {
            var baseUrl = GetNormalizedPlatformAddress();

            // Gives base + "/ws/connector?AccessToken=…&ClientToken=…", so the tokens travel in
            // the query as well as in cookies.
            return baseUrl + WsPath + "?AccessToken=" + AccessToken + "&ClientToken=" + ClientToken;
        }

        void OnConnected(EventArgs args)
        {
            Connected.IfDefined(c => c.Invoke(this, args));
        }

        void OnDisconnected(EventArgs args)
        {
            Disconnected.IfDefined(d => d.Invoke(this, args));
        }

        void OnMessageReceived(ValueEventArgs<WsResult> args)
        {
            MessageReceived.IfDefined(m => m.Invoke(this, args));
        }

        void OnErrorOccured(ExceptionEventArgs args)
        {
            ErrorOccured.IfDefined(e => e.Invoke(this, args));
        }

        /// <summary>
        /// Invalid JSON does not throw; it yields an empty WsResult. In every non-empty case,
        /// Message is then overwritten with the raw text, so subscribers get the original frame.
        /// </summary>
        WsResult ParseWsResult(string source)
        {
            if(source.IsEmptyOrWhitespace())
                return null;

            WsResult wsResult = null;

            try
            {
                JsonSerializer serializer = JsonSerializer.Create();

                using(StringReader sr = new StringReader(source))
                using(JsonTextReader jsonReader = new JsonTextReader(sr))
                {
                    wsResult = serializer.Deserialize<WsResult>(jsonReader);
                }
            }
            catch
            {
                wsResult = new WsResult();
            }

            wsResult.Message = source;

            return wsResult;
        }
        #endregion
    }
}
