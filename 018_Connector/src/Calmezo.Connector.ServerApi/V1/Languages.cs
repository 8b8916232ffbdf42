/*
 * Holds the culture code for English as a compile-time constant.
 */
namespace Calmezo.Connector.ServerApi.V1
{
    public static class Languages
    {
        public static class English
        {
            public const string Code = "en-US";
        }
    }
}
