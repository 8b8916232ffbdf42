using Calmezo.Connector.Modularity.Fias;

namespace Calmezo.Connector.Modularity.Commands
{
    /// <summary>
    /// Mutable command. ReadOnlyPluginCommand wraps this same instance, so changes made here show
    /// through every wrapper.
    /// </summary>
    public class PluginCommand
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

        /// <summary>
        /// Written through ReadOnlyPluginCommand.SetPreviousReportedState, the one setter the
        /// read-only wrapper exposes.
        /// </summary>
        public PluginCommandState PreviousReportedServerState { get; set; }

        public object InputData { get; set; }

        public ConnectionConfiguration ConnectionConfiguration { get; set; }

        public FiasServer Server { get; set; }

        public string ClientSideErrorMessage { get; set; }

        /// <summary>
        /// Sets the error state.
        /// </summary>
        /// <param name="clientSideErrorMessage">The client side error message.</param>
        public void SetErrorState(string clientSideErrorMessage)
        {            
            // Only the message and State change here. No event is raised, so listeners see the
            // error only when they next read the command.
            this.ClientSideErrorMessage = clientSideErrorMessage;
            this.State = PluginCommandState.Error;
        }

        /// <summary>
        /// This metod is invoked by Newtonsoft.Json serializer because of its naming convention.
        /// </summary>
        /// <returns></returns>
        public bool ShouldSerializeConnectionConfiguration()
        {
            // Don't serialize connection configuration because the secret can't be transported to the Client in this way
            return false;
        }
    }
}
