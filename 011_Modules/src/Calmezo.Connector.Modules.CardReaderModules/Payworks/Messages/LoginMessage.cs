/*
 * Wraps merchant login request data in a message whose JSON field is named loginMerchantRequest.
 */
using Newtonsoft.Json;

namespace Calmezo.Connector.Modules.CardReaderModules.Payworks.Messages
{
    public class LoginMessage : PayworkMessage
    {
        [JsonProperty("loginMerchantRequest")]
        public LoginRequestData LoginData { get; set; }
    }
}
