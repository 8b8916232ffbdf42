/*
 * Runs one card transaction against a Payworks endpoint over a WebSocket. It logs in, sends an
 * execute-transaction request to the configured terminal, and then polls a queue filled by the
 * socket's message handler until a result ends processing or five minutes pass. A transaction
 * result is checked for approval and an accepted card type; it then leads either to a capture
 * amend (payment mode) or to a preauthorization update through the REST API. An amend result is
 * checked for capture and marks the payment charged through the REST API. Failures are raised as
 * PayworkException with a transaction state and rewrapped as PayworkResultException when they
 * leave ProcessPayment.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Calmezo.Connector.Linq;
using Calmezo.Connector.Modularity;
using Calmezo.Connector.Modularity.Commands;
using Calmezo.Connector.ServerApi.V1;
using Calmezo.Connector.ServerApi.V1.Commands;
using Calmezo.Connector.ServerApi.V1.Params;
using Calmezo.Connector.Modules.CardReaderModules.Payworks.Messages;
using Newtonsoft.Json;
using WebSocketSharp;
using log4net;
using TimeSpan = global::System.TimeSpan;
using Stopwatch = global::System.Diagnostics.Stopwatch;
using Thread = global::System.Threading.Thread;

namespace Calmezo.Connector.Modules.CardReaderModules.Payworks
{
    /// <summary>
    /// Instances hold only the logger. Each ProcessPayment call opens and disposes its own socket
    /// and queue, so separate calls share no connection state.
    /// </summary>
    public class PayworksConnection
    {
        private ILog Log { get; }
        /// <summary>
        /// Measured from a stopwatch started before the socket connects, so connecting and logging
        /// in count against the five minutes.
        /// </summary>
        private static readonly TimeSpan Timeout = TimeSpan.FromMinutes(5);

        public PayworksConnection(ILog log)
        {
            Log = log;
        }

        public void ProcessPayment(PluginCommand command, PayworksConfiguration payworksConfiguration)
        {
            var sw = Stopwatch.StartNew();

            var input = (DeviceCommand)command.InputData;
            var connection = command.ConnectionConfiguration;

            try
            {
                using (var socket = new WebSocket(payworksConfiguration.Url.AbsoluteUri))
                {
                    socket.Connect();

                    // A concurrent queue is used because OnMessage runs on the socket's thread
                    // while this method dequeues on the calling thread.
                    var responses = new ConcurrentQueue<string>();

                    // The handler is attached before the login message is sent, so the login reply
                    // is captured in the queue.
                    socket.OnMessage += (sender, args) =>
                    {
                        responses.Enqueue(args.Data);
                    };

                    // Login comes first because the transaction request needs a terminal resource,
                    // and that is read from the login response.
                    Send(socket, GetLoginMessage(payworksConfiguration));

                    while (true)
                    {
                        // Checked on every pass, including idle ones. Exceeding the limit throws
                        // with state Unknown, since the terminal may still complete the
                        // transaction.
                        Check(sw.Elapsed <= Timeout, "Command processing timed out.", PaymentTransactionState.Unknown);

                        if (responses.TryDequeue(out var responseMessage))
                        {
                            Log.LogInfo("[Payworks] Response received.", new { responseMessage });

                            // A null deserialization result fails the run with state Failed.
                            var response = Check(Deserialize<PayworkMessage>(responseMessage), "Unknown response.", PaymentTransactionState.Failed);

                            var typedResponse = new PayworkTypedMessage(response);

                            //  aka logged in, send preauthorization
                            if (typedResponse.IsLoginResponse)
                            {
                                var login = Deserialize<LoginResponse>(responseMessage);

                                // Looks up the terminal by the configured TerminalId. If there is
                                // no match, the run fails with "No device connected."
                                var device = Check(login.IfDefined(r => r.GetTerminalById(payworksConfiguration.TerminalId)), "No device connected.", PaymentTransactionState.Failed);

                                Send(socket, GetPreauthorizationMessage(device, input, payworksConfiguration));
                            }
                            else if (typedResponse.IsTransaction)
                            {
                                // Transaction messages that are not results fall through, and
                                // polling continues.
                                if (typedResponse.IsTransactionResult)
                                {
                                    var result = ProcessPreauthorizationResponse(socket, responseMessage, payworksConfiguration, connection);

                                    // Only a confirmed preauthorization ends the loop here.
                                    // PaymentCharged and InvalidCreditCardUsage mean an amend
                                    // request was just sent, so the loop keeps waiting for the
                                    // amend result.
                                    if (result.SafeEquals(ProcessingState.PreauthorizationConfirmed))
                                    {
                                        //  processing is finished
                                        break;
                                    }
                                }
                            }
                            else if (typedResponse.IsAmend)
                            {
                                if (typedResponse.IsAmendResult)
                                {
                                    // Any amend result ends processing. The returned state is not
                                    // used; failures surface as exceptions from inside the call.
                                    ProcessAmendResult(responseMessage, payworksConfiguration, connection);

                                    //  processing done
                                    break;
                                }
                            }
                            else if (typedResponse.IsUserActionNeeded)
                            {
                                //  ignore
                            }
                            else
                            {
                                // Any message type not handled above aborts the run with state
                                // Unknown.
                                throw new PayworkException(PaymentTransactionState.Unknown, "Invalid paywork response.");
                            }
                        }
                        else
                        {
                            // With nothing queued, waiting 100 ms avoids a busy loop. The timeout
                            // is therefore noticed within about 100 ms.
                            Thread.Sleep(100.Milliseconds());
                        }
                    }
                }
            }
            catch(Exception e)
            {
                // The as cast yields null for every exception that is not a PayworkException, for
                // example socket or JSON errors.
                var paywork = e as PayworkException;

                // Every failure leaves as PayworkResultException with the original exception
                // inside. The state, receipt and gateway id are taken from the PayworkException
                // when there is one; otherwise the fallback lambda supplies Unknown for the state.
                throw new PayworkResultException(
                    paywork.IfDefined(p => p.State, () => PaymentTransactionState.Unknown), 
                    e,
                    paywork.IfDefined(p => p.ReceiptData) ,
                    paywork.IfDefined(p => p.PaymentGatewayId));
            }
        }

        private string GetCustomerReceiptData(string response)
        {
            dynamic res = JsonConvert.DeserializeObject(response);

            // There is no catch here, so a response without this path throws a non-Payworks
            // exception, and ProcessPayment reports it with state Unknown.
            return res.amendTransactionResponse.transaction.customerReceipt.ToString();
        }

        /// <summary>
        /// isPreauthorization picks executeTransactionResponse for transaction results and
        /// amendTransactionResponse for amend results. Any missing part of the path yields null, so
        /// the gateway id is optional downstream.
        /// </summary>
        private string GetPaymentGatewayId(string responseMessage, bool isPreauthorization)
        {
            try
            {
                dynamic res = JsonConvert.DeserializeObject(responseMessage);

                var response = isPreauthorization ? res.executeTransactionResponse : res.amendTransactionResponse;
                var transaction = response.transaction;

                return (string)transaction.merchantReceipt.data.CLEARING_DETAILS_TRANSACTION_IDENTIFIER.value;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private ProcessingState ProcessPreauthorizationResponse(WebSocket socket, string message, PayworksConfiguration configuration, ConnectionConfiguration connectionConfiguration)
        {
            var result = Deserialize<ChargeCreditCardResult>(message);

            // The state string is parsed into the enum. Anything other than APPROVED fails with
            // state Failed, and the parsed state is included in the message.
            var txState = result.Data.State.ToEnum<TransactionProcessDetailState>();

            Check(txState.SafeEquals(TransactionProcessDetailState.APPROVED), $"Payment failed ({txState}).", PaymentTransactionState.Failed);

            var paymentDetails = result.Data.Details.PaymentDetails;
            var payworksSchema = paymentDetails.Scheme.ToEnum<PayworkCreditCardType>();
            
            var creditCardType = GetCalmezoCreditCardType(payworksSchema);

            var transactionIdentifier = result.Data.Details.Identifier;

            // An unmapped scheme becomes Unknown and is rejected unless Unknown is itself in
            // AcceptedCreditCards. A rejected card gets a REFUND amend by its transaction
            // identifier, and no REST update is made here.
            if (!creditCardType.In(configuration.AcceptedCreditCards))
            {
                Log.LogWarning("[Payworks] Invalid credit card type was used.", new { configuration, creditCardType });
                
                Send(socket, GetCancelPreauthorizationMessage(transactionIdentifier));

                return ProcessingState.InvalidCreditCardUsage;
            }

            // In payment mode only the capture request is sent. The payment is confirmed later,
            // when the amend result reaches ProcessAmendResult.
            if (configuration.IsPaymentMode)
            {
                Send(socket, GetChargePreauthorizationMessage(transactionIdentifier));

                return ProcessingState.PaymentCharged;
            }

            // PreauthorizationId must be set in this mode; otherwise .Value throws, and the run
            // ends as Unknown.
            ConfirmPreauthorization(configuration.PreauthorizationId.Value, GetPaymentGatewayId(message, true), GetCreditCard(paymentDetails, configuration), connectionConfiguration);

            return ProcessingState.PreauthorizationConfirmed;
        }

        private ProcessingState ProcessAmendResult(string response, PayworksConfiguration configuration, ConnectionConfiguration connectionConfiguration)
        {
            var result = Deserialize<AmendCreditCardPaymentResult>(response);

            var txState = result.Data.State.ToEnum<TransactionProcessDetailState>();

            // The amend result must be APPROVED and must report Captured before the payment is
            // updated; either failure gives state Failed.
            Check(txState.SafeEquals(TransactionProcessDetailState.APPROVED), $"Amend operation failed ({txState}).", PaymentTransactionState.Failed);

            var paymentGatewayId = GetPaymentGatewayId(response, false);
            var customerReceipt = GetCustomerReceiptData(response);

            Check(result.Data.Details.Captured, "Payment wasn't captured", PaymentTransactionState.Failed);

            // PaymentId must be set here, just as PreauthorizationId must be for the
            // preauthorization path.
            ConfirmPayment(configuration.PaymentId.Value, customerReceipt, paymentGatewayId, GetCreditCard(result.Data.Details.PaymentDetails, configuration), connectionConfiguration);

            return ProcessingState.PaymentCharged;
        }

        private LoginMessage GetLoginMessage(PayworksConfiguration configuration)
        {
            return new LoginMessage
            {
                Type = PayworkMessageType.LOGIN_MERCHANT_REQUEST.ToString(),
                LoginData = new LoginRequestData
                {
                    ProviderMode = configuration.Mode.ToString(),
                    MerchantId = configuration.MerchantIdentifier.Trim(),
                    MerchantSecretKey = configuration.MerchantSecretKey.Trim(),
                }
            };
        }

        private PreauthorizationMessage GetPreauthorizationMessage(Messages.Device device, DeviceCommand command, PayworksConfiguration configuration)
        {
            // The command data is dynamic, so these casts fail at run time if a field is missing
            // or of the wrong type. Such a failure is reported as Unknown.
            var customerId = (string)command.Data.CustomerId;
            var amount = (decimal)command.Data.Amount.Value;
            var currency = (string)command.Data.Amount.Currency;
            var fee = (decimal)command.Data.Fee.Value;

            // nameof gives the property name as the metadata key. With PaymentId set, the key is
            // "PaymentId" and the value is its Guid text; otherwise the key is
            // "PreauthorizationId" with that value.
            var descriptor = configuration.PaymentId.HasValue ? nameof(configuration.PaymentId) : nameof(configuration.PreauthorizationId);
            var descriptorValue = configuration.PaymentId.IfDefined(i => i.ToString(), () => configuration.PreauthorizationId.ToString());

            return new PreauthorizationMessage
            {
                Type = PayworkMessageType.EXECUTE_TRANSACTION_REQUEST.ToString(),

                Resource = device.Resource,

                Data = new ChargeCreditCardData
                {
                    Mode = TransactionMode.ONLINE.ToString(),

                    Parameters = new ChargeCreditCardParameters
                    {
                        Amount = amount,
                        Currency = currency,
                        AutoCapture = false,
                        Type = "CHARGE",
                        Subject = null,
                        CustomIdentifier = null,
                        StatementDescriptor = configuration.Descriptor,

                        ApplicationFee = fee,
                        TipAmount = 0.00M,
                        
                        Metadata = new Dictionary<string, string>
                        {
                            {"Customer", configuration.CustomerName },
                            {"CustomerId", customerId },
                            {descriptor, descriptorValue }
                        }
                    }
                }
            };
        }

        /// <summary>
        /// Capturing an approved transaction is how payment mode turns the preauthorization into a
        /// charge.
        /// </summary>
        private AmendPaymentMessage GetChargePreauthorizationMessage(string transactionIdentifier)
        {
            return AmendPaymentMessage(AmendType.CAPTURE, transactionIdentifier);
        }

        /// <summary>
        /// Used to reverse a transaction paid with a card type not in AcceptedCreditCards.
        /// </summary>
        private AmendPaymentMessage GetCancelPreauthorizationMessage(string transactionIdentifier)
        {
            return AmendPaymentMessage(AmendType.REFUND, transactionIdentifier);
        }

        private AmendPaymentMessage AmendPaymentMessage(AmendType type, string transactionIdentifier)
        {
            return new AmendPaymentMessage
            {
                Type = PayworkMessageType.AMEND_TRANSACTION_REQUEST.ToString(),

                Data = new AmendCreditCardPaymentData
                {
                    Mode = TransactionMode.ONLINE.ToString(),
                    Parameters = new AmendCreditCardPaymentParameters
                    {
                        Type = type.ToString(),
                        TransactionIdentifier = transactionIdentifier
                    }
                }
            };
        }

        private void ConfirmPayment(Guid paymentId, string receiptData, string paymentGatewayId, CreditCard creditCard, ConnectionConfiguration connection)
        {
            Log.LogInfo("[Payworks] Updating payment in Calmezo.", new { paymentId, PaymentState.Charged });

            // A new REST client is built per update from the connection's platform address and
            // tokens.
            var api = new RestApiClient(connection.PlatformAddress, connection.ClientToken, connection.AccessToken);

            api.UpdatePaymentState(new UpdatePaymentStateParameters(paymentId, PaymentState.Charged, receiptData, paymentGatewayId, creditCard));
        }

        private void ConfirmPreauthorization(Guid id, string paymentGatewayId, CreditCard creditCard, ConnectionConfiguration connection)
        {
            Log.LogInfo("[Payworks] Updating preauthrorization in Calmezo.", new { id, PreauthorizationState.Chargeable });

            var api = new RestApiClient(connection.PlatformAddress, connection.ClientToken, connection.AccessToken);

            api.UpdatePreauthorizationState(new UpdatePreauthorizationStateParameters(id, PreauthorizationState.Chargeable, paymentGatewayId, creditCard));
        }

        private void Send(WebSocket socket, PayworkMessage message)
        {
            // The login message is logged without its body, so the merchant secret key is not
            // written to the log.
            Log.LogInfo($"[Payworks] Message ({message.GetType().Name}) sending.", message is LoginMessage ? null : new { message });
            socket.Send(JsonConvert.SerializeObject(message));
        }

        private T Deserialize<T>(string data)
        {
            return JsonConvert.DeserializeObject<T>(data);
        }

        /// <summary>
        /// Returns the value so that a null check and an assignment fit in one expression. A null
        /// value throws with the given state.
        /// </summary>
        private T Check<T>(T value, string message, PaymentTransactionState state) where T : class
        {
            Check(value.IsNotNull(), message, state);
            return value;
        }

        private void Check(bool condition, string message, PaymentTransactionState state)
        {
            if (!condition)
            {
                throw new PayworkException(state, message);
            }
        }

        private CalmezoCreditCardTypes GetCalmezoCreditCardType(PayworkCreditCardType payworkType)
        {
            // The map is rebuilt on each call. VISA and VISA_ELECTRON both become Visa, and any
            // scheme not listed becomes Unknown.
            var creditCardTypeMap = new Dictionary<PayworkCreditCardType, CalmezoCreditCardTypes>()
            {
                { PayworkCreditCardType.AMERICAN_EXPRESS, CalmezoCreditCardTypes.Amex   },
                { PayworkCreditCardType.DINERS          , CalmezoCreditCardTypes.DinersClub },
                { PayworkCreditCardType.DISCOVER        , CalmezoCreditCardTypes.Discover   },
                { PayworkCreditCardType.MAESTRO         , CalmezoCreditCardTypes.Maestro    },
                { PayworkCreditCardType.MASTERCARD      , CalmezoCreditCardTypes.MasterCard },
                { PayworkCreditCardType.VISA            , CalmezoCreditCardTypes.Visa       },
                { PayworkCreditCardType.VISA_ELECTRON   , CalmezoCreditCardTypes.Visa       }
            };

            return creditCardTypeMap.GetOrElse(payworkType, CalmezoCreditCardTypes.Unknown);
        }

        private CreditCard GetCreditCard(PaymentDetails paymentDetails, PayworksConfiguration configuration)
        {
            // The card type passes through IfDefined from scheme string to Payworks enum, to
            // Calmezo type, to its name. The holder name comes from the configuration, not from
            // the card.
            return new CreditCard(
                paymentDetails.IfDefined(d => d.ObfuscatedNumber),
                paymentDetails
                    .IfDefined(d => d.Scheme)
                    .IfDefined(s => s.ToEnum<PayworkCreditCardType>())
                    .IfDefined(t => GetCalmezoCreditCardType(t))
                    .IfDefined(t => t.ToString()),
                configuration.CustomerName);
        }
    }
}
