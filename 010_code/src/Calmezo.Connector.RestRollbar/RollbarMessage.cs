/*
 * Top-level JSON envelope that is posted: the access token plus the item data.
 */
using Newtonsoft.Json;

namespace Calmezo.Connector.RestRollbar
{
	public class RollbarMessage
	{
		[JsonProperty("access_token")]
        public string AccessToken { get; set; }

		[JsonProperty("data")]
		public RollbarMessageData Data { get; set; }
	}
}
