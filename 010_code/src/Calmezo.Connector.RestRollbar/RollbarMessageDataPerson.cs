/*
 * Identifies the user an item relates to. Username and email are dropped from the JSON when null,
 * but id never is. CopyTo copies all three fields and rejects a null target.
 */
using Newtonsoft.Json;

namespace Calmezo.Connector.RestRollbar
{
	public class RollbarMessageDataPerson
	{
		[JsonProperty("id")]
		public string Id { get; set; }

		[JsonProperty("username", NullValueHandling = NullValueHandling.Ignore)]
		public string Username { get; set; }

		[JsonProperty("email", NullValueHandling = NullValueHandling.Ignore)]
		public string Email { get; set; }

		/// <summary>
		/// True only when all three fields are null, empty or whitespace; SendMessage attaches no
		/// person in that case.
		/// </summary>
		public virtual bool IsEmpty()
		{
			return this.Id.IsEmptyOrWhitespace() && this.Username.IsEmptyOrWhitespace() && this.Email.IsEmptyOrWhitespace();
		}

		public virtual void CopyTo(RollbarMessageDataPerson other)
		{
			Check.ThrowIfArgIsNull(other, nameof(other));
			other.Id = this.Id;
			other.Username = this.Username;
			other.Email = this.Email;
		}        
    }
}
