using System.Collections.Generic;
using NodaTime;
using Calmezo.Connector.Modules;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json;

namespace Calmezo.Connector.Modules.KeyCutterModules
{
    /// <summary>
    /// Represents key cutting data required by key cutter plugin and testing data if required.
    /// This class is used just to deserialize data before the call to the specific key cutter
    /// plugin.
    /// </summary>
    public sealed class KeyCutterCommandData
    {
        /// <summary>
        /// Gets or sets key cutter identifier.
        /// </summary>
        public string KeyCutterId { get; set; }

        /// <summary>
        /// Gets or sets valid count of created keys.
        /// </summary>
        public int KeyCount { get; set; }

        /// <summary>
        /// Gets or sets expiration time in UTC format.
        /// </summary>
        public string EndUtc { get; set; }

        /// <summary>
        /// Gets or sets start time in UTC format.
        /// </summary>
        public string StartUtc { get; set; }

        /// <summary>
        /// Gets lock number provided in service.
        /// </summary>
        public IEnumerable<string> LockIds { get; set; }

        /// <summary>
        /// Gets or sets the reservation
        /// </summary>
        public string ReservationNumber { get; set; }

        /// <summary>
        /// Gets or sets the first name of the customer
        /// </summary>
        public string FirstName { get; set; }

        /// <summary>
        /// Gets or sets the last name of the customer
        /// </summary>
        public string LastName { get; set; }

        /// <summary>
        /// Gets or sets the email of the customer
        /// </summary>
        public string Email { get; set; }

        /// <summary>
        /// Gets or sets the telephone number of the customer
        /// </summary>
        public string Telephone { get; set; }

        /// <summary>
        /// Gets or sets the API URL.
        /// </summary>
        public string ApiUrl { get; set; }

        /// <summary>
        /// Gets or sets the key mode.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public CalmezoKeyMode? KeyMode { get; set; }

        /// <summary>
        /// Gets or sets extended details for the plugin.
        /// </summary>
        [JsonProperty("KeyCutterData")]
        public string KeyCutterDataValue { get; set; }

        /// <summary>
        /// Gets extended details for the plugin.
        /// </summary>
        [JsonIgnore]
        public KeyCutterData KeyCutterData => KeyCutterDataValue
            .IfDefined(d => JsonConvert.DeserializeObject<KeyCutterData>(KeyCutterDataValue));

        /// <summary>
        /// Gets start time including the time zone.
        /// </summary>
        public System.DateTime Start(DateTimeZone timeZone) => StartUtc.FromIso8601String().FromUtc(timeZone);

        /// <summary>
        /// Gets end time including the time zone.
        /// </summary>
        /// <param name="timeZone">The time zone.</param>
        /// <returns>The end time.</returns>
        public System.DateTime End(DateTimeZone timeZone) => EndUtc.FromIso8601String().FromUtc(timeZone);
    }
}
