/*
 * Holds the shared message enums and the PayworkMessage base class, whose tag and type fields the
 * top-level request and response classes inherit. Type is a plain string, so this code does not
 * hold it to the enum names declared here.
 */
using Newtonsoft.Json;
using System;

namespace Calmezo.Connector.Modules.CardReaderModules.Payworks.Messages
{
    public enum PayworkMessageType
    {
        LOGIN_MERCHANT_REQUEST,
        LOGIN_MERCHANT_RESPONSE,
        EXECUTE_TRANSACTION_REQUEST,
        EXECUTE_TRANSACTION_UPDATE,
        EXECUTE_TRANSACTION_RESPONSE,
        AMEND_TRANSACTION_REQUEST,
        AMEND_TRANSACTION_UPDATE,
        AMEND_TRANSACTION_RESPONSE,
        EXECUTE_TRANSACTION_ACTION
    }

    public enum TransactionProcessDetailState
    {
        ABORTED,
        APPROVED,
        CONNECTING_TO_ACCESSORY,
        CREATED,
        DECLINED,
        FAILED,
        INCONCLUSIVE,
        INITIALIZING_TRANSACTION,
        NOT_REFUNDABLE,
        PREPARING,
        PROCESSING,
        WAITING_FOR_CARD_PRESENTATION,
        WAITING_FOR_CARD_REMOVAL
    }

    public enum ProviderMode
    {
        TEST,
        LIVE
    }

    public enum TransactionMode
    {
        ONLINE,
        OFFLINE
    }

    public enum PayworkCreditCardType
    {
        AMERICAN_EXPRESS,
        DINERS,
        DISCOVER,
        JCB,
        MAESTRO,
        MASTERCARD,
        UNION_PAY,
        UNKNOWN,
        VISA,
        VISA_ELECTRON
    }

    public class PayworkMessage
    {
        [JsonProperty("tag")]
        public string Tag { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }

        /// <summary>
        /// Gives each new message a fresh GUID tag. During deserialization Json.NET runs this
        /// constructor first and then replaces Tag with the JSON value when one is present.
        /// </summary>
        public PayworkMessage()
        {
            Tag = Guid.NewGuid().ToString();
        }
    }
}
