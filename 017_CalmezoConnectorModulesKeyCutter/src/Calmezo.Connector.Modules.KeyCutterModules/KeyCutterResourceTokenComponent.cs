/*
 * Registers an RFID card serial as a resource access token on the platform. It reads the
 * reservation id and validity window from the device command's JSON payload, builds an UltraLight
 * token with all four permission flags set to true, and posts it through a REST client built from
 * the connection configuration.
 */
using Calmezo.Connector.Linq;
using Calmezo.Connector.Modularity;
using Calmezo.Connector.Modularity.Commands;
using Calmezo.Connector.ServerApi.V1;
using Calmezo.Connector.ServerApi.V1.Commands;
using Calmezo.Connector.ServerApi.V1.Params;
using Calmezo.Connector.ServerApi.V1.Params.AddResourceAccessToken;
using Newtonsoft.Json;

namespace Calmezo.Connector.Modules.KeyCutterModules
{
    public sealed class KeyCutterResourceTokenComponent
    {
        public static void AddRfidResourceToken(PluginCommandContext pluginContext, string rfidSerialNumber)
        {
            // The direct cast throws InvalidCastException when the input data is not a
            // DeviceCommand.
            var deviceCommand = (DeviceCommand)pluginContext.InputData;
            var keyCutterCommandData = JsonConvert.DeserializeObject<KeyCutterCommandData>(deviceCommand.Data.ToString());
            var tokenData = new ResourceAccessTokenDataParameters(keyCutterCommandData.ReservationId, ResourceAccessTokenType.UltraLight, rfidSerialNumber,
                                                                  keyCutterCommandData.StartUtc, keyCutterCommandData.EndUtc, new PermissionsParameters(true, true, true, true));

            // A new client is built on every call from the configuration's platform address and
            // tokens.
            var restApiClient = GetApiClient(pluginContext.ConnectionConfiguration);
            restApiClient.AddResourceAccessToken(new AddResourceAccessTokenParameters(tokenData.ToEnumerable()));
        }

        private static RestApiClient GetApiClient(ConnectionConfiguration configuration)
        {
            return new RestApiClient(configuration.PlatformAddress, configuration.ClientToken, configuration.AccessToken);
        }
    }
}
