/*
 * Wraps a device's raw SOAP reply, keeping the original text and deserializing it at once into a
 * FiscalResponse.
 */
namespace Calmezo.Connector.Modules.FiscalMachineModules.EpsonFPII
{
    using System.IO;
    using System.Text;
    using System.Xml.Serialization;
    using Result;

    public sealed class EpsonFPIIResult
    {
        public EpsonFPIIResult(string rawResponse)
        {
            RawResponse = rawResponse;
            // Parsing runs in the constructor, so malformed XML throws here rather than on a later
            // property read.
            ParseResponse(rawResponse);
        }

        public string RawResponse { get; internal set; }
        public FiscalResponse Response { get; internal set; }

        private void ParseResponse(string response)
        {
            var serializer = new XmlSerializer(typeof(SoapEnvelope));

            // The string is encoded as UTF-8 bytes so that XmlSerializer can read it from a
            // stream.
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(response)))
            {
                var result = (SoapEnvelope)serializer.Deserialize(stream);
                // If the reply has no Body element, Body stays null and this line throws.
                Response = result.Body.FiscalResponse;
            }
        }
    }
}
