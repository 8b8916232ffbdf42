using System;
using System.Linq;
using System.Net.Sockets;
using log4net;

namespace Calmezo.Connector.Modularity.Fias
{
    /// <summary>
    /// Data structure for relation between socket and buffers.
    /// </summary>
    public class FiasConnection
    {
        private static readonly Int32 BufferSize = 1024;
        private static readonly TimeSpan AnswerTimeout = TimeSpan.FromMinutes(1);
        /// <summary>
        /// Filled by the server's receive callback and drained by ReadAnswer on another thread,
        /// first in, first out.
        /// </summary>
        private readonly System.Collections.Concurrent.BlockingCollection<String> answers = new System.Collections.Concurrent.BlockingCollection<String>();

        /// <summary>
        /// Initializes a new instance of the <see cref="FiasConnection"/> class.
        /// </summary>
        /// <param name="socket">The socket.</param>
        /// <param name="log">The log.</param>
        public FiasConnection(Socket socket, ILog log)
        {
            Socket = socket;
            Buffer = new Byte[BufferSize];
            Log = log;
        }

        /// <summary>
        /// Gets the socket.
        /// </summary>
        public Socket Socket { get; }

        /// <summary>
        /// Gets the buffer.
        /// </summary>
        public Byte[] Buffer { get; }

        private ILog Log { get; }

        /// <summary>
        /// Reads the and sets the specified socket.
        /// </summary>
        /// <returns></returns>
        public String Read()
        {
            // Keeps receiving until a read yields non-blank text; reads holding only STX/ETX bytes
            // or whitespace are skipped.
            while (true)
            {
                var received = Socket.Receive(Buffer);
                // Only the first received bytes are valid; the rest of Buffer still holds earlier
                // data. One call returns at most 1024 bytes.
                var message = this.ParseResponse(Buffer.Take(received).ToArray());

                if (!message.Trimmed().IsEmptyOrWhitespace())
                {
                    return message;
                }
            }
        }

        /// <summary>
        /// Waits for a message that the server received and did not answer itself, such as a key answer.
        /// </summary>
        public String ReadAnswer()
        {
            // Blocks for up to one minute, then throws ConnectorException.
            if (!this.answers.TryTake(out var message, AnswerTimeout))
            {
                throw new ConnectorException("No answer from the FIAS client.");
            }

            return message;
        }

        /// <summary>
        /// Each answer is handed to exactly one ReadAnswer call.
        /// </summary>
        internal void AddAnswer(String message) => this.answers.Add(message);

        /// <summary>
        /// Sends the message through socket.
        /// </summary>
        /// <param name="data">The data.</param>
        /// <returns>Succesful flag.</returns>
        public Boolean Send(Byte[] data)
        {
            // Only SocketException is turned into false; any other exception reaches the caller.
            try
            {
                this.Socket.Send(data);
                return true;
            }
            catch (SocketException ex)
            {
                this.Log.LogWarning("[Fias] Exception while data sending.", new { e = ex });
            }

            return false;
        }

        private String ParseResponse(Byte[] bytes)
        {
            var endOfMessageTransmission = 3;
            var startOfMessageTransmission = 2;

            // STX (2) and ETX (3) are removed wherever they occur, not only at the ends; ASCII
            // decoding turns bytes above 127 into '?'.
            var clearMessage = bytes.Where(b => b != endOfMessageTransmission && b != startOfMessageTransmission).ToArray();
            return System.Text.Encoding.ASCII.GetString(clearMessage);
        }
    }
}
