/*
 * Turns a device command into a FIAS key request and delivers it in one of two ways. When the
 * command carries no server, a new FiasClientConnection opens its own socket to the command's API
 * URL and runs the whole link exchange. Otherwise the request is written to the server's existing
 * connection, and the single answer read back is checked. An unknown reply, an unsuccessful key
 * answer or a failed send each end in an exception.
 */
using System;
using System.Linq;
using Calmezo.Connector.Modularity;
using Calmezo.Connector.Modularity.Commands;
using Calmezo.Connector.Modularity.Fias;
using Calmezo.Connector.ServerApi.V1;
using Calmezo.Connector.ServerApi.V1.Commands;

namespace Calmezo.Connector.Modules.KeyCutterModules.Fias
{
    /// <summary>
    /// Plugin for <see cref="KeyCutter"/> pms connection module.
    /// </summary>
    public class FiasPlugin : KeyCutterPlugin
    {
        /// <summary>
        /// Default returns this one static instance on every access.
        /// </summary>
        private static readonly FiasPlugin Instance = new FiasPlugin();

        /// <summary>
        /// Creates an instance of the <see cref="FiasPlugin"/> class.
        /// </summary>
        public FiasPlugin()
            : base("FiasProtocol", "{C798A260-C816-400A-A17F-A88342937375}")
        {
        }

        /// <summary>
        /// Gets the key cutter plugin instance.
        /// </summary>
        [Plugin]
        public static FiasPlugin Default => Instance;

        /// <inheritdoc />
        protected override void ProcessKeyCutterCommand(PluginCommand pluginCommand)
        {
            var logger = this.GetLogger(pluginCommand);
            var deviceCommand = (DeviceCommand)pluginCommand.InputData;
            // The message is built before the branch, so both delivery paths send a request built
            // from the same command data.
            var message = this.GetMessage(deviceCommand);

            (pluginCommand.Server == null).Match(
                _ =>
                {
                    // Only the direct path needs the URL, so the command data is read a second
                    // time here to find the address the client socket connects to.
                    var url = this.GetApiUrl(this.GetCommandData(deviceCommand));
                    new FiasClientConnection(url, logger).SendMessage(message);
                },
                _ => this.Process(pluginCommand, message));
        }

        /// <summary>
        /// Builds the message which should be sent to the device.
        /// </summary>
        protected FiasKeyRequestMessage GetMessage(DeviceCommand deviceCommand)
        {
            var commandData = this.GetCommandData(deviceCommand);
            var timeZone = this.HostInfo.LocalTimeZone;
            // A true result from CreateDuplicateKey selects KeyType.D; false selects KeyType.N.
            var keyType = this.CreateDuplicateKey(commandData).Match(
                _ => KeyType.D,
                _ => KeyType.N);
            // The room is the last lock id, or null if there are none. The name is trimmed, so a
            // missing first name gives just the last name: " Smith" becomes "Smith". The
            // workstation falls back to the key cutter id. End and Start are passed in the
            // constructor's departure-then-arrival order.
            return new FiasKeyRequestMessage(
                keyType,
                commandData.KeyCount,
                commandData.KeyCutterId,
                commandData.LockIds.LastOrDefault(),
                (commandData.FirstName + " " + commandData.LastName).Trim(),
                commandData.ReservationNumber,
                commandData.KeyCutterData.WorkstationId ?? commandData.KeyCutterId,
                KeyOption.DespiteErrors,
                commandData.End(timeZone),
                commandData.Start(timeZone));
        }

        /// <summary>
        /// Sends the key request and processes the response from the connected server.
        /// </summary>
        /// <param name="pluginCommand">The plugin command to process.</param>
        /// <param name="keyRequest">The fias key request message to send.</param>
        protected void Process(PluginCommand pluginCommand, FiasKeyRequestMessage keyRequest)
        {
            var logger = this.GetLogger(pluginCommand);
            var server = pluginCommand.Server;
            var connection = server.GetConnection();
            // The request is logged just before it is written to the server connection; a false
            // result here raises the disconnected error below.
            var success = connection.IfDefined(c =>
            {
                logger.LogInfo("Message sent.", new { Message = keyRequest.ToString() });
                return c.Send(keyRequest.GetValue());
            });

            if (!success)
            {
                throw new ConnectionException("Application is temporarily disconnected. Try create command again.");
            }

            var stringValue = connection.ReadAnswer();
            logger.LogInfo("Response received.", new { Message = stringValue });

            var typedFiasMessage = new TypedFiasMessage(stringValue);
            // A reply that TypedFiasMessage cannot classify is rejected before any key-answer
            // check.
            if (typedFiasMessage.IsUnknown)
            {
                throw new InvalidResponseException("Received unknown message from application.");
            }

            // A known reply of any type other than a key answer is accepted without further
            // checks.
            if (typedFiasMessage.IsKeyAnswer)
            {
                var keyAnswerMessage = new FiasKeyAnswerMessage(typedFiasMessage.Message);
                if (!keyAnswerMessage.Successful)
                {
                    throw new FiasKeyAnswerInvalidException(keyAnswerMessage.Message);
                }
            }
        }
    }
}
