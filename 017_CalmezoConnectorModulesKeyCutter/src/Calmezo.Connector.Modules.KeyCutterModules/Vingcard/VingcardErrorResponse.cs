using Newtonsoft.Json;

namespace Calmezo.Connector.Modules.KeyCutterModules.Vingcard
{
    /// <summary>
    /// Represents a Vingcard error response.
    /// </summary>
    public class VingcardErrorResponse
    {
        /// <summary>
        /// Gets or sets the code.
        /// </summary>
        [JsonProperty("code")]
        public int Code { get; set; }

        /// <summary>
        /// Gets or sets the developer message.
        /// </summary>
        [JsonProperty("developerMessage")]
        public string DeveloperMessage { get; set; }

        /// <summary>
        /// Gets or sets the message.
        /// </summary>
        [JsonProperty("message")]
        public string Message { get; set; }
    }
}
