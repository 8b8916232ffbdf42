/*
 * Declares an exception whose only state is the message passed to System.Exception.
 */
namespace Calmezo.Connector.Modules.KeyCutterModules.Onity
{
    public class ConnectionException : System.Exception
    {
        public ConnectionException(string message)
            : base(message)
        {
        }
    }

}
