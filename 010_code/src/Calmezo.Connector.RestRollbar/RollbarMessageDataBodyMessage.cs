/*
 * Holds the item text, written as the body field of message.
 */
using Newtonsoft.Json;

namespace Calmezo.Connector.RestRollbar
{
	public class RollbarMessageDataBodyMessage
	{
		[JsonProperty("body")]
		public string Body { get; set; }
	}
}
