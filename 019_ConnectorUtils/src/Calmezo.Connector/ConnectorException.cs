/*
 * Exception type that carries only a message string.
 */
namespace Calmezo.Connector
{
    public class ConnectorException : System.Exception
    {
        public ConnectorException(string message) : base(message)
        {
        }
    }
}
