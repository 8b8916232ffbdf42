/*
 * Adds a Socket.Send overload for VisionMessage that turns the message's GetValue sequence into a
 * byte array and returns the count the socket reports sent.
 */
using System.Linq;
using System.Net.Sockets;
using Calmezo.Connector.Modules.KeyCutterModules.AssaAbloyVision.Messages;

namespace Calmezo.Connector.Modules.KeyCutterModules.AssaAbloyVision
{
    /// <summary>
    /// Socket extensions for sending Vision messages.
    /// </summary>
    public static class AssaAbloySocketExtensions
    {
        public static int Send(this Socket s, VisionMessage message)
        {
            return s.Send(message.GetValue().ToArray());
        }
    }
}
