/*
 * Client end of a named-pipe connection: Connect opens a NamedPipeClientStream inside the base
 * class's locker, and Disconnect and Dispose both clear the stream through the Pipe setter, which
 * disposes the previous one. The base class reaches the stream through GetPipe and judges it with
 * IsPipeReady, which here also demands a live connection.
 */
using System;
using System.IO.Pipes;
using Calmezo.Connector.Threading;

namespace Calmezo.Connector.MainApp.IPC
{
    public sealed class IpcClientConnector : IPCConnectorBase, IDisposable
    {
        public IpcClientConnector() : this(DefaultNamedPipeName)
        {
        }

        public IpcClientConnector(string namedPipeName) : base(namedPipeName)
        {
        }

        private NamedPipeClientStream Pipe
        {
            get { return pipe; }
            // Assigning the current stream again does nothing; otherwise the old stream is
            // disposed before the new one is stored, so assigning null closes the connection.
            set
            {
                Locker.Read(() =>
                {
                    if (value == pipe)
                        return;

                    Locker.Write(() =>
                    {
                        var p = pipe;
                        if (Check.IsNotNull(p))
                            p.Dispose();

                        pipe = value;
                    });
                });
            }
        }

        public override void Connect()
        {
            Locker.TripleCheckedAction(() => !IsReady, () =>
            {
                var p = new NamedPipeClientStream(NamedPipeName);
                Pipe = p;

                p.Connect();
            });
        }

        public override void Disconnect()
        {
            Pipe = null;
        }

        public void Dispose()
        {
            Pipe = null;
        }

        protected override PipeStream GetPipe()
        {
            return Pipe;
        }

        protected override bool IsPipeReady(PipeStream stream)
        {
            // A stream that exists but has not connected, or has dropped, counts as not ready.
            return base.IsPipeReady(stream) && stream.IsConnected;
        }

        private NamedPipeClientStream pipe;
        public const string DefaultNamedPipeName = "DefaultIpcClient";
    }
}
