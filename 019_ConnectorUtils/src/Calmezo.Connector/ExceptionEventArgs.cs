/*
 * Event arguments that carry one exception, set only through the constructor.
 */
using System;

namespace Calmezo.Connector
{
    public class ExceptionEventArgs : EventArgs
    {
        public ExceptionEventArgs(System.Exception exception)
        {
            Exception = exception;
        }

        public System.Exception Exception { get; private set; }
    }
}
