/*
 * A pair of old and new values, in an untyped form and in a covariant generic form.
 */
namespace Calmezo.Connector
{
    public interface IValueChangeEventArgs
    {
        object OldValue { get; }

        object NewValue { get; }
    }

    public interface IValueChangeEventArgs<out T>
    {
        T OldValue { get; }

        T NewValue { get; }
    }
}
