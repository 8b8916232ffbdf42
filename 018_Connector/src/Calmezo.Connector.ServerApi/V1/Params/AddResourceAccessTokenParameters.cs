/*
 * Wraps a sequence of token data items as the parameters for adding resource access tokens.
 */
using System.Collections.Generic;
using Calmezo.Connector.ServerApi.V1.Params.AddResourceAccessToken;

namespace Calmezo.Connector.ServerApi.V1.Params
{
    public sealed class AddResourceAccessTokenParameters
    {
        public AddResourceAccessTokenParameters(IEnumerable<ResourceAccessTokenDataParameters> resourceAccessTokenParameters)
        {
            // The reference is stored as given, so a lazy sequence is re-evaluated on each
            // enumeration and null is accepted.
            ResourceAccessTokenParameters = resourceAccessTokenParameters;
        }
        public IEnumerable<ResourceAccessTokenDataParameters> ResourceAccessTokenParameters { get; }
    }
}
