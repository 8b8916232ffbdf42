
namespace Calmezo.Connector.Modules.KeyCutterModules.Fias
{
    /// <summary>
    /// Thrown when the lock software answers a key request with an invalid or unsuccessful key answer.
    /// </summary>
    public class FiasKeyAnswerInvalidException : ConnectorException
    {
        /// <summary>
        /// Creates a new instance of the <see cref="FiasKeyAnswerInvalidException"/> class.
        /// </summary>
        /// <param name="message">The error message.</param>
        public FiasKeyAnswerInvalidException(string message)
            : base(message)
        {
        }
    }
}
