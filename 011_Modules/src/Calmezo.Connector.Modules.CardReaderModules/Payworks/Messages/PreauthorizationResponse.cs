/*
 * Defines the execute-transaction reply and the login reply. ChargeCreditCardResult nests a state,
 * an identifier and transaction details holding the card scheme, masked number and captured flag.
 * LoginResponse holds the devices returned at login and finds one by identifier.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;

namespace Calmezo.Connector.Modules.CardReaderModules.Payworks.Messages
{
    public class ChargeCreditCardResult:PayworkMessage
    {
        [JsonProperty("executeTransactionResponse")]
        public ChargeCreditCardResultData Data { get; set; }
    }

    public class ChargeCreditCardResultData
    {
        [JsonProperty("state")]
        public string State { get; set; }

        [JsonProperty("transaction")]
        public ChargeCreditCardResultDetails Details { get; set; }

        [JsonProperty("identifier")]
        public string Identifier { get; set; }
    }

    public class ChargeCreditCardResultDetails
    {
        [JsonProperty("identifier")]
        public string Identifier { get; set; }

        [JsonProperty("paymentDetails")]
        public PaymentDetails PaymentDetails { get; set; }

        /// <summary>
        /// A plain bool, so it reads false when the reply omits captured.
        /// </summary>
        [JsonProperty("captured")]
        public bool Captured { get; set; }
    }

    public class PaymentDetails
    {
        [JsonProperty("scheme")]
        public string Scheme { get; set; }

        /// <summary>
        /// e.g. 5413 52** **** 6774
        /// </summary>
        [JsonProperty("maskedAccountNumber")]
        public string ObfuscatedNumber { get; set; }
    }

    public class LoginResponse : PayworkMessage
    {
        [JsonProperty("status")]
        public string Status { get; set; }

        [JsonProperty("loginMerchantResponse")]
        public LoginResponseData Data { get; set; }

        /// <summary>
        /// Returns null when Data or Devices is null or no device matches. Otherwise it returns the
        /// first device whose Identifier SafeEquals id, so duplicates resolve to the earliest in
        /// the list.
        /// </summary>
        public Device GetTerminalById(string id)
        {
            return Data?.Devices?.FirstOrDefault(d => d.Identifier.SafeEquals(id));
        }
    }

    public class LoginResponseData
    {
        [JsonProperty("devices")]
        public List<Device> Devices { get; set; }
    }
}
