using Calmezo.Connector.Modularity;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Linq;

namespace Calmezo.Connector.Modules.KeyCutterModules
{
    /// <summary>
    /// Implements a abstract key cutter connection.
    /// </summary>
    public abstract class KeyCutterConnection
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="KeyCutterConnection" /> class.
        /// </summary>
        /// <param name="logger">Logger used to log information to the device log.</param>
        public KeyCutterConnection(PluginLogger logger)
        {
            // Not checked for null; a null logger only surfaces on the first log call.
            Logger = logger;
        }

        /// <summary>
        /// Gets logger used to log information to the device log.
        /// </summary>
        protected PluginLogger Logger { get; }

        /// <summary>
        /// Logs raw message received from the device.
        /// </summary>
        /// <param name="rawResponse">The raw response.</param>
        /// <param name="responseCode">The response code.</param>
        /// <param name="isSuccessful">if set to <c>true</c> [is successful].</param>
        protected void LogReceivedMessage(string rawResponse, string responseCode, bool isSuccessful)
        {
            // The anonymous object's member names are taken from the parameter names, so renaming
            // a parameter also renames the member handed to the logger.
            Logger.LogInfo("Message received.", new { rawResponse, responseCode, isSuccessful });
        }

        /// <summary>
        /// Logs raw message sent to the device.
        /// </summary>
        /// <param name="message">The message.</param>
        protected void LogSentMessage(string message)
        {
            // As above, the member name comes from the parameter, and the message is passed in
            // full, with no trimming or masking.
            Logger.LogInfo("Sending message.", new { message });
        }
    }
}
