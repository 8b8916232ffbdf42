namespace Calmezo.Connector
{
    public class HandelableExceptionEventArgs : ExceptionEventArgs
    {
        public HandelableExceptionEventArgs(System.Exception exception) : base(exception)
        {
        }

        public bool Handled { get; set; }
    }
}
