/*
 * Item payload that SendMessage fills and then serializes. Person, code_version and fingerprint
 * are left out of the JSON when null. The other properties are always written, as null if unset.
 */
using Newtonsoft.Json;
using System;

namespace Calmezo.Connector.RestRollbar
{
	public class RollbarMessageData
	{
		[JsonProperty("environment")]
        public string Environment { get; set; }

		/// <summary>
		/// The text is nested as body.message.body through the two wrapper classes.
		/// </summary>
		[JsonProperty("body")]
		public RollbarMessageDataBody Body { get; set; }

		[JsonProperty("person", NullValueHandling = NullValueHandling.Ignore)]
		public RollbarMessageDataPerson Person { get; set; }

		[JsonProperty("timestamp")]
		public int Timestamp { get; set; }

		[JsonProperty("code_version", NullValueHandling = NullValueHandling.Ignore)]
		public string CodeVersion { get; set; }

		[JsonProperty("level")]
		public string Level { get; set; }

		[JsonProperty("fingerprint", NullValueHandling = NullValueHandling.Ignore)]
		public string Fingerprint { get; set; }

		[JsonProperty("platform")]
		public string Platform { get; set; }

		[JsonProperty("framework")]
		public string Framework { get; set; }

		[JsonProperty("notifier")]
		public RollbarMessageDataNotifier Notifier { get; set; }
	}
}
