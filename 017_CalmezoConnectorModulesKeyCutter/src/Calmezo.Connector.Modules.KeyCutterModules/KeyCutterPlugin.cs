using System.Collections.Generic;
using Calmezo.Connector.Modularity;
using Calmezo.Connector.Modularity.Commands;
using Calmezo.Connector.ServerApi.V1.Commands;
using NodaTime;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Calmezo.Connector.Linq;
using Calmezo.Connector.Modules.KeyCutterModules.Testing;

namespace Calmezo.Connector.Modules.KeyCutterModules
{
    /// <summary>
    /// Implements a abstract key cutter plugin allowing easier development of key cutter plugins supporting authentication, testing and more.
    /// </summary>
    public abstract class KeyCutterPlugin : PluginBase
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="KeyCutterPlugin" /> class.
        /// </summary>
        /// <param name="deviceType">Supported device type.</param>
        /// <param name="uniqueIdentifier">Unique plugin identifier.</param>
        protected KeyCutterPlugin(string deviceType, string uniqueIdentifier)
            : base(uniqueIdentifier)
        {
            DeviceType = deviceType;
        }

        /// <summary>
        /// Gets a supported device type.
        /// </summary>
        public string DeviceType { get; }

        /// <summary>
        /// Retrieves device types supported by this plugin.
        /// </summary>
        public override IEnumerable<string> SupportedDeviceTypes => DeviceType.ToEnumerable();

        /// <summary>
        /// Processes specific command.
        /// </summary>
        protected sealed override void ProcessCommand(PluginCommand command)
        {
            // Base processing runs first. Then testing data inside KeyCutterData, when present,
            // takes the place of the call to ProcessKeyCutterCommand. In that case the real key
            // cutter is not contacted.
            base.ProcessCommand(command);

            // If test mode enabled ensure test mode data is returned.
            GetTestingData((DeviceCommand)command.InputData)
                .IfDefined(d => d.IsError.Match(t =>
                {
                    // Reached only when the testing data flags an error. A null ErrorMessage falls
                    // back to a generic text.
                    throw new ConnectorException(d.ErrorMessage ?? "Key cutting failed.");
                })
            , () => ProcessKeyCutterCommand(command));
        }

        /// <summary>
        /// Gets test mode data if available.
        /// </summary>
        /// <param name="command">Device command.</param>
        /// <returns>Mobile identifier, error.</returns>
        protected KeyCutterTestingData GetTestingData(DeviceCommand command)
            => command.Data != null && command.Data.KeyCutterData != null
            ? (JObject.Parse(command.Data.KeyCutterData.Value)["TestingData"] as JObject)
                .IfDefined(d => d.ToObject<KeyCutterTestingData>())
            : null;

        /// <summary>
        /// Processes the given command.
        /// </summary>
        /// <param name="command">The command to process.</param>
        protected abstract void ProcessKeyCutterCommand(PluginCommand command);
        /// <summary>
        /// A null DuplicateKeyAllowed counts as false. A duplicate KeyMode alone is enough to allow
        /// duplicates.
        /// </summary>
        protected bool CreateDuplicateKey(KeyCutterCommandData command)
        {
            return (
                command.KeyCutterData.DuplicateKeyAllowed == true ||
                command.KeyMode.IfDefined(m => m.SafeEquals(CalmezoKeyMode.Duplicate))
            );
        }

        /// <summary>
        /// Each mobile key check is false when MobileKeyType is unset.
        /// </summary>
        protected bool IsSaltoMobileKey(KeyCutterCommandData command)
        {
            return command.KeyCutterData.MobileKeyType.IfDefined(t => t.SafeEquals(CalmezoMobileKeyType.Salto));
        }

        protected bool IsOnityMobileKey(KeyCutterCommandData command)
        {
            return command.KeyCutterData.MobileKeyType.IfDefined(t => t.SafeEquals(CalmezoMobileKeyType.Onity));
        }

        protected bool IsHotekMobileKey(KeyCutterCommandData command)
        {
            return command.KeyCutterData.MobileKeyType.IfDefined(t => t.SafeEquals(CalmezoMobileKeyType.Hotek));
        }

        /// <summary>
        /// An unset EncoderKeys defaults to true, matching the Hotek plugin's "!= false" test.
        /// </summary>
        protected bool IsEncoderKey(KeyCutterCommandData command)
            => command.KeyCutterData.EncoderKeys ?? true;

        /// <summary>
        /// The empty check gives a readable error first. The Uri constructor still throws for a
        /// non-empty string that is not an absolute URI.
        /// </summary>
        protected System.Uri GetApiUrl(KeyCutterCommandData command)
        {
            Check(!command.ApiUrl.IsEmptyOrWhitespace(), "Invalid ApiUrl.");
            return new System.Uri(command.ApiUrl);
        }

        /// <summary>
        /// Gets the command data.
        /// </summary>
        /// <param name="command">The command.</param>
        /// <returns>The command data.</returns>
        protected KeyCutterCommandData GetCommandData(DeviceCommand command)
            => JsonConvert.DeserializeObject<KeyCutterCommandData>(command.Data.ToString());
    }
}
