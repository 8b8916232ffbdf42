/*
 * Holds a short error message and its details, such as a raw response body, under the JSON names
 * "message" and "details".
 */
using Newtonsoft.Json;

namespace Calmezo.Connector.Modules.KeyCutterModules.Vingcard
{
    public class VingcardError
    {
        [JsonProperty("details")]
        public string Details { get; }
        [JsonProperty("message")]
        public string Message { get; }

        public VingcardError(string message, string details)
        {
            this.Details = details;
            this.Message = message;
        }
    }
}
