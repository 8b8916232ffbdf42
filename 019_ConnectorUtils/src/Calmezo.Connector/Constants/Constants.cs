/*
 * Holds shared constant texts: a justification string for catch-all warning suppressions, and the
 * platform addresses treated as testing environments.
 */
namespace Calmezo.Connector.Constants
{
    public static class Constant
    {
        public const string CatchAllSuppressionJustification = "Errors are logged and must not stop the caller.";
    }

    public static class GlobalConstants
    {
        /// <summary>
        /// Platform addresses whose client token is ConnectorSettings.TestingClientToken.
        /// </summary>
        public static readonly string[] TestingEnvironments = { "https://playground.platform.example", "https://demo.platform.example" };
    }
}

