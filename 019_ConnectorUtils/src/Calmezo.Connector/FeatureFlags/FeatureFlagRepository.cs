/*
 * Answers boolean feature-flag questions through a LaunchDarkly client built from the
 * configuration's SDK key, scoping each query to a user keyed by the given id.
 */
namespace Calmezo.Connector.FeatureFlags
{
    using LaunchDarkly.Client;

    public sealed class FeatureFlagRepository
    {
        private bool DefaultValue { get; }
        private User DefaultUser { get; }
        private LdClient Client { get; }

        public FeatureFlagRepository(FeatureFlagConfiguration configuration)
        {
            Client = new LdClient(configuration.SdkKey);
            DefaultValue = configuration.DefaultValue;
            DefaultUser = User.WithKey("default");
        }

        public bool IsRfidParsingEnabled(string enterpriseId)
        {
            return Get("wc-rfid-enabled", enterpriseId);
        }

        private bool Get(string key)
        {
            return Get(key, DefaultUser);
        }

        private bool Get(string key, string scope)
        {
            // An empty or whitespace scope falls back to the shared user keyed "default", so every
            // unscoped caller sees the same variation.
            var user = scope.IsEmptyOrWhitespace() ? DefaultUser : User.WithKey(scope);
            return Get(key, user);
        }

        private bool Get(string key, User user)
        {
            // Without a client the configured default is returned directly; otherwise it is passed
            // to the client as the fallback value.
            return Client.IsNotNull() ? Client.BoolVariation(key, user, DefaultValue) : DefaultValue;
        }
    }
}
