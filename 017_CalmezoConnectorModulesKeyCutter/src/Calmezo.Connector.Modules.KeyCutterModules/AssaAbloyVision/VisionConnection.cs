/*
 * Issues a key in the Vision lock software over one short-lived TCP connection. It connects to the
 * configured host and port, sends a register message and then a check-in message, and reads and
 * logs one reply after each. Only the check-in reply decides the outcome: a closed connection or
 * an unsuccessful reply becomes a ConnectorException. A SocketException, including a receive that
 * exceeds the two-minute timeout, is rethrown as the cannot-reach-lock-software message.
 */
using System;
using System.Net;
using System.Net.Sockets;
using Calmezo.Connector.Modularity;
using Calmezo.Connector.Modules.KeyCutterModules.AssaAbloyVision.Messages;

namespace Calmezo.Connector.Modules.KeyCutterModules.AssaAbloyVision
{
    /// <summary>
    /// Connection for Assa Abloy Vision software.
    /// </summary>
    public sealed class VisionConnection : KeyCutterConnection
    {
        /// <summary>
        /// Creates a new instance of the <see cref="VisionConnection"/> class.
        /// </summary>
        /// <param name="uri">Vision server address.</param>
        /// <param name="logger">Key Cutter <see cref="PluginLogger"/>.</param>
        public VisionConnection(Uri uri, PluginLogger logger) : base(logger)
        {
            this.Uri = uri;
        }

        private Uri Uri { get; }

        public void IssueKey(RegisterMessage registerMessage, CheckInMessage checkInMessage)
        {
            using (var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
            {
                // Dispose the socket if the standard transceive process time has exceeded or
                // the connector did not receive the requested message.
                socket.ReceiveTimeout = (int)2.Minutes().TotalMilliseconds;

                try
                {
                    // Uri.Host must be a literal IP address, because IPAddress.Parse does not
                    // resolve host names; it throws FormatException instead, and the
                    // SocketException handler below does not catch that.
                    var ip = new IPEndPoint(IPAddress.Parse(this.Uri.Host), this.Uri.Port);
                    byte[] responseBytes = new byte[1024];
                    socket.Connect(ip);

                    socket.Send(registerMessage);
                    this.LogSentMessage(registerMessage.GetStringValue());
                    // The register reply's byte count is not checked, and its result is only
                    // logged, so a failed registration does not stop the check-in.
                    socket.Receive(responseBytes);
                    var registerResponse = new VisionResponse(responseBytes);
                    this.LogReceivedMessage(registerResponse.RawResponse, registerResponse.ResponseCode,
                        registerResponse.IsSuccessful);

                    socket.Send(checkInMessage);
                    this.LogSentMessage(checkInMessage.GetStringValue());
                    // Receive returns 0 when the peer has closed the connection, so no check-in
                    // reply will come.
                    if (socket.Receive(responseBytes) == 0)
                    {
                        throw new ConnectorException(KeyCutterMessages.CannotReachLockSoftwareErrorMessage.Get());
                    }
                    var checkInResponse = new VisionResponse(responseBytes);
                    this.LogReceivedMessage(checkInResponse.RawResponse, checkInResponse.ResponseCode,
                        checkInResponse.IsSuccessful);

                    if (!checkInResponse.IsSuccessful)
                    {
                        throw new ConnectorException(checkInResponse.Response);
                    }
                }
                catch (SocketException)
                {
                    // Connect failures, send errors and receive timeouts all surface as the same
                    // cannot-reach message.
                    throw new ConnectorException(KeyCutterMessages.CannotReachLockSoftwareErrorMessage.Get());
                }
            }
        }
    }
}
