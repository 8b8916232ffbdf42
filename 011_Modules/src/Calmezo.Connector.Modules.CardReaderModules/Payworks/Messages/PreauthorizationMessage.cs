/*
 * Describes an execute-transaction request. PreauthorizationMessage adds a resource string and
 * nests a mode plus ChargeCreditCardParameters under executeTransactionRequest. The parameters
 * carry the amount, currency, capture flag, descriptors, fees and metadata.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Calmezo.Connector.Modules.CardReaderModules.Payworks.Messages
{
    public class PreauthorizationMessage : PayworkMessage
    {
        [JsonProperty("resource")]
        public string Resource { get; set; }

        [JsonProperty("executeTransactionRequest")]
        public ChargeCreditCardData Data { get; set; }
    }

    public class ChargeCreditCardData
    {
        [JsonProperty("mode")]
        public string Mode { get; set; }

        [JsonProperty("transactionParameters")]
        public ChargeCreditCardParameters Parameters { get; set; }
    }

    public class ChargeCreditCardParameters
    {
        [JsonProperty("amount")]
        public decimal Amount { get; set; }

        [JsonProperty("currency")]
        public string Currency { get; set; }

        /// <summary>
        /// Non-nullable, so it is always serialized and is false unless set.
        /// </summary>
        [JsonProperty("autoCapture")]
        public bool AutoCapture { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("subject")]
        public string Subject { get; set; }

        [JsonProperty("customIdentifier")]
        public string CustomIdentifier { get; set; }

        [JsonProperty("statementDescriptor")]
        public string StatementDescriptor { get; set; }

        /// <summary>
        /// Like Amount and TipAmount, this is a non-nullable decimal: it is always written and
        /// defaults to 0 when left unset.
        /// </summary>
        [JsonProperty("applicationFee")]
        public decimal ApplicationFee { get; set; }

        [JsonProperty("includedTipAmount")]
        public decimal TipAmount { get; set; }

        /// <summary>
        /// A string-to-string map serialized as a JSON object under metadata.
        /// </summary>
        [JsonProperty("metadata")]
        public Dictionary<string, string> Metadata { get; set; }
    }
}
