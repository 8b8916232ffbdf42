/*
 * Runs one card payment against the Payworks WebSocket interface and then reports the outcome to
 * the Calmezo platform. ProcessPayment opens the socket and sends a login. It then polls a queue
 * that the socket's message handler fills, reacting to each response in turn: a login response
 * triggers a non-captured charge on the configured terminal, an approved transaction result
 * triggers a capture or a refund amend depending on the card type, and an amend result ends the
 * loop. A captured payment is confirmed through the REST API. Any failure is rethrown as
 * PayworkResultException, carrying receipt and gateway id when a PayworkException supplied them.
 */
#region

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using log4net;
using Calmezo.Connector.Linq;
using Calmezo.Connector.Modularity;
using Calmezo.Connector.Modularity.Commands;
using Calmezo.Connector.Modules.CardReaderModules.Payworks.Messages;
using Calmezo.Connector.ServerApi.V1;
using Calmezo.Connector.ServerApi.V1.Commands;
using Calmezo.Connector.ServerApi.V1.Params;
using Newtonsoft.Json;
using WebSocketSharp;

#endregion

namespace Calmezo.Connector.Modules.CardReaderModules.Payworks
{
	public class PayworkConnection
	{
		/// <summary>
		/// Measured from the start of ProcessPayment, so connecting and login count against these
		/// five minutes.
		/// </summary>
		private static readonly TimeSpan Timeout = 5.Minutes();

		private ILog Log { get; }

		public PayworkConnection(ILog log)
		{
			Log = log;
		}

		/// <summary>
		/// The socket's message handler only enqueues raw text, and this thread does all the
		/// processing, so the steps run one at a time in arrival order. The loop exits only through
		/// break after an amend result or through an exception.
		/// </summary>
		public void ProcessPayment(PluginCommand command)
		{
			var stopwatch = Stopwatch.StartNew();
			var deviceCommand = (DeviceCommand)command.InputData;
			var configuration = GetPayworkConfiguration(command);
			var connectionConfiguration = command.ConnectionConfiguration;
			// A match selects production mode for the login; any other platform address logs in to
			// staging.
			var modeEquals = connectionConfiguration.PlatformAddress.SafeEquals("https://www.calmezo.li");
			try
			{
				using (var socket = new WebSocket(configuration.Url.AbsoluteUri))
				{
					socket.Connect();

					var responses = new ConcurrentQueue<string>();
					socket.OnMessage += (sender, args) => { responses.Enqueue(args.Data); };
					Send(socket, GetLoginMessage(configuration.MerchantIdentifier, configuration.MerchantSecretKey, modeEquals ? ProviderMode.PRODUCTION : ProviderMode.STAGING));

					while (true)
					{
						// Checked before each dequeue, so a silent terminal still ends with a
						// PayworkException after the timeout.
						Check(stopwatch.Elapsed <= Timeout, "Command processing timed out.");
						if (responses.TryDequeue(out var lastMessage))
						{
							Log.LogInfo("[Payworks] Response received.", new { Message = lastMessage });
							// Deserialization that yields null is reported as an unknown response.
							var typedMessage = new PayworkTypedMessage(Check(Deserialize<PayworkMessage>(lastMessage), "Unknown response.")); 
							if (typedMessage.IsLoginResponse)
							{
								CreatePreauthrorization(socket, lastMessage, configuration, deviceCommand);
							}
							else if (typedMessage.IsTransaction)
							{
								// Transaction messages that are not the final result, such as
								// progress updates, are skipped and the loop keeps waiting.
								if (typedMessage.IsTransactionResult)
								{
									ProcessPreuauthorizationResponse(socket, lastMessage, configuration);
								}
							}
							else if (typedMessage.IsAmend)
							{
								if (typedMessage.IsAmendResult)
								{
									// The receipt and gateway id are read before
									// ProcessAmendResult checks the state. A missing receipt path
									// throws here with no receipt attached, while the gateway id
									// falls back to null.
									ProcessAmendResult(lastMessage, configuration.PaymentId, configuration.CustomerName, GetCustomerReceiptData(lastMessage), GetPaymentGatewayId(lastMessage), connectionConfiguration);
									break;
								}
							}

							else if (!typedMessage.isUserActionNeeded)
							{
								// Messages of any other kind are tolerated only when they ask for
								// user action at the terminal.
								throw new PayworkException("Invalid paywork response.");
							}
						}

						else
						{
							// Empty queue: wait 100 ms and poll again.
							Thread.Sleep(100.Milliseconds());
						}
					}
				}
			}
			catch (Exception exc)
			{
				var payworkException = exc as PayworkException;
				// Only a PayworkException can supply receipt data and gateway id; for other
				// exceptions both are taken from an undefined value.
				throw new PayworkResultException(exc, payworkException.IfDefined(e => e.ReceiptData), payworkException.IfDefined(e => e.PaymentGatewayId));
			}
		}

		/// <summary>
		/// Walks amendTransactionResponse.transaction.customerReceipt and returns its JSON text. A
		/// missing step throws instead of returning null.
		/// </summary>
		private string GetCustomerReceiptData(string response)
		{
			dynamic result;

			result = JsonConvert.DeserializeObject(response);
			result = result.amendTransactionResponse;
			result = result.transaction;
			result = result.customerReceipt;
			return result.ToString();
		}

		/// <summary>
		/// Same path as the receipt, but through
		/// merchantReceipt.data.CLEARING_DETAILS_TRANSACTION_IDENTIFIER.value. Any failure along
		/// the way yields null, so a missing id never stops the payment.
		/// </summary>
		private string GetPaymentGatewayId(string response)
		{
			string result;
			try
			{
				dynamic dynamicResult;

				dynamicResult = JsonConvert.DeserializeObject(response);
				dynamicResult = dynamicResult.amendTransactionResponse;
				dynamicResult = dynamicResult.transaction;
				dynamicResult = dynamicResult.merchantReceipt;
				dynamicResult = dynamicResult.data;
				dynamicResult = dynamicResult.CLEARING_DETAILS_TRANSACTION_IDENTIFIER;
				result = (string)dynamicResult.value;
			}
			catch (Exception)
			{
				result = null;
			}

			return result;
		}

		/// <summary>
		/// Reads the PayworksData section and payment fields from the dynamic command data. An
		/// unparsable ApiUrl makes the Uri constructor throw, and each accepted card type name is
		/// converted with ToEnum.
		/// </summary>
		private PayworkConfiguration GetPayworkConfiguration(PluginCommand command)
		{
			var commandData = ((DeviceCommand)command.InputData).Data;
			dynamic configuration;
			configuration = commandData.PayworksData;
			var paymentId = (Guid)commandData.PaymentId;
			var fullName = (string)commandData.FullName;
			var paymentTerminal = (string)commandData.PaymentTerminalId;
			var rawApiUrl = (string)configuration.ApiUrl;
			var apiUrl = new Uri(rawApiUrl);
			var merchantId = (string)configuration.MerchantIdentifier;
			var merchantKey = (string)configuration.MerchantSecretKey;
			var descriptor = (string)configuration.Descriptor;
			var acceptedTypes = ((List<string>)(configuration.AcceptedCreditCardTypes.ToObject<List<string>>())).Select(s => s.ToEnum<CalmezoCreditCardTypes>());
			return new PayworkConfiguration(
				apiUrl,
				merchantId,
				merchantKey,
				descriptor,
				paymentId,
				fullName,
				paymentTerminal,
				acceptedTypes);
		}

		/// <summary>
		/// The payment fields are read again from the command data, not from the configuration.
		/// </summary>
		private void CreatePreauthrorization(WebSocket socket, string loginResponse, PayworkConfiguration configuration, DeviceCommand command)
		{
			dynamic parameters = command.Data;
			var customerName = (string)parameters.FullName;
			var customerId = (string)parameters.CustomerId;
			var paymentId = (string)parameters.PaymentId;
			// Amount and fee are decimal values, so the amounts sent keep their exact digits.
			var amount = (decimal)parameters.Amount.Value;
			var currency = (string)parameters.Amount.Currency;
			var fee = (decimal)parameters.Fee.Value;

			var response = Deserialize<LoginResponse>(loginResponse);
			// Each step is null-guarded, so a response without data, without devices, or with no
			// device whose identifier equals the configured terminal id fails with "No device
			// connected."
			var device = Check(response.IfDefined(r => r.Data).IfDefined(d => d.Devices).IfDefined(d => d.FirstOrDefault(dd => dd.Identifier.SafeEquals(configuration.TerminalId))), "No device connected.");
			Send(socket, PreauthorizationMessage(device, amount, currency, configuration.Descriptor, fee, customerName, customerId, paymentId));
		}

		/// <summary>
		/// A non-approved state stops the flow. An approved charge is then captured if its mapped
		/// card type is in the accepted list, and refunded otherwise. For example, a VISA_ELECTRON
		/// card maps to Visa and is captured when Visa is accepted.
		/// </summary>
		private void ProcessPreuauthorizationResponse(WebSocket socket, string message, PayworkConfiguration configuration)
		{
			var response = Deserialize<ChargeCreditCardResult>(message);
			var state = response.Data.State.ToEnum<TransactionProcessDetailState>();
			Check(state.SafeEquals(TransactionProcessDetailState.APPROVED), $"Payment failed ({state}).");
			var paymentDetails = response.Data.Details.PaymentDetails;
			var type = GetCalmezoCreditCardType(paymentDetails.Scheme.ToEnum<PayworkCreditCardType>());
			var transactionIdentifier = response.Data.Details.Identifier;
			var supportedTypeEquals = type.In(configuration.AcceptedCreditCards);
			supportedTypeEquals.Match(
			                          t => Send(socket, GetChargePreauthorizationMessage(transactionIdentifier)),
			                          f => Send(socket, GetCancelPreauthorizationMessage(transactionIdentifier)));
		}

		private LoginMessage GetLoginMessage(string merchantId, string secretKey, ProviderMode mode)
		{
			// Identifier and secret key are trimmed, so stray whitespace in the configuration does
			// not break the login.
			return new LoginMessage
			{
				Type = PayworkMessageType.LOGIN_MERCHANT_REQUEST.ToString(),
				LoginData = new LoginRequestData
				{
					ProviderMode = mode.ToString(),
					MerchantId = merchantId.Trim(),
					MerchantSecretKey = secretKey.Trim()
				}
			};
		}

		private PreauthorizationMessage PreauthorizationMessage(Device device, decimal amount, string currency, string descriptor, decimal fee, string customerName, string customerId, string paymentId)
		{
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
						StatementDescriptor = descriptor,
						ApplicationFee = fee,
						TipAmount = 0.00m,
						Metadata = new Dictionary<string, string>
						{
							{ "Customer", customerName },
							{ "CustomerId", customerId },
							{ "PaymentId", paymentId }
						}
					}
				}
			};
		}

		private AmendPaymentMessage GetChargePreauthorizationMessage(string transactionIdentifier)
		{
			return AmendPaymentMessage(AmendType.CAPTURE, transactionIdentifier);
		}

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

		private void ProcessAmendResult(string response, Guid paymentId, string customerName, string receipt, string paymentGatewayId, ConnectionConfiguration configuration)
		{
			// Any non-approved amend fails first. An approved amend that is not captured is the
			// refund path taken for an unaccepted card, and it is thrown as a PayworkException.
			// The catch in ProcessPayment then passes its receipt and gateway id on.
			var result = Deserialize<AmendCreditCardPaymentResult>(response);
			var state = result.Data.State.ToEnum<TransactionProcessDetailState>();
			Check(state.SafeEquals(TransactionProcessDetailState.APPROVED), $"Amend operation failed ({state}).");
			var paymentValid = result.Data.Details.Captured;
			paymentValid.Match(
			                   t => UpdatePayment(
			                                      paymentId: paymentId,
			                                      state: PaymentState.Confirmed,
			                                      customerName: customerName,
			                                      receiptData: receipt,
			                                      paymentGatewayId: paymentGatewayId,
			                                      obfuscatedNumber: result.Data.Details.PaymentDetails?.ObfuscatedNumber,
			                                      creditCardType: result.Data.Details.PaymentDetails?.Scheme?.ToEnum<PayworkCreditCardType>(),
			                                      configuration: configuration),
			                   f => { throw new PayworkException("Unsuported credit card type.", receipt: receipt, paymentGatewayId: paymentGatewayId); });
		}

		/// <summary>
		/// A new REST client is created per call, pointed at the command's platform address and
		/// authorized with its access and client tokens. A missing scheme falls back to UNKNOWN and
		/// becomes the Unknown card code.
		/// </summary>
		private void UpdatePayment(Guid paymentId, PaymentState state, string customerName, string receiptData, string paymentGatewayId, string obfuscatedNumber, PayworkCreditCardType? creditCardType, ConnectionConfiguration configuration)
		{
			Log.LogInfo("[Payworks] Payment updating in Calmezo.", new { paymentId, state });
			var api = new RestApiClient
			{
				PlatformAddress = configuration.PlatformAddress
			};

			api.UpdatePaymentState(
			                       new UpdatePaymentStateParameters(
			                                                        paymentId: paymentId,
			                                                        state: state,
			                                                        receiptData: receiptData,
			                                                        paymentGatewayId: paymentGatewayId,
			                                                        creditCard: new CreditCard(
			                                                                                   obfuscatedNumber: obfuscatedNumber,
			                                                                                   creditCardCode: GetCalmezoCreditCardType(creditCardType.GetOrDefault(PayworkCreditCardType.UNKNOWN)).ToString(),
			                                                                                   cardHolder: customerName),
			                                                        accessToken: configuration.AccessToken,
			                                                        clientToken: configuration.ClientToken));
		}

		private void Send(WebSocket socket, PayworkMessage message)
		{
			// Login messages hold the merchant secret key, so they are logged as "[redacted]"
			// while other messages are logged in full.
			Log.LogInfo($"[Payworks] Message ({message.GetType().Name}) sending.", new { message = message is LoginMessage ? (object)"[redacted]" : message });
			socket.Send(JsonConvert.SerializeObject(message));
		}

		private T Deserialize<T>(string data)
		{
			return JsonConvert.DeserializeObject<T>(data);
		}

		/// <summary>
		/// Returns the value unchanged when it is not null; otherwise it throws a PayworkException
		/// with the message, which the loop turns into a failed payment.
		/// </summary>
		private T Check<T>(T value, string message) where T : class
		{
			Check(value.IsNotNull(), message);
			return value;
		}

		private void Check(bool condition, string message)
		{
			if (!condition)
			{
				throw new PayworkException(message);
			}
		}

		/// <summary>
		/// The map is rebuilt on each call. Schemes not listed, including UNKNOWN, map to Unknown,
		/// and both Visa variants map to Visa.
		/// </summary>
		private CalmezoCreditCardTypes GetCalmezoCreditCardType(PayworkCreditCardType payworkType)
		{
			var codeMap =
				new Dictionary<PayworkCreditCardType, CalmezoCreditCardTypes>
				{
					{ PayworkCreditCardType.AMERICAN_EXPRESS, CalmezoCreditCardTypes.Amex },
					{ PayworkCreditCardType.DINERS, CalmezoCreditCardTypes.DinersClub },
					{ PayworkCreditCardType.DISCOVER, CalmezoCreditCardTypes.Discover },
					{ PayworkCreditCardType.MAESTRO, CalmezoCreditCardTypes.Maestro },
					{ PayworkCreditCardType.MASTERCARD, CalmezoCreditCardTypes.MasterCard },
					{ PayworkCreditCardType.VISA, CalmezoCreditCardTypes.Visa },
					{ PayworkCreditCardType.VISA_ELECTRON, CalmezoCreditCardTypes.Visa },
				};
			return codeMap.GetOrElse(payworkType, CalmezoCreditCardTypes.Unknown);
		}
	}
}
