/*
 * Wraps any value in an UpdateValue so callers can write value.ToUpdateValue().
 */
namespace Calmezo.Connector.ServerApi.V1
{
    public static class ApiClientExtensions
    {
        public static Params.UpdateValue<T> ToUpdateValue<T>(this T value)
        {
            return new Params.UpdateValue<T>(value);
        }
    }
}
