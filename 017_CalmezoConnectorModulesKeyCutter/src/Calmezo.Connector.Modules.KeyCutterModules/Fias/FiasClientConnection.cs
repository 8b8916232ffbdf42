using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Calmezo.Connector.Modularity;
using Calmezo.Connector.Modularity.Fias;

namespace Calmezo.Connector.Modules.KeyCutterModules.Fias
{
    /// <summary>
    /// FIAS client <see cref="KeyCutter"/> connection.
    /// </summary>
    public class FiasClientConnection : KeyCutterConnection
    {
        /// <summary>
        /// Limit for waiting on one expected reply in SendAndReceive, counted across all the
        /// replies it skips.
        /// </summary>
        private static readonly TimeSpan Timeout = 1.Minutes();

        /// <summary>
        /// Creates a new instance of the <see cref="FiasClientConnection"/> class.
        /// </summary>
        /// <param name="uri">Fias server address.</param>
        /// <param name="logger">Key Cutter <see cref="PluginLogger"/>.</param>
        public FiasClientConnection(Uri uri, PluginLogger logger)
            : base(logger)
        {
            this.Uri = uri;
        }

        /// <summary>
        /// Fias server address.
        /// </summary>
        public Uri Uri { get; }

        /// <summary>
        /// Sends message to the specified Fias server.
        /// </summary>
        /// <param name="message">The message to be sent.</param>
        public void SendMessage(FiasKeyRequestMessage message)
        {
            // Exchange order: link start answered by LR, stay alive, key request answered by KA,
            // then link end.
            using (var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
            {
                // Dispose the socket if the standard transceive process time has exceeded or
                // the connector did not receive the requested message.
                socket.ReceiveTimeout = (int)30.Seconds().TotalMilliseconds;

                // PMS ASCII (indicated by 0x on the upper and lower case); PMS is the socket client and
                // connects to the receiving device which is the socket server.
                try
                {
                    var ip = new IPEndPoint(IPAddress.Parse(this.Uri.Host), this.Uri.Port);
                    socket.Connect(ip);

                    try
                    {
                        // The FIAS client starts with LS (“Link Start”) to which the Fidelio Key/Food&Beverage
                        // System has to answer with LR (“Link Record”) signaling that it accepts the FIAS client
                        // to request FIAS transactions.
                        this.SendAndReceive(socket, new FiasLinkStartMessage(), "LR");

                        // FIAS posting and request records are sent to the posting device;
                        // the posted record is sent either from AR (“Account Record”) or RR (“Room Record”).
                        // The transaction record will be signaled to be accepted with PA and the unique
                        // FIAS posting identifier (see chapter 3.7.12.) or rejected with PR and the cause (see above).
                        //
                        // The LS will be followed by an OS (“Stay Alive”) record which has to be answered by the
                        // counterpart with OA (“Acknowledgement of Posting”).
                        // The OS record will be repeated at least once a minute.
                        // If any of the communication partners does not respond as expected, the link will be
                        // terminated and has to be established again by PMS.
                        this.SendAndReceive(socket, new FiasStayAliveMessage(), "");

                        // The key request is answered by the lock software with a KA key answer message.
                        this.SendAndReceive(socket, message, "KA|");

                        // Link end expects no particular text, so the first non-blank reply
                        // completes it.
                        this.SendAndReceive(socket, new FiasLinkEndMessage());
                    }
                    catch (ConnectorException exception)
                    {
                        // Send the Link End message and forward the exception to the interface
                        this.SendAndReceive(socket, new FiasLinkEndMessage());
                        // On a ConnectorException, such as a rejected key answer, link end is
                        // still sent before the exception is passed on.
                        throw exception;
                    }
                }
                catch (SocketException)
                {
                    // Covers connect, send and receive errors, including receive timeouts.
                    throw new ConnectionException(KeyCutterMessages.CannotReachLockSoftwareErrorMessage.Get());
                }
            }
        }

        /// <summary>
        /// Sends one message, then keeps reading until one read contains expectedText. Blank
        /// replies and replies without that text are logged and skipped. An empty expectedText
        /// accepts the first non-blank reply.
        /// </summary>
        private void SendAndReceive(Socket socket, FiasMessage message, string expectedText = "")
        {
            this.LogSentMessage(message.ToString());

            var responseBytes = new byte[1024];
            socket.Send(message.GetValue());

            var stopwatch = Stopwatch.StartNew();
            stopwatch.Start();

            while (true)
            {
                // The elapsed time is checked only between reads. A blocked Receive is bounded by
                // the socket's ReceiveTimeout, so the total wait can pass one minute by up to one
                // receive timeout.
                if (stopwatch.Elapsed >= Timeout)
                {
                    throw new ConnectionException("Response timed out.");
                }

                // Matching works on whatever a single read returns; a reply split across reads is
                // not joined.
                var received = socket.Receive(responseBytes);
                if (received == 0)
                {
                    throw new ConnectionException(KeyCutterMessages.CannotReachLockSoftwareErrorMessage.Get());
                }

                // Only the bytes received by this read are parsed, so leftovers from earlier reads
                // in the buffer are ignored.
                var response = this.ParseResponse(responseBytes.Take(received).ToArray());
                this.Logger.LogInfo("Message received.", new { Message = response });

                if (response.IsEmptyOrWhitespace() || !response.Contains(expectedText))
                {
                    continue;
                }

                // A key request also needs a successful key answer; other messages succeed on the
                // text match alone.
                if (message is FiasKeyRequestMessage)
                {
                    var typedFiasMessage = new TypedFiasMessage(response);
                    if (!typedFiasMessage.IsKeyAnswer)
                    {
                        throw new FiasKeyAnswerInvalidException("Invalid response type. Expected key answer response.");
                    }

                    var keyAnswerMessage = new FiasKeyAnswerMessage(typedFiasMessage.Message);
                    if (!keyAnswerMessage.Successful)
                    {
                        throw new FiasKeyAnswerInvalidException(keyAnswerMessage.Message);
                    }
                }

                break;
            }
        }

        private string ParseResponse(byte[] bytes)
        {
            // STX (2) and ETX (3) bytes are removed wherever they occur before ASCII decoding.
            // Example: 02 'L' 'R' '|' 03 gives "LR|".
            const int endOfMessageTransmission = 3;
            const int startOfMessageTransmission = 2;

            var stripped = bytes
                .Where(b => b != endOfMessageTransmission && b != startOfMessageTransmission)
                .ToArray();

            return System.Text.Encoding.ASCII.GetString(stripped);
        }
    }
}
