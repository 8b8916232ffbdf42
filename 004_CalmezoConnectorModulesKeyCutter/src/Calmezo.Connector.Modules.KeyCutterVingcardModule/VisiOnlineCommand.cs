/*
 * Describes requests to a card-encoding JSON API: each command supplies an endpoint path with
 * query string and a body dictionary, and parses the JSON reply into its typed Response. The two
 * encode commands share one body layout built from door ids, an encoder id and an expiration.
 * Error carries a message and details pair.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Calmezo.Connector.Modules.KeyCutterVingcardModule
{
    public abstract class VisiOnlineCommand<T>
    {
        public T Response { get; set; }
        public abstract string Endpoint { get; }
        public abstract Dictionary<string, object> CreateRequestDictionary();

        /// <summary>
        /// Returns false and leaves Response unchanged when the text deserializes to null, such as
        /// the JSON literal null; malformed JSON throws from JsonConvert instead of returning
        /// false.
        /// </summary>
        public bool DeserializeResponse(string responseString)
        {
            var obj = JsonConvert.DeserializeObject<T>(responseString);
            if (obj == null)
            {
                return false;
            }
            Response = obj;
            return true;
        }
    }

    public class EncodeNewCardResponse
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("cancelled")]
        public bool Cancelled { get; set; }
    }

    public class EncodeNewCardCommand : EncodeCardBaseCommand
    {
        public EncodeNewCardCommand(string[] doorIDs, string encoderID, System.DateTime expirationDate) : base(doorIDs, encoderID, expirationDate)
        {
        }

        public override string Endpoint
        {
            get
            {
                // overwriteValidCard: parameter is needed in case we have card on encoder
                return "cards?action=encode&autoJoin=true&encoder=" + EncoderID  +"&overwriteValidCard=true";
            }
        }
    }

    public class EncodeJoinerCardCommand : EncodeCardBaseCommand
    {
        public EncodeJoinerCardCommand(string[] doorIDs, string encoderID, System.DateTime expirationDate) : base(doorIDs, encoderID, expirationDate)
        {
        }

        public override string Endpoint
        {
            get
            {
                // overwriteValidCard: parameter is needed in case we have card on encoder
                return "cards?action=encode&autoJoin=true&encoder=" + EncoderID + "&overwriteValidCard=true";
            }
        }
    }

    public abstract class EncodeCardBaseCommand : VisiOnlineCommand<EncodeNewCardResponse>
    {
        public string[] DoorIDs { get; private set; }
        public string EncoderID { get; private set; }
        public System.DateTime ExpirationDate { get; private set; }

        public EncodeCardBaseCommand(string[] doorIDs, string encoderID, System.DateTime expirationDate)
        {
            DoorIDs = doorIDs;
            EncoderID = encoderID;
            ExpirationDate = expirationDate;
        }

        public override Dictionary<string, object> CreateRequestDictionary()
        {
            var data = new Dictionary<string, object>();
            // Minute precision with no zone or seconds: a time of 09:05:59 is sent with T0905, and
            // the value is used as given, with no zone conversion here.
            data.Add("expireTime", ExpirationDate.ToString("yyyyMMdd'T'HHmm"));
            data.Add("format", "rfid48");
            var doorOperations = new Dictionary<string, object>()
            {
                { "operation", "guest" },
                { "doors", DoorIDs }
            };
            // doorOperations is an array holding a single guest operation that covers every door
            // id.
            data.Add("doorOperations", new[] { doorOperations });
            return data;
        }
    }

    /// <summary>
    /// JsonProperty lets Newtonsoft fill the details and message properties through their private
    /// setters when reading a response body.
    /// </summary>
    public class Error
    {
        public Error(string message, string details)
        {
            Details = details;
            Message = message;
        }

        [JsonProperty("details")]
        public string Details { get; private set; }

        [JsonProperty("message")]
        public string Message { get; private set; }
    }
}
