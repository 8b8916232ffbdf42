/*
 * Describes the reporting application by name and version; CopyTo copies both fields into another
 * instance and rejects a null target.
 */
using Newtonsoft.Json;
using System;

namespace Calmezo.Connector.RestRollbar
{
	public class RollbarMessageDataNotifier
	{
		[JsonProperty("name")]
		public string Name { get; set; }

		[JsonProperty("version")]
		public string Version { get; set; }

		public virtual void CopyTo(RollbarMessageDataNotifier other)
		{
			Check.ThrowIfArgIsNull(other, nameof(other));
			other.Name = this.Name;
			other.Version = this.Version;
		}
    }
}
