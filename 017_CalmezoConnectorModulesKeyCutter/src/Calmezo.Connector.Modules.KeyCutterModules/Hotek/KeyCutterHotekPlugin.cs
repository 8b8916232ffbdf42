using System;
using System.Collections.Generic;
using System.Linq;
using Calmezo.Connector.Linq;
using Calmezo.Connector.Modularity;
using Calmezo.Connector.Modularity.Commands;
using Calmezo.Connector.ServerApi.V1.Commands;
using NodaTime;

namespace Calmezo.Connector.Modules.KeyCutterModules.Hotek
{
    /// <summary>
    /// Plugin for <see cref="KeyCutter"/> pms connection module.
    /// </summary>
    public class KeyCutterHotekPlugin : KeyCutterPlugin
    {
        private static readonly KeyCutterHotekPlugin Instance = new KeyCutterHotekPlugin();

        /// <summary>
        /// Creates an instance of the <see cref="KeyCutterHotekPlugin"/> class.
        /// </summary>
        public KeyCutterHotekPlugin()
            : base("HotekKeyCutter", "{0D69F954-5AA8-4497-B91F-FA0761741ED0}")
        {
        }

        /// <summary>
        /// Gets the key cutter plugin instance.
        /// </summary>
        [Plugin]
        public static KeyCutterHotekPlugin Default => Instance;

        /// <inheritdoc />
        protected override void ProcessKeyCutterCommand(PluginCommand pluginCommand)
        {
            // The logger, command data and API URL are resolved once and shared by every message
            // below.
            var logger = this.GetLogger(pluginCommand);
            var deviceCommand = (DeviceCommand)pluginCommand.InputData;
            // Throws before any message is sent when ApiUrl is empty or whitespace.
            var url = this.GetApiUrl(this.GetCommandData(deviceCommand));

            // GetMessages is an iterator, so messages are built one at a time inside the foreach
            // header. An exception from a message constructor surfaces there, outside the try
            // below.
            var hotekMessages = this.GetMessages(deviceCommand);

            // Failures are collected rather than thrown, so one failed key does not stop the
            // remaining keys from being sent.
            var errors = new List<string>();
            foreach (var message in hotekMessages)
            {
                // Each message gets its own connection.
                var connection = new HotekConnection(url, logger);

                try
                {
                    connection.SendMessage(message);
                }
                catch (ConnectionException exception)
                {
                    // Each error is prefixed with its key kind so the combined text shows which
                    // key failed.
                    var keyType = (message is MobileKeyMessage).Match(
                        _ => "Mobile key",
                        _ => "Physical key");
                    errors.Add($"{keyType}: {exception.Message}");
                }
            }

            // With no errors the command state is left unchanged.
            if (errors.NonEmpty())
            {
                pluginCommand.SetErrorState(string.Join("\r\n", errors));
            }
        }

        /// <summary>
        /// Returns the hotek messages for the specified device command.
        /// </summary>
        /// <param name="deviceCommand">The device command to get the messages for.</param>
        protected IEnumerable<HotekMessage> GetMessages(DeviceCommand deviceCommand)
        {
            var commandData = this.GetCommandData(deviceCommand);
            var keyCutterData = commandData.KeyCutterData;
            var timeZone = this.HostInfo.LocalTimeZone;

            /*
             *  Check `Hotek Lock System V2 Communication Protocol` introduction `SAMPLE COMMUNICATION`, 3-4 lines
             *
             *  Destination address is id of the room setup set in the LS software.
             *  This is used that the right encoder will receive the message
             *  when connected to a lock system which uses multiple encoders.
             */
            var destinationAddress = this.Check(commandData.KeyCutterId.ToInt(), "Invalid KeyCutterId")
                .ToString("00");
            // Trim drops the separating space when one name part is missing: a first name "Ann"
            // alone gives "Ann", not "Ann ".
            var name = (commandData.FirstName + " " + commandData.LastName).Trim();
            // When duplicates are allowed, earlier keys are kept; otherwise the first key deletes
            // the previous keys.
            var keyType = this.CreateDuplicateKey(commandData).Match(
                                  _ => KeyType.CheckInWithKeyDuplicity,
                                  _ => KeyType.CheckInAndDeletePreviousKeys);

            // Only the mobile key carries the guest email. Its constructor throws when the email
            // is blank.
            if (this.IsHotekMobileKey(commandData))
            {
                yield return new MobileKeyMessage(
                    "01",
                    keyType,
                    commandData.LockIds.LastOrDefault(),
                    name,
                    commandData.Email,
                    commandData.Start(timeZone),
                    commandData.End(timeZone),
                    commandData.KeyCount,
                    string.Empty,
                    string.Empty,
                    string.Empty);
            }

            // A null EncoderKeys counts as enabled; only an explicit false skips the physical
            // keys.
            if (keyCutterData.EncoderKeys != false)
            {
                // One message is sent per physical key, each with a count of 1. With KeyCount 3,
                // key 1 uses the chosen key type and keys 2 and 3 always use duplicity, so they do
                // not delete key 1. KeyCount 0 yields no physical messages.
                foreach (var keyOrder in Enumerable.Range(1, commandData.KeyCount))
                {
                    yield return new PhysicalKeyMessage(
                        destinationAddress,
                        "01",
                        (keyOrder > 1).Match(
                            _ => KeyType.CheckInWithKeyDuplicity,
                            _ => keyType),
                        commandData.LockIds.LastOrDefault(),
                        name,
                        commandData.Start(timeZone),
                        commandData.End(timeZone),
                        1,
                        string.Empty,
                        string.Empty,
                        string.Empty);
                }
            }
        }
    }
}
