/*
 * Wraps a single read-only value of any type, set at construction.
 */
namespace Calmezo.Connector.ServerApi.V1.Params
{
    public sealed class UpdateValue<T>
    {
        public UpdateValue(T value)
        {
            Value = value;
        }

        public T Value { get; }
    }
}
