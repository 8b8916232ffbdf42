/*
 * A device entry from the login reply, matched by Identifier in LoginResponse.GetTerminalById.
 */
using Newtonsoft.Json;

namespace Calmezo.Connector.Modules.CardReaderModules.Payworks.Messages
{
    public class Device
    {
        [JsonProperty("resource")]
        public string Resource { get; set; }

        [JsonProperty("identifier")]
        public string Identifier { get; set; }
    }
}
