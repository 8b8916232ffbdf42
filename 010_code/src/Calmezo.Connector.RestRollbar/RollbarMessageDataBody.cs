/*
 * Wraps the message object so it serializes under body.message.
 */
using Newtonsoft.Json;

namespace Calmezo.Connector.RestRollbar
{
	public class RollbarMessageDataBody
	{
		[JsonProperty("message")]
		public RollbarMessageDataBodyMessage Message { get; set; }
	}
}
