/*
 * Immutable pair of an access token and a client token, set once by the constructor and never
 * checked for null or empty.
 */
namespace Calmezo.Connector.ServerApi.V1
{
    public sealed class GetAllActiveParameters
    {
        public GetAllActiveParameters(string accessToken, string clientToken)
        {
            AccessToken = accessToken;
            ClientToken = clientToken;
        }

        public string AccessToken { get; }
        public string ClientToken { get; }
    }
}
