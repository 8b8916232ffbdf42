/*
 * Defines the JSON shapes for amending an earlier card transaction. AmendPaymentMessage nests a
 * mode and parameters naming the operation type and referenced transaction under
 * amendTransactionRequest. AmendCreditCardPaymentResult reads the reply under
 * amendTransactionResponse.
 */
using Newtonsoft.Json;
using System;

namespace Calmezo.Connector.Modules.CardReaderModules.Payworks.Messages
{
    public enum AmendType
    {
        CAPTURE,
        REFUND
    }

    public class AmendPaymentMessage : PayworkMessage
    {
        [JsonProperty("amendTransactionRequest")]
        public AmendCreditCardPaymentData Data { get; set; }
    }
    public class AmendCreditCardPaymentData
    {
        [JsonProperty("mode")]
        public string Mode { get; set; }

        [JsonProperty("transactionParameters")]
        public AmendCreditCardPaymentParameters Parameters { get; set; }
    }

    public class AmendCreditCardPaymentParameters
    {
        [JsonProperty("type")]
        public string Type { get; set; }

        /// <summary>
        /// Serialized as referencedTransactionIdentifier: the identifier of the earlier transaction
        /// being amended.
        /// </summary>
        [JsonProperty("referencedTransactionIdentifier")]
        public string TransactionIdentifier { get; set; }
    }

    /* Response message */

    public class AmendCreditCardPaymentResult : PayworkMessage
    {
        [JsonProperty("amendTransactionResponse")]
        public AmendCreditCardPaymentResultData Data { get; set; }
    }

    public class AmendCreditCardPaymentResultData
    {
        [JsonProperty("state")]
        public string State { get; set; }

        /// <summary>
        /// Reuses the charge result details, so an amend reply's transaction has the same
        /// identifier, payment details and captured flag as a charge reply.
        /// </summary>
        [JsonProperty("transaction")]
        public ChargeCreditCardResultDetails Details { get; set; }
    }
}
