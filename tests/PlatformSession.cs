/*
 * Starts a PlatformStandin on a free port and signs in to it with the connector token through
 * RestApiClient. The resulting address and access token become the ConnectionConfiguration handed
 * to plugins, and CallsTo reads back the request bodies the platform received.
 */
using System;
using System.Linq;
using Calmezo.Connector.Modularity;
using Calmezo.Connector.ServerApi.V1;
using Calmezo.Standins;
using Newtonsoft.Json.Linq;

namespace Calmezo.Connector.Tests
{
    /// <summary>A platform stand-in signed in to through RestApiClient, as plugins get it in their ConnectionConfiguration.</summary>
    sealed class PlatformSession : IDisposable
    {
        public PlatformSession()
        {
            Platform = new PlatformStandin(Ports.Free(), "connector-token") { Output = line => { } };
            Platform.Start();
            // Signing in before any plugin runs means every platform call is made with a valid
            // access token.
            var accessToken = new RestApiClient(Platform.Address, null, "connector-token").SignIn().AccessToken;
            Configuration = new ConnectionConfiguration(Platform.Address, accessToken, null);
        }

        public PlatformStandin Platform { get; }
        public ConnectionConfiguration Configuration { get; }

        /// <summary>
        /// Keys are matched only by their ending, so "payments/updateState" matches whatever prefix
        /// the API path has.
        /// </summary>
        public JObject[] CallsTo(string pathEnd) => Platform.Calls.Where(c => c.Key.EndsWith(pathEnd)).Select(c => c.Value).ToArray();

        public void Dispose() => Platform.Dispose();
    }
}
