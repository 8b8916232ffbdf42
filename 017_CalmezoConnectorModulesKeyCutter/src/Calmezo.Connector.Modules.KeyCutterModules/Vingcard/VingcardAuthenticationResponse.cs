using Newtonsoft.Json;

namespace Calmezo.Connector.Modules.KeyCutterModules.Vingcard
{
    /// <summary>
    /// Represents a response to an authentication request.
    /// </summary>
    public class VingcardAuthenticationResponse
    {
        /// <summary>
        /// Gets or sets the id.
        /// </summary>
        [JsonProperty("id")]
        public string Id { get; set; }

        /// <summary>
        /// Gets or sets the access key.
        /// </summary>
        [JsonProperty("accessKey")]
        public string AccessKey { get; set; }
    }
}
