/*
 * Registers a payment-terminal plugin that turns an incoming DeviceCommand into a PluginCommand,
 * then processes it by reading Payworks settings from the command's dynamic data and handing them
 * to a PayworksConnection. CreatePluginCommand stores the device command as InputData, and
 * ProcessCommand later casts it back, so the two depend on each other. When processing throws a
 * PayworkResultException in state Failed, the platform is told through its REST API that the
 * payment or preauthorization failed. The exception is rethrown in every case.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Calmezo.Connector.Linq;
using Calmezo.Connector.Modularity;
using Calmezo.Connector.Modularity.Commands;
using Calmezo.Connector.Modules.CardReaderModules.Payworks.Messages;
using Calmezo.Connector.ServerApi.V1;
using Calmezo.Connector.ServerApi.V1.Commands;
using Calmezo.Connector.ServerApi.V1.Params;

namespace Calmezo.Connector.Modules.CardReaderModules.Payworks
{
    public class PayworkPlugin : PluginBase
    {
        public const string DeviceType = "PaymentTerminal";

        public PayworkPlugin() : base("{6FC32299-4B68-4C54-8021-88EEF6E6C574}")
        {
        }

        /// <summary>
        /// Exposed through the Plugin attribute as one shared instance, created when the type is
        /// initialized.
        /// </summary>
        [Plugin]
        public static PayworkPlugin Default
        {
            get { return DefaultInstance; }
        }

        private static readonly PayworkPlugin DefaultInstance = new PayworkPlugin();

        /// <summary>
        /// Only the PaymentTerminal device type is reported as supported.
        /// </summary>
        public override IEnumerable<string> SupportedDeviceTypes => DeviceType.ToEnumerable();

        protected override PluginCommand CreatePluginCommand(object commandData)
        {
            Check(commandData, "Invalid commandData.");

            // Assumes commandData is a DeviceCommand; any other type throws InvalidCastException.
            var data = (DeviceCommand) commandData;

            // New commands start in Received state before their fields are copied from the device
            // command.
            var command = new PluginCommand()
            {
                State = PluginCommandState.Received,
            };

            UpdatePluginCommand(command, data);

            return command;
        }

        protected override void ProcessCommand(PluginCommand command)
        {
            Log.LogInfo("[Payworks] Plugin is being processed.", new { command });

            // A new connection is created for each processed command.
            var connection = new PayworksConnection(Log);
            // Configuration is read before the try block, so malformed command data fails without
            // going through the failure-reporting path below.
            var paymentConfiguration = GetPayworkConfiguration(command);
            var platformConnection = command.ConnectionConfiguration;

            try
            {
                connection.ProcessPayment(command, paymentConfiguration);
            }
            catch (Exception exc)
            {
                // The as cast yields null for any other exception type; IfDefined picks the
                // warning log for a PayworkResultException and the error log otherwise.
                var payworkError = exc as PayworkResultException;
                payworkError.IfDefined(e => Log.LogWarning("[Payworks] Payment processing failed.", new { exc, command }),
                    () => Log.LogError(exc, "[Payworks] Unhandled exception.", new { command }));

                // Only the Failed state is reported to the platform; other states and other
                // exception types are just logged and rethrown.
                if (payworkError.IfDefined(e => e.State.SafeEquals(PaymentTransactionState.Failed)))
                {
                    var client = new RestApiClient(command.ConnectionConfiguration.PlatformAddress,
                        platformConnection.ClientToken, platformConnection.AccessToken);

                    // IsPaymentMode is true whenever PaymentId is set; otherwise the
                    // preauthorization branch runs and needs PreauthorizationId to have a value.
                    if (paymentConfiguration.IsPaymentMode)
                    {
                        client.UpdatePaymentState(new UpdatePaymentStateParameters(paymentConfiguration.PaymentId, PaymentState.Failed,
                            payworkError.IfDefined(e => e.ReceiptData), 
                            payworkError.IfDefined(e => e.PaymentGatewayId), 
                            null));
                    }
                    else
                    {
                        client.UpdatePreauthorizationState(new UpdatePreauthorizationStateParameters(
                            paymentConfiguration.PreauthorizationId.Value,
                            PreauthorizationState.Failed, 
                            payworkError.IfDefined(e => e.PaymentGatewayId), 
                            null));
                    }
                }

                throw exc;
            }    
        }

        /// <summary>
        /// Copies identity and device details onto the command; DisplayName reuses the command Id,
        /// and data.Device must be non-null because its fields are read directly.
        /// </summary>
        private void UpdatePluginCommand(PluginCommand command, DeviceCommand data)
        {
            Check(command, "Invalid command value.");
            Check(data, "Invalid data value.");

            command.InputData = data;
            command.Id = data.Id;
            command.DeviceId = data.Device.Id;
            command.DeviceName = data.Device.Name;
            command.DeviceTypeName = data.Device.Type;
            command.DisplayName = data.Id;
            command.CreatedUtc = data.CreatedUtc;
        }

        private PayworksConfiguration GetPayworkConfiguration(PluginCommand command)
        {
            var data = (DeviceCommand) command.InputData;
            // The payment ids, FullName and PaymentTerminalId come from the top level of Data,
            // while the API and merchant settings come from its nested PayworksData object.
            dynamic payworkData = data.Data;
            dynamic payworksData = payworkData.PayworksData;

            // The Uri constructor throws when ApiUrl is null or not an absolute URI.
            var url = new Uri((string) payworksData.ApiUrl);
            var merchantIdentifier = (string) payworksData.MerchantIdentifier;
            var merchantSecretKey = (string) payworksData.MerchantSecretKey;
            var descriptor = (string) payworksData.Descriptor;
            var paymentId = (Guid?) payworkData.PaymentId;
            var preauthorizationId = (Guid?) payworkData.PreauthorizationId;
            var customerName = (string) payworkData.FullName;
            var terminalId = (string) payworkData.PaymentTerminalId;
            // AcceptedCreditCardTypes must convert to a list of strings; each string is later
            // parsed into CalmezoCreditCardTypes.
            var creditCardTypes = (List<string>) payworksData.AcceptedCreditCardTypes.ToObject<List<string>>();
            // LIVE is chosen only when the platform address equals this exact string; any other
            // address, even the same one with a trailing slash, yields TEST.
            var mode = command.ConnectionConfiguration.PlatformAddress.SafeEquals("https://www.platform.example")
                ? ProviderMode.LIVE
                : ProviderMode.TEST;

            // The Select passed here is deferred, so the card-type strings are parsed each time
            // AcceptedCreditCards is enumerated, not now.
            return new PayworksConfiguration(
                url,
                mode,
                merchantIdentifier,
                merchantSecretKey,
                descriptor,
                paymentId,
                preauthorizationId,
                customerName,
                terminalId,
                creditCardTypes.Select(s => s.ToEnum<CalmezoCreditCardTypes>())
                );
        }
    }
}
