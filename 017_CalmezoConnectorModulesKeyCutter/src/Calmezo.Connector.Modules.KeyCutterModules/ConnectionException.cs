namespace Calmezo.Connector.Modules.KeyCutterModules
{
    /// <summary>
    /// Exception related to connection failure.
    /// </summary>
    public class ConnectionException : ConnectorException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ConnectionException" /> class.
        /// </summary>
        public ConnectionException(string message)
            : base(message)
        {
        }
    }
}
