/*
 * Sends one framed Onity message over a fresh TCP connection and waits for a non-empty reply. The
 * reply decides whether the call returns quietly or throws ConnectionException. A new socket is
 * opened and disposed for each call, so no connection state outlives SendMessage. Socket failures,
 * timeouts included, are rethrown as ConnectionException, which lets callers handle a single
 * exception type.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace Calmezo.Connector.Modules.KeyCutterOnityModule
{
    public class Connection
    {
        public Uri Uri { get; }

        public Connection(Uri uri)
        {
            this.Uri = uri;
        }

        public void SendMessage(OnityMessage message)
        {
            using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
            {
                // A silent peer makes Receive throw SocketException after two minutes, and the
                // catch below turns that into ConnectionException.
                socket.ReceiveTimeout = (int)TimeSpan.FromMinutes(2).TotalMilliseconds;
                try
                {
                    // The URI host is parsed as an IP address literal, not resolved through DNS,
                    // so a host name in the URL cannot be used here.
                    IPEndPoint endpoint = new IPEndPoint(IPAddress.Parse(this.Uri.Host), this.Uri.Port);

                    socket.Connect(endpoint);
                    socket.Send(message.GetValue());

                    // The same 1024-byte buffer is reused on every read, and OnityResponse stops
                    // parsing at the first zero or ETX byte.
                    byte[] bytes = new byte[1024];
                    while (true)
                    {
                        // A return of 0 means the peer closed the connection before a usable reply
                        // arrived.
                        if (socket.Receive(bytes) == 0)
                        {
                            throw new ConnectionException("Connection cannot be established. (Onity application is not running or the url is invalid.)");
                        }
                        // A chunk with no code between separators is treated as empty, so the loop
                        // keeps reading until a code arrives.
                        OnityResponse response = new OnityResponse(bytes);
                        if (!response.IsEmpty)
                        {
                            if (!response.IsSuccessful)
                            {
                                throw new ConnectionException($"Onity error response: {response.Response}.");
                            }
                            break;
                        }
                    }
                }
                catch (SocketException)
                {
                    // The same wording as the closed-connection case, so callers see one message
                    // for every transport failure.
                    throw new ConnectionException("Connection cannot be established. (Onity application is not running or the url is invalid.)");
                }
            }
        }
    }
}
