/*
 * Merchant login payload whose property names differ from its JSON keys, such as MerchantSecretKey
 * sent as merchantSecret.
 */
using Newtonsoft.Json;

namespace Calmezo.Connector.Modules.CardReaderModules.Payworks.Messages
{
    public class LoginRequestData
    {
        [JsonProperty("providerMode")]
        public string ProviderMode { get; set; }

        [JsonProperty("merchantIdentifier")]
        public string MerchantId { get; set; }

        [JsonProperty("merchantSecret")]
        public string MerchantSecretKey { get; set; }
    }
}
