/*
 * Sends newline-terminated UTF-8 text over a named pipe that a subclass opens, closes and supplies
 * through GetPipe. IsReady and SendMessage both go through the shared Locker. A send that fails is
 * caught and passed to ErrorOccured handlers, so it never reaches the caller.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using Calmezo.Connector.Threading;

namespace Calmezo.Connector.MainApp
{
    /// <summary>
    /// A named-pipe connector between the watcher and the main application; messages are lines of UTF-8 text.
    /// </summary>
    public abstract class IPCConnectorBase : IDisposable
    {
        protected IPCConnectorBase(string namedPipeName)
        {
            Check.ThrowIfArgIsNull(namedPipeName, nameof(namedPipeName));
            NamedPipeName = namedPipeName;
        }

        public event EventHandler<ExceptionEventArgs> ErrorOccured;

        public string NamedPipeName { get; }

        /// <summary>
        /// By default IsPipeReady only checks for a non-null pipe; a subclass may override it with
        /// a stricter test.
        /// </summary>
        public bool IsReady => Locker.ReadOnly(() => IsPipeReady(GetPipe()));

        /// <summary>
        /// SupportsRecursion lets a thread that already holds this lock take it again instead of
        /// throwing.
        /// </summary>
        protected ReaderWriterLockSlim Locker { get; } = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);

        public abstract void Connect();

        public abstract void Disconnect();

        public void SendMessage(string message)
        {
            try
            {
                Locker.Write(() =>
                {
                    var pipe = GetPipe();
                    // The IOException is caught below like any write error, so callers learn that
                    // the pipe is not ready only through ErrorOccured.
                    if (!IsPipeReady(pipe))
                    {
                        throw new IOException($"Pipe '{NamedPipeName}' is not connected.");
                    }

                    // The trailing newline ends the line for a line-based reader. A null message
                    // still sends an empty line, because null + "\n" is "\n" in C#.
                    var data = Encoding.UTF8.GetBytes(message + "\n");
                    pipe.Write(data, 0, data.Length);
                    pipe.Flush();
                });
            }
            catch (Exception e)
            {
                OnErrorOccured(new ExceptionEventArgs(e));
            }
        }

        /// <summary>
        /// This is an explicit implementation, so it is reachable only through an IDisposable
        /// reference, and all it does is Disconnect.
        /// </summary>
        void IDisposable.Dispose() => Disconnect();

        protected abstract PipeStream GetPipe();

        protected virtual bool IsPipeReady(PipeStream stream) => stream != null;

        protected virtual void OnErrorOccured(ExceptionEventArgs args) => ErrorOccured.Raise(this, args);
    }
}
