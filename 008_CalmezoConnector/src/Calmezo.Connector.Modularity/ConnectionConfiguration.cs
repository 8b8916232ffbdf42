/*
 * An immutable set of the platform address and two tokens, given in the constructor;
 * PluginBase.AcceptCommandData attaches it to each command it queues.
 */
namespace Calmezo.Connector.Modularity
{
    public class ConnectionConfiguration
    {
        public ConnectionConfiguration(string platformAddress, string accessToken, string clientToken)
        {
            PlatformAddress = platformAddress;
            AccessToken = accessToken;
            ClientToken = clientToken;
        }

        public string PlatformAddress { get; }
        public string AccessToken { get; }
        public string ClientToken { get; }
    }
}
