/*
 * The body for the commands/update call. RestApiClient flattens these properties into the posted
 * JSON alongside the tokens, language code and client name.
 */
namespace Calmezo.Connector.ServerApi.V1
{
    public sealed class UpdateCommandParameters
    {
        public string CommandId { get; set; }
        public string State { get; set; }
        public double Progress { get; set; }
        public object Result { get; set; }
        public string Notes { get; set; }
    }
}
