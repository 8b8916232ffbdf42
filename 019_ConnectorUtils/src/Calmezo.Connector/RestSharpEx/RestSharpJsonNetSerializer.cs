/*
 * Plugs Json.NET into RestSharp. Serialize writes an object to a JSON string, and Deserialize
 * reads the response's Content text; both use the one JsonSerializer held by the instance.
 */
using System.IO;
using Newtonsoft.Json;
using RestSharp;
using RestSharp.Deserializers;
using RestSharp.Serializers;

namespace Calmezo.Connector.RestSharpEx
{
    /// <summary>
    /// RestSharp serializer and deserializer over Json.NET.
    /// </summary>
    public class RestSharpJsonNetSerializer : ISerializer, IDeserializer
    {
        /// <summary>
        /// CreateDefault applies JsonConvert.DefaultSettings when they are set, so global Json.NET
        /// settings also govern this serializer.
        /// </summary>
        readonly JsonSerializer serializer = JsonSerializer.CreateDefault();

        public string ContentType { get; set; } = "application/json";

        public string Serialize(object obj)
        {
            using (var writer = new StringWriter())
            {
                serializer.Serialize(writer, obj);
                return writer.ToString();
            }
        }

        public T Deserialize<T>(IRestResponse response)
        {
            using (var reader = new JsonTextReader(new StringReader(response.Content)))
            {
                return serializer.Deserialize<T>(reader);
            }
        }
    }
}
