/*
 * Sends one Onity message per call over a new IPv4 TCP connection to the host and port in Uri. It
 * then reads until a non-empty response arrives, returning on success and throwing
 * ConnectionException otherwise. The socket is disposed after each call, so no connection state is
 * kept between calls.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace Calmezo.Connector.Modules.KeyCutterModules.Onity
{
    public class Connection
    {
        public Connection(Uri uri) 
        {
            Uri = uri;
        }
        
        public Uri Uri { get; }

        public void SendMessage(OnityMessage message)
        {
            using(var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
            {
                // Receive blocks for at most this many milliseconds; on expiry the SocketException
                // it raises becomes a ConnectionException in the catch below.
                socket.ReceiveTimeout = (int) 2.Minutes().TotalMilliseconds;

                try
                {
                    // The host is parsed as an IP address, not resolved, so Uri must hold a
                    // literal address.
                    var remoteEP = new IPEndPoint(IPAddress.Parse(Uri.Host), Uri.Port);
                    socket.Connect(remoteEP);
                    socket.Send(message.GetValue());

                    var receivingBytes = new byte[1024];

                    while(true)
                    {
                        // Zero bytes means the peer closed the connection before any usable
                        // response arrived.
                        if (socket.Receive(receivingBytes) == 0)
                            throw new ConnectionException(KeyCutterMessages.CannotReachLockSoftwareErrorMessage.Get());

                        // The whole 1024-byte buffer is handed to OnityResponse on each read; an
                        // empty response makes the loop read again.
                        var response = new OnityResponse(receivingBytes);
                        if (!response.IsEmpty)
                        {
                            if (response.IsSuccessful)
                                break;

                            throw new ConnectionException(response.Response);
                        }
                    }
                }
                catch (SocketException)
                {
                    // Connect, send and receive failures, including timeouts, all surface as the
                    // same unreachable-software message; ConnectionExceptions thrown inside the
                    // try pass through unchanged.
                    throw new ConnectionException(KeyCutterMessages.CannotReachLockSoftwareErrorMessage.Get());
                }
            }
        }

    }
}
