/*
 * Holds one plugin command's identity, device details, state, input data and connection objects,
 * and lets the client mark the command as failed.
 */
namespace Calmezo.Connector.Modularity.Commands
{
    using Calmezo.Connector.FeatureFlags;
    using Calmezo.Connector.Modularity.Fias;

    public class PluginCommandContext
    {
        public string Id { get; set; }

        public string DisplayName { get; set; }

        public string DeviceId { get; set; }

        public string DeviceName { get; set; }

        public string DeviceTypeName { get; set; }

        public string CreatedUtc { get; set; }

        public int SequenceNumber { get; set; }

        public bool IsRemoved { get; set; }

        public PluginCommandState State { get; set; }

        public PluginCommandState PreviousReportedServerState { get; set; }

        public object InputData { get; set; }

        public ConnectionConfiguration ConnectionConfiguration { get; set; }

        public FiasServer Server { get; set; }

        public FeatureFlagRepository FeatureFlagRepository { get; set; }

        // Client-side only

        public string ClientSideErrorMessage { get; set; }

        /// <summary>
        /// Stores the message and sets State to Error in one call, leaving
        /// PreviousReportedServerState unchanged.
        /// </summary>
        public void SetErrorState(string clientSideErrorMessage)
        {
            ClientSideErrorMessage = clientSideErrorMessage;
            State = PluginCommandState.Error;
        }

        /// <summary>
        /// Always returns false, so serializers that follow the ShouldSerialize naming pattern
        /// leave ConnectionConfiguration out of their output.
        /// </summary>
        public bool ShouldSerializeConnectionConfiguration()
        {
            return false;
        }
    }
}
