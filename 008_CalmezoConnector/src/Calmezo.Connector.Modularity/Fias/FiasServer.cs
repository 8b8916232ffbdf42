/*
 * Runs a TCP listener for one FIAS client at a time: it accepts a connection, greets it with a
 * stay-alive message and receives messages through a chain of asynchronous callbacks. Accepting a
 * new client closes the previous one, so activeConnection holds the newest client or null.
 * Stay-alive and link-start messages are answered here; non-control messages are queued on the
 * connection for callers that got it from GetConnection and wait in FiasConnection.ReadAnswer.
 * Every step runs through ServerAction, which does nothing after Stop and logs exceptions instead
 * of throwing.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using log4net;

namespace Calmezo.Connector.Modularity.Fias
{
    /// <summary>
    /// Basic Fias server.
    /// </summary>
    public class FiasServer
    {
        /// <summary>
        /// How long GetConnection waits for a client before it throws.
        /// </summary>
        private static readonly TimeSpan ConnectionTimeout = 30.Seconds();
        private static readonly TimeSpan ReceiveTimeout = 1.Minutes();
        private readonly Int32 portNumber;
        private readonly String bindAddress;
        // listener socket 
        private Socket socketListener;
        // active connection
        private FiasConnection activeConnection;
        // on connection is ready async method
        private AsyncCallback connectionReadyCallback;
        // async method to accept connection
        private WaitCallback connectionAcceptCallback;
        // method to call when data arrived into targeting channel
        private AsyncCallback dataReceivedCallback;
        /// <summary>
        /// Set by Stop and checked by ServerAction; it is never cleared, so Start on a stopped
        /// instance does nothing.
        /// </summary>
        private Boolean isStopped;

        /// <summary>
        /// Initializes a new instance of the <see cref="FiasServer" /> class.
        /// </summary>
        /// <param name="port">The port.</param>
        /// <param name="address">The address.</param>
        /// <param name="logger">The logger.</param>
        public FiasServer(Int32 port, String address, ILog logger = null)
        {
            // Created here but only bound and put into listening state by Start.
            this.socketListener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp)
            {
                ReceiveTimeout = (Int32)ReceiveTimeout.TotalMilliseconds
            };

            this.portNumber = port;
            this.bindAddress = address;

            this.connectionReadyCallback = this.ConnectionReadyHandler;
            this.connectionAcceptCallback = this.ConnectionAcceptHandler;
            this.dataReceivedCallback = this.DataReceivedHandler;

            // Without a logger, one named after this type is used.
            this.Log = logger ?? LogManager.GetLogger(this.GetType());
        }

        private ILog Log { get; }

        /// <summary>
        /// Gets the current active connection.
        /// </summary>
        /// <returns></returns>
        public FiasConnection GetConnection()
        {
            // Polls every 100 ms; with no client, about 300 polls pass before the exception after
            // 30 seconds.
            var watch = System.Diagnostics.Stopwatch.StartNew();
            while (this.activeConnection == null)
            {
                if (watch.Elapsed >= ConnectionTimeout)
                {
                    // Thrown straight to the caller, because this method does not go through
                    // ServerAction.
                    throw new ConnectorException("No active connection. Fias client has not established connection.");
                }

                // block thread for 0.1 sec
                Thread.Sleep(100);
            }

            // The returned connection can still be closed afterwards if another client connects
            // and replaces it.
            return this.activeConnection;
        }

        /// <summary>
        /// Starts listening on specific port.
        /// </summary>
        public void Start()
        {
            this.Log.LogInfo("[Fias server] Listening is starting.", new { this.portNumber, this.bindAddress });

            this.ServerAction(() =>
            {
                // IPAddress.Parse needs a literal address; a FormatException here is caught by
                // ServerAction and logged as an unhandled error.
                this.socketListener.Bind(new IPEndPoint(IPAddress.Parse(this.bindAddress), this.portNumber));
                this.socketListener.Listen(100);
                // Starts the accept loop; ConnectionReadyHandler arms the next accept after each
                // client.
                this.socketListener.BeginAccept(this.connectionReadyCallback, null);
            });
        }

        /// <summary>
        /// Stops the server.
        /// </summary>
        public void Stop()
        {
            this.ServerAction(() =>
            {
                // Must run before isStopped is set, since CloseConnection goes through
                // ServerAction and would be skipped afterwards.
                this.CloseConnection();
                this.isStopped = true;

                this.socketListener.IfDefined(l =>
                        {
                            if (l.Connected)
                            {
                                l.Disconnect(true);
                                l.Shutdown(SocketShutdown.Both);
                            }

                            l.Close();
                            l.Dispose();
                        });
            });
        }

        private void ConnectionReadyHandler(IAsyncResult result)
        {
            if (this.socketListener != null)
            {
                // before accept new connection, close previous
                this.CloseConnection();

                this.ServerAction(() =>
                {
                    // If the pending accept completes after Stop, ServerAction skips this body
                    // because isStopped is set.
                    var connectionSocket = this.socketListener.EndAccept(result);

                    this.activeConnection = new FiasConnection(connectionSocket, this.Log);

                    // The receive loop starts on a pool thread, so this callback returns quickly.
                    ThreadPool.QueueUserWorkItem(this.connectionAcceptCallback, this.activeConnection);
                    // Accept is armed again before the greeting is sent, so a failing send does
                    // not stop later clients from connecting.
                    this.socketListener.BeginAccept(this.connectionReadyCallback, null);

                    this.activeConnection.Send(new FiasStayAliveMessage().GetValue());
                });
            }
        }

        private void ConnectionAcceptHandler(Object state)
        {
            this.ServerAction(() =>
            {
                var connection = state as FiasConnection;
                if (connection.Socket.Connected)
                {
                    // A zero-byte receive only signals that data is waiting; FiasConnection.Read
                    // then reads it synchronously into the same buffer.
                    connection.Socket.BeginReceive(connection.Buffer, 0, 0, SocketFlags.None, this.dataReceivedCallback, connection);
                }
            });
        }

        private void DataReceivedHandler(IAsyncResult result)
        {
            this.ServerAction(() =>
            {
                var connection = result.AsyncState as FiasConnection;
                var connectionSocket = connection.Socket;

                connectionSocket.EndReceive(result);

                // A zero-byte receive that completes with nothing available means the peer has
                // closed the connection.
                if (connectionSocket.Available.SafeEquals(0))
                {
                    // communication lost
                    this.CloseConnection();
                    return;
                }

                // Read removes the STX and ETX framing bytes and returns the text of one receive,
                // at most 1024 bytes, skipping blank reads.
                var responseMessage = connection.Read();
                var typeMessage = new TypedFiasMessage(responseMessage);
                this.Log.LogInfo("[Fias server] Message received", new { Message = responseMessage, MessageType = typeMessage.Type.ToString() });

                // LD and LR messages are only logged; every other non-control type, including
                // Unknown, KR and KA, is queued for ReadAnswer.
                if (typeMessage.IsLinkStart || typeMessage.IsStayAlive)
                {
                    // Fias client says hello, we need send answer that we are connected
                    connection.Send(new FiasStayAliveMessage().GetValue());
                }
                else if (!typeMessage.IsControll)
                {
                    // The plugin that sent the request waits for this answer.
                    connection.AddAnswer(responseMessage);
                }

                // Arms the next zero-byte receive; once the socket is disconnected the loop ends
                // here.
                if (connectionSocket.Connected)
                {
                    connectionSocket.BeginReceive(connection.Buffer, 0, 0, SocketFlags.None, this.dataReceivedCallback, connection);
                }
            });
        }

        private void CloseConnection()
        {
            this.ServerAction(() =>
            {
                if (this.activeConnection != null)
                {
                    var connectionSocket = this.activeConnection.Socket;

                    // Shutdown throws on an unconnected socket, so it runs only while the socket
                    // is connected.
                    if (connectionSocket.Connected)
                    {
                        connectionSocket.Shutdown(SocketShutdown.Both);
                    }

                    connectionSocket.Close();
                    // Once this is cleared, GetConnection waits again until the next client
                    // connects.
                    this.activeConnection = null;
                }
            });
        }

        /// <summary>
        /// Swallows every exception: socket, connector and web exceptions are logged as warnings,
        /// anything else as an error with the port; a throw ends the rest of that action's body.
        /// </summary>
        private void ServerAction(Action action)
        {
            try
            {
                if (!this.isStopped)
                {
                    action.Invoke();
                }
            }
            catch (Exception exc)
            {
                var isSocketOrBusinessException = exc is SocketException || exc is ConnectorException || exc is WebException;

                isSocketOrBusinessException
                    .Match(
                    e => this.Log.LogWarning("[Fias server] Error while communication.", new { e }),
                    _ => this.Log.LogError(exc, "[Fias server] Unhandled exception.", new { this.portNumber }));
            }
        }
    }
}
