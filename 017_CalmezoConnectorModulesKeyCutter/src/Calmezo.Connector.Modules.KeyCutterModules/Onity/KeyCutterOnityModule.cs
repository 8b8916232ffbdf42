/*
 * Key cutter plugin for the Onity device type. CreatePluginCommand wraps an incoming DeviceCommand
 * in a pending PluginCommand and copies its identifiers onto it. ProcessKeyCutterCommand later
 * reads the dynamic device data, builds an OnityMessage through GetMessage and sends it with
 * Connection. A ConnectionException during sending marks the command as failed instead of
 * propagating.
 */
using Calmezo.Connector.Modularity;
using Calmezo.Connector.Modularity.Commands;
using Calmezo.Connector.ServerApi.V1.Commands;
using Newtonsoft.Json.Linq;
using NodaTime;
using System;
using System.Linq;

namespace Calmezo.Connector.Modules.KeyCutterModules.Onity
{
    public class KeyCutterOnityModule : KeyCutterPlugin
    {
        public const string KeyCutterDeviceType = "OnityKeyCutter";

        /// <summary>
        /// One shared instance, exposed through the [Plugin]-marked Default property.
        /// </summary>
        private static readonly KeyCutterOnityModule Instance = new KeyCutterOnityModule();

        [Plugin]
        public static KeyCutterOnityModule Default => Instance;

        public KeyCutterOnityModule() : base(KeyCutterDeviceType, "{46254FF2-C21E-4BAD-8CC1-2B254315C728}") { }

        public string DisplayName => "Key cutter Onity";

        public string Description => "Can control key cutters from Onity.";

        public string DisplayVersion => "0.1";

        protected override PluginCommand CreatePluginCommand(object commandData)
        {
            Connector.Check.ThrowIfArgIsNull(commandData, nameof(commandData));

            // The cast throws InvalidCastException if commandData is not a DeviceCommand.
            var v1Data = (DeviceCommand)commandData;
            PluginCommand command = new PluginCommand { State = PluginCommandState.Pending };

            UpdatePluginCommand(command, v1Data);

            return command;
        }

        protected override void ProcessKeyCutterCommand(PluginCommand command)
        {
            this.Log.Info($"OnityCard. CommandID: {command.Id}");

            var data = (DeviceCommand)command.InputData;
            dynamic deviceData = data.Data;
 
            // The URI parse and GetMessage run outside the try, so only ConnectionException from
            // sending is turned into an error state.
            Uri uri = new Uri((string)deviceData.ApiUrl);

            var message = GetMessage(deviceData);
            Connection connection = new Connection(uri);
            try
            {
                connection.SendMessage(message);
            }
            catch (ConnectionException ex)
            {
                // The message is stored on the command and not rethrown, so processing returns
                // normally.
                command.SetErrorState(ex.Message);
            }
        }

        protected OnityMessage GetMessage(dynamic data)
        {
            // The host's local zone turns the UTC end time into the wall-clock time the cutter
            // writes.
            DateTimeZone timezone = this.HostInfo.LocalTimeZone;
            var keyCutterId = (string)data.KeyCutterId;
            var keyCount = (int)data.KeyCount;
            var endUtc = (DateTime)data.EndUtc;
            // For example, EndUtc 10:00 in a zone at UTC+2 gives 12:00 with an unspecified
            // DateTimeKind.
            DateTime endDateTime = Instant.FromDateTimeUtc(endUtc).InZone(timezone).ToDateTimeUnspecified();

            // Only the first lock id is sent as the room number. An empty LockIds array yields
            // null, which prints as nothing in the message.
            var lockId = ((JArray)data.LockIds).ToArray().Select(item => (string)((JValue)item).Value)
                .FirstOrDefault();

            return new OnityMessage(endDateTime, keyCutterId, lockId, keyCount);
        }

        private void UpdatePluginCommand(PluginCommand command, DeviceCommand data)
        {
            Connector.Check.ThrowIfArgIsNull(command, "command");
            Connector.Check.ThrowIfArgIsNull(data, "v1Data");

            // The original DeviceCommand is kept as InputData because ProcessKeyCutterCommand
            // casts it back.
            command.InputData = data;

            command.Id = data.Id;
            command.DeviceId = data.Device.Id;
            command.DeviceName = data.Device.Name;
            command.DeviceTypeName = data.Device.Type;

            // The command id doubles as its display name.
            command.DisplayName = data.Id;
            command.CreatedUtc = data.CreatedUtc;
        }
    }
}
