/*
 * Sends one Hotek message to the lock software over a new TCP connection per call, then reads one
 * reply per card from the same socket. Each reply is parsed and logged, and any failed reply makes
 * the call throw a ConnectionException joining the collected response texts. Socket errors become
 * an unreachable-software error.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Linq;
using System.Collections.Generic;
using Calmezo.Connector.Modularity;

namespace Calmezo.Connector.Modules.KeyCutterModules.Hotek
{
    public class HotekConnection : KeyCutterConnection
    {
        public HotekConnection(Uri uri, PluginLogger logger) : base(logger)
        {
            Uri = uri;
        }

        public Uri Uri { get; }

        public void SendMessage(HotekMessage message)
        {
            LogSentMessage(message.ToString());

            using (var client = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
            {
                // Two minutes (120000 ms) bounds each Receive call, not the whole exchange.
                client.ReceiveTimeout = (int)2.Minutes().TotalMilliseconds;

                try
                {
                    // The host must be an IP literal, since it is parsed rather than resolved.
                    var ep = new IPEndPoint(IPAddress.Parse(Uri.Host), Uri.Port);
                    client.Connect(ep);

                    client.Send(message.GetData());

                    var successful = true;
                    var responses = new List<string>();
                    for (var i = 0; i < message.NumberOfCards; i++)
                    {
                        var data = new byte[1024];
                        client.Receive(data);

                        var response = new HotekResponse(data);
                        LogReceivedMessage(response.OriginalResponse, response.HotekResponseCode, response.IsSuccessful);

                        response.StandardResponseMessage.IfDefined(r => responses.Add(r));

                        // One failed card fails the whole send, but the remaining replies are
                        // still read first; with 3 cards and the second failing, all 3 are read
                        // before the throw.
                        successful &= response.IsSuccessful;
                    }

                    if (!successful)
                    {
                        throw new ConnectionException(responses.Join(", "));
                    }
                }
                catch (SocketException)
                {
                    throw new ConnectionException(KeyCutterMessages.CannotReachLockSoftwareErrorMessage.Get());
                }
            }
        }
    }
}
