/*
 * Exception event arguments with a settable Handled flag, which stays false until a handler sets
 * it.
 */
namespace Calmezo.Connector
{
    public class HandleableExceptionEventArgs : ExceptionEventArgs
    {
        public HandleableExceptionEventArgs(System.Exception exception) : base(exception)
        {
        }

        public bool Handled { get; set; }
    }
}
