/*
 * Turns a queued device command into one or more cut room keys through a card-encoding web API.
 * CreatePluginCommand wraps the incoming DeviceCommand in a queued PluginCommand. ProcessCommand
 * later reads the API address and credentials from that command, opens a VisiOnlineConnection and
 * hands off to ExecuteCommandWithConnection. That method logs in, encodes the first card and then
 * any joiner cards, and stops at the first failure or cancellation. HTTP failures are logged with
 * the response body, and an authenticated session is closed afterwards.
 */
using System;
using System.Linq;
using System.Net;
using System.IO;
using System.Text;
using Calmezo.Connector.Modularity;
using Calmezo.Connector.Modularity.Commands;
using Calmezo.Connector.ServerApi.V1.Commands;
using Newtonsoft.Json.Linq;
using NodaTime;

namespace Calmezo.Connector.Modules.KeyCutterVingcardModule
{
    public class KeyCutterVingcardModule : PluginBase
    {
        /// <summary>
        /// The single shared instance; the constructor is private, so Default is the only way to
        /// reach a module.
        /// </summary>
        private static readonly KeyCutterVingcardModule DefaultInstance = new KeyCutterVingcardModule();
        public const string KeyCutterDeviceType = "VisiOnlineKeyCutter";

        private KeyCutterVingcardModule()
        {
        }

        #region Properties

        [Plugin]
        public static KeyCutterVingcardModule Default
        {
            get { return DefaultInstance; }
        }

        public override string UniqueIdentifier
        {
            get { return "{fc4426db-c93a-4f82-9470-1d681d1c4880}"; }
        }

        public override string DisplayName
        {
            get { return "Key Cutter Vingcard"; }
        }

        public override string Description
        {
            get { return "Can control key cutters from Vingcard."; }
        }

        public override string DisplayVersion
        {
            get { return "0.1"; }
        }

        public override string[] SupportedDeviceTypes
        {
            get { return new[] { KeyCutterDeviceType }; }
        }

        #endregion

        protected override PluginCommand CreatePluginCommand(object commandData)
        {
            Check.ThrowIfArgIsNull(commandData, "commandData");

            // A commandData that is not a DeviceCommand throws InvalidCastException here, before
            // any plugin command is built.
            var v1Data = (DeviceCommand)commandData;

            var command = new PluginCommand
            {
                State = PluginCommandState.Queued
            };

            // The DeviceCommand is kept as InputData, and ProcessCommand casts it back to read the
            // connection and key settings.
            UpdatePluginCommand(command, v1Data);
            return command;
        }

        protected override void ProcessCommand(PluginCommand command)
        {
            Log.Info(String.Format("VingCard. CommandID: '{0}'", command.Id));
            var data = ((DeviceCommand)command.InputData).Data;

            string apiUrl = (string)data.ApiUrl;
            string userName = (string)data.UserName;
            string password = (string)data.Password;
            var connection = new VisiOnlineConnection(apiUrl, userName, password);

            try
            {
                ExecuteCommandWithConnection(data, connection);
            }
            catch (WebException e)
            {
                // Only WebException is handled here; other exceptions leave the method after the
                // finally block runs.
                using (var httpResponse = e.Response as HttpWebResponse)
                {
                    if (httpResponse == null)
                    {
                        Log.Error("Could not execute command (no HTTP response)." + e.Message, e);
                    }
                    else
                    {
                        // The server's error body, read as UTF-8, is logged with the exception
                        // message.
                        string text = "";
                        using (var stream = httpResponse.GetResponseStream())
                        using (var htmlReader = new StreamReader(stream, Encoding.UTF8))
                        {
                            text = htmlReader.ReadToEnd();
                        }
                        Log.Error("Could not execute command: " + e.Message + ". Data: " + text, e);
                    }
                }
            }
            finally
            {
                // Runs after success, failure or a logged exception, but closes only an
                // established session, so a failed login skips it.
                if (connection.IsAuthenticated)
                {
                    Error error = null;
                    if (!connection.CloseConnection(out error))
                    {
                        Log.Error("Failed to close connection with session. " + error.Message + "\n" + error.Details);
                    }
                }
            }
        }

        #region Private helper methods

        private void UpdatePluginCommand(PluginCommand command, DeviceCommand data)
        {
            Check.ThrowIfArgIsNull(command, "command");
            Check.ThrowIfArgIsNull(data, "v1Data");

            command.InputData = data;
            command.Id = data.Id;
            command.DeviceId = data.Device.Id;
            command.DeviceName = data.Device.Name;
            command.DeviceTypeName = data.Device.Type;
            command.DisplayName = data.Id;
            command.CreatedUtc = data.CreatedUtc;
        }

        /// <summary>
        /// Steps run in a fixed order: login, one new card, then joiner cards; each failure is
        /// logged and ends the method without throwing, so ProcessCommand's finally still runs.
        /// </summary>
        private void ExecuteCommandWithConnection(dynamic data, VisiOnlineConnection connection)
        {
            // Device settings
            DateTimeZone tz = this.HostInfo.LocalTimeZone;
            string keyCutterId = (string)data.KeyCutterId;
            int keyCount = (int)data.KeyCount;

            // Command data
            DateTime validityStart = (DateTime)data.ValidityStartUtc;
            // FromDateTimeUtc rejects a DateTime whose Kind is not Utc; the result is wall-clock
            // time in the host zone with the zone dropped, so 22:00 UTC in a zone at UTC+2 becomes
            // 00:00 of the next day.
            validityStart = Instant.FromDateTimeUtc(validityStart).InZone(tz).ToDateTimeUnspecified();
            DateTime validityEnd= (DateTime)data.ValidityEndUtc;
            validityEnd = Instant.FromDateTimeUtc(validityEnd).InZone(tz).ToDateTimeUnspecified();
            // LockIds must be a JSON array of plain values; each value is cast to string, and an
            // item that is a nested object or array fails the JValue cast.
            string[] lockIds = ((JArray)data.LockIds).ToArray().Select(item => (string)((JValue)item).Value).ToArray();

            Error error = null;
            if (!connection.CreateConnection(out error))
            {
                Log.Error(error.Message + "\n" + error.Details);
                return;
            }

            var encodeCardCommand = new EncodeNewCardCommand(lockIds, keyCutterId, validityEnd);
            if (!connection.ExecuteCommand(encodeCardCommand, out error))
            {
                Log.Error(error.Message + "\n" + error.Details);
                return;
            }

            // Cancellation comes from the parsed response and is logged as a warning, not an
            // error.
            if (encodeCardCommand.Response.Cancelled)
            {
                Log.Warn("User cancelled the operation.");
                return;
            }

            // With keyCount 1 only the first card is cut; keyCount 3 runs the loop for keyOrder 1
            // and 2, giving one new card plus two joiners; a keyCount of 0 or less still leaves
            // the first card encoded.
            if (keyCount == 1)
            {
                return;
            }

            for (int keyOrder = 1; keyOrder < keyCount; keyOrder++)
            {
                var joinerCommand = new EncodeJoinerCardCommand(lockIds, keyCutterId, validityEnd);
                if (!connection.ExecuteCommand(joinerCommand, out error))
                {
                    Log.Error(error.Message + "\n" + error.Details);
                    return;
                }

                if (joinerCommand.Response.Cancelled)
                {
                    Log.Warn("User cancelled the operation.");
                    return;
                }
            }
        }

        #endregion
    }
}
