/*
 * Describes the card-encoding requests sent to VisiOnline. Each command supplies an endpoint path
 * and a request body as a dictionary, and DeserializeResponse stores the parsed JSON reply in
 * Response. The two concrete encode commands inherit the same body from EncodeCardBaseCommand and
 * build identical endpoints, so only the order in which the caller sends them distinguishes them.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Calmezo.Connector.Modules.KeyCutterModules.Vingcard
{
    /// <summary>
    /// T is the type the reply JSON is parsed into.
    /// </summary>
    public abstract class VisiOnlineCommand<T>
    {
        public abstract string Endpoint { get; }
        public T Response { get; set; }

        public abstract Dictionary<string, object> CreateRequestDictionary();

        /// <summary>
        /// Returns false and leaves Response unchanged when the text parses to null, such as the
        /// JSON literal null; malformed JSON makes Json.NET throw.
        /// </summary>
        public bool DeserializeResponse(string responseString)
        {

            var deserializeObject = JsonConvert.DeserializeObject<T>(responseString);
            if (deserializeObject == null)
            {
                return false;
            }

            Response = deserializeObject;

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

    public abstract class EncodeCardBaseCommand : VisiOnlineCommand<EncodeNewCardResponse>
    {
        public string[] DoorIds { get; }

        public string EncoderId { get; }

        public DateTime ExpirationDate { get; }

        public EncodeCardBaseCommand(string[] doorIds, string encoderId, DateTime expirationDate)
        {
            DoorIds = doorIds;
            EncoderId = encoderId;
            ExpirationDate = expirationDate;
        }

        public override Dictionary<string, object> CreateRequestDictionary()
        {
            var request = new Dictionary<string, object>();

            // The expiry is written as year, month, day, a literal T, then 24-hour hour and
            // minute, with no seconds and no offset.
            request.Add("expireTime", ExpirationDate.ToString("yyyyMMdd'T'HHmm"));
            request.Add("format", "rfid48");
            // A single guest operation lists every door id, so one card opens all the given locks.
            request.Add("doorOperations", new[] { new Dictionary<string, object> { { "operation", "guest" }, { "doors", DoorIds } } });

            return request;
        }
    }

    public class EncodeNewCardCommand : EncodeCardBaseCommand
    {
        public EncodeNewCardCommand(string[] doorIds, string encoderID, DateTime expirationDate)
            : base(doorIds, encoderID, expirationDate) { }


        public override string Endpoint => "cards?action=encode&autoJoin=true&encoder=" + EncoderId + "&overwriteValidCard=true";
    }

    public class EncodeJoinerCardCommand : EncodeCardBaseCommand
    {
        public EncodeJoinerCardCommand(string[] doorIds, string encoderID, DateTime expirationDate) 
            : base(doorIds, encoderID, expirationDate) { }

      
        /// <summary>
        /// This endpoint string matches EncodeNewCardCommand's character for character.
        /// </summary>
        public override string Endpoint => "cards?action=encode&autoJoin=true&encoder=" + EncoderId + "&overwriteValidCard=true";
    }

}
