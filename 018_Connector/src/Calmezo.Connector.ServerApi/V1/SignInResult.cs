/*
 * The result of sign-in: an access token, the enterprise's id, name and time zone, and the command
 * fetch period in milliseconds, on top of the common status fields.
 */
namespace Calmezo.Connector.ServerApi.V1
{
    public sealed class SignInResult : ResultBase
    {
        public string AccessToken { get; set; }
        public Enterprise Enterprise { get; set; }
        public double CommandFetchPeriodMilliseconds { get; set; }
    }

    public sealed class Enterprise
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string TimeZoneIdentifier { get; set; }
    }
}
