/*
 * Exception that Connection throws when the Onity exchange fails or is rejected.
 */
using System;

namespace Calmezo.Connector.Modules.KeyCutterOnityModule
{
    public class ConnectionException : Exception
    {
        public ConnectionException(string message) : base(message) { }
    }
}
