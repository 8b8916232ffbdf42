/*
 * Encodes room keys through the VisiOnline web API for one key-cutter device command. The
 * command's dynamic data supplies the API address, credentials, encoder id, lock ids, key count
 * and expiry. ProcessKeyCutterCommand creates the connection and passes it to
 * ExecuteCommandWithConnection, which opens a session, encodes one new card and then the joiner
 * cards. A WebException becomes an error state on the command, while a ConnectorException from the
 * encoding steps propagates to the caller. The finally block closes the session whenever it was
 * authenticated.
 */
using log4net;
using Calmezo;
using Calmezo.Connector.Constants;
using Calmezo.Connector.Modularity;
using Calmezo.Connector.Modularity.Commands;
using Calmezo.Connector.ServerApi.V1.Commands;
using Newtonsoft.Json.Linq;
using NodaTime;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace Calmezo.Connector.Modules.KeyCutterModules.Vingcard
{
    public class VingcardPlugin : KeyCutterPlugin
    {
        public VingcardPlugin() :
            base("VisiOnlineKeyCutter", "{fc4426db-c93a-4f82-9470-1d681d1c4880}") { }

        /// <summary>
        /// A single shared instance is created once and exposed through Default, the member
        /// carrying the Plugin attribute.
        /// </summary>
        private static readonly VingcardPlugin Instance = new VingcardPlugin();

        [Plugin]
        public static VingcardPlugin Default => Instance;

        protected override void ProcessKeyCutterCommand(PluginCommand command)
        {
            var logger = GetLogger(command);
            var deviceCommand = (DeviceCommand) command.InputData;
            dynamic data = deviceCommand.Data;

            string apiUrl = data.ApiUrl;

            string userName = data.UserName;
            string password = data.Password;

            // The connection is only constructed here; the session is opened later by
            // CreateConnection, so IsAuthenticated stays false if the command fails before that
            // call.
            var connection = new VisiOnlineConnection(apiUrl, userName, password);

            try
            {
                ExecuteCommandWithConnection(data, connection, logger);
            }
            catch (WebException e)
            {
                using var response = e.Response as HttpWebResponse;

                // A WebException with no HTTP response means no reply came back, so the command
                // gets the cannot-reach-lock-software message instead of a server body.
                if (response == null)
                {
                    command.SetErrorState(KeyCutterMessages.CannotReachLockSoftwareErrorMessage.Get());
                    logger.LogWarning("Command failed.", e);

                    return;
                }

                string body = "";

                using (var stream = response.GetResponseStream())
                using (var reader = new StreamReader(stream, Encoding.UTF8))
                {
                    body = reader.ReadToEnd();
                }

                // Trim drops the space after "Data:" when the response body is empty.
                command.SetErrorState($"Could not execute command: { e.Message }. Data: {body}".Trim());
                logger.LogWarning("Command failed.", e);
            }
            finally
            {
                // A close failure is only logged, because throwing from finally would replace the
                // exception or result already reached.
                if (connection.IsAuthenticated)
                {
                    Error error = null;
                    if (!connection.CloseConnection(ref error))
                    {
                        logger.LogWarning($"Failed to close connection with session. {error.Message}\n{error.Details}");
                    }
                }
            }
        }

        private void ExecuteCommandWithConnection(dynamic data, VisiOnlineConnection connection, PluginLogger logger)
        {
            // Supplying KeyCutterData selects EndUtc as the card expiry; without it,
            // ValidityEndUtc is used.
            bool endAsNoCheckout = data.KeyCutterData != null;
            DateTimeZone timeZone = HostInfo.LocalTimeZone;
            string keyCutterId = data.KeyCutterId;

            int keyCount = data.KeyCount;

            DateTime expirationDateUtc = endAsNoCheckout.Match<DateTime>(
                t => data.EndUtc,
                f => data.ValidityEndUtc);
            // The expiry is converted to the host's local zone because the request sends it as
            // wall-clock time with no offset.
            DateTime expirationDate = expirationDateUtc.FromUtc(timeZone);

            // LockIds arrives as a JSON array, and each element's raw value is cast to a string
            // door id.
            JToken[] jTokens = ((JArray) data.LockIds).ToArray();
            string[] lockIds = jTokens.Select(item => (string) ((JValue) item).Value).ToArray();

            Error error = null;
            // A session must exist before any encode request; on failure the message is logged and
            // rethrown as ConnectorException.
            if (!connection.CreateConnection(ref error))
            {
                logger.LogWarning(error.Message);
                throw new ConnectorException(error.Message);
            }

            // first command - encode a new card 
            var encodeNewCardCommand = new EncodeNewCardCommand(lockIds, keyCutterId, expirationDate);
            if (!connection.ExecuteCommand(encodeNewCardCommand, ref error))
            {
                logger.LogWarning(error.Message);
                throw new ConnectorException(error.Message);
            }

            // A cancelled encode stops the whole sequence, so no joiner cards are cut after it.
            if (encodeNewCardCommand.Response.Cancelled)
            {
                logger.LogWarning(KeyCutterMessages.OperationCancelledErrorMessage.Get());
                throw new ConnectorException(KeyCutterMessages.OperationCancelledErrorMessage.Get());
            }

            if (keyCount == 1)
            {
                return;
            }

            // The loop cuts keyCount - 1 joiner cards: keyCount 3 gives the new card plus two
            // joiners. With keyCount 0 or below, only the new card is encoded.
            for (int x = 1; x < keyCount; x++)
            {
                var encodeJoinerCommand = new EncodeJoinerCardCommand(lockIds, keyCutterId, expirationDate);
                if (!connection.ExecuteCommand(encodeJoinerCommand, ref error))
                {
                    logger.LogWarning(error.Message);
                    throw new ConnectorException(error.Message);
                }

                if (encodeJoinerCommand.Response.Cancelled)
                {
                    logger.LogWarning(KeyCutterMessages.OperationCancelledErrorMessage.Get());
                    throw new ConnectorException(KeyCutterMessages.OperationCancelledErrorMessage.Get());
                }
            }
        }
    }
}
