/*
 * Handles one key-cutting command by reading the device command, building a register message and a
 * check-in message, and handing both to a VisionConnection aimed at the command's API URL so it
 * can issue the key. The register message comes from the dynamic payload's UserName and Password
 * fields. The check-in message comes from the typed command data. One shared plugin instance is
 * exposed through the attributed static property.
 */
using Calmezo.Connector.Modules.KeyCutterModules.AssaAbloyVision.Messages;
using Calmezo.Connector.Modularity;
using Calmezo.Connector.Modularity.Commands;

using Calmezo.Connector.ServerApi.V1.Commands;

using NodaTime;

using System.Dynamic;
using System.Linq;

namespace Calmezo.Connector.Modules.KeyCutterModules.AssaAbloyVision
{
    public class KeyCutterAssaAbloyVisionPlugin : KeyCutterPlugin
    {
        private static readonly KeyCutterAssaAbloyVisionPlugin Instance = new KeyCutterAssaAbloyVisionPlugin();

        public KeyCutterAssaAbloyVisionPlugin() : base(
            "AssaAbloyVisionKeyCutter",
            "{30373EE2-73D6-4FF0-A552-74CE2246B234}"
        ) { }

        /// <summary>
        /// Marked with the Plugin attribute, and always returns the single static instance created
        /// at type initialisation.
        /// </summary>
        [Plugin]
        public static KeyCutterAssaAbloyVisionPlugin Default => Instance;

        protected override void ProcessKeyCutterCommand(PluginCommand pluginCommand)
        {
            PluginLogger logger = GetLogger(pluginCommand);

            // A plain reference cast, so InputData holding anything other than a DeviceCommand
            // throws InvalidCastException.
            DeviceCommand deviceCommand = (DeviceCommand) pluginCommand.InputData;
            KeyCutterCommandData commandData = GetCommandData(deviceCommand);

            dynamic data = deviceCommand.Data;

            var connection = new VisionConnection(GetApiUrl(commandData), logger);
            connection.IssueKey(GetRegisterMessage(data), GetCheckInMessage(deviceCommand));
        }

        private RegisterMessage GetRegisterMessage(dynamic data)
        {
            // The Password field supplies the application name, and a fixed default name is used
            // when it is null.
            string applicationName = (string)data.Password ?? "Calmezo";
            return new RegisterMessage((string)data.UserName, applicationName);
        }

        private CheckInMessage GetCheckInMessage(DeviceCommand deviceCommand)
        {
            KeyCutterCommandData commandData = GetCommandData(deviceCommand);
            DateTimeZone localTimeZone = HostInfo.LocalTimeZone;

            // A duplicate key is requested when CreateDuplicateKey yields true, otherwise a new
            // key.
            KeyType type = CreateDuplicateKey(commandData)
                .Match(t => KeyType.Duplicate, f => KeyType.New);

            return new CheckInMessage(
                type,
                commandData.KeyCutterId,
                commandData.FirstName,
                commandData.LastName,
                Check(commandData.KeyCutterData.UserGroup, "Invalid UserGroup."),
                commandData.LockIds.LastOrDefault(),
                Check(commandData.KeyCutterData.UserType, "Invalid UserType."),
                commandData.KeyCount,
                commandData.Start(localTimeZone),
                commandData.End(localTimeZone)
            );
        }
    }
}
