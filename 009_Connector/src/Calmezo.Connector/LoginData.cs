/*
 * A plain holder of four settable strings, with no logic or validation.
 */
namespace Calmezo.Connector
{
    public class LoginData
    {
        public string AccessToken { get; set; }
        public string EnterpriseId { get; set; }
        public string EnterpriseName { get; set; }
        public string TimeZoneIdentifier { get; set; }
    }
}
