/*
 * Carries the fallback boolean and optional SDK key that the flag repository reads once at
 * construction.
 */
namespace Calmezo.Connector.FeatureFlags
{
    public sealed class FeatureFlagConfiguration
    {
        public FeatureFlagConfiguration(bool defaultValue, string sdkKey = null)
        {
            DefaultValue = defaultValue;
            SdkKey = sdkKey;
        }

        public bool DefaultValue { get; }
        public string SdkKey { get; }
    }
}
