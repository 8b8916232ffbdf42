using System;
using System.Linq;

namespace Calmezo.Connector.Modularity.Fias
{
    /// <summary>
    /// Fias message for key response message.
    /// </summary>
    public class FiasKeyAnswerMessage
    {
        private static readonly String StatusPart = "AS";
        private static readonly String MessagePart = "CT";

        /// <summary>
        /// Initializes a new instance of the <see cref="FiasKeyAnswerMessage"/> class.
        /// </summary>
        /// <param name="message">The message.</param>
        public FiasKeyAnswerMessage(String message)
        {
            // Fields are separated by '|'; the first field starting with "AS" is the status and
            // the first starting with "CT" is the text.
            var messageParts = message.Split('|');

            var statusPart = messageParts.FirstOrDefault(p => p.StartsWith(StatusPart)).OrIfEmpty(String.Empty);
            var messagePart = messageParts.FirstOrDefault(p => p.StartsWith(MessagePart)).OrIfEmpty(String.Empty);

            // Only a status field of exactly "ASOK" counts as success; a missing AS field gives
            // false.
            this.Successful = statusPart.SafeEquals(StatusPart + "OK");
            // Keeps the text after the two-letter "CT" prefix.
            this.Message = messagePart.SafeSubstring(MessagePart.Length, messagePart.Length);
        }

        /// <summary>
        /// Gets a value indicating whether [is successful].
        /// </summary>
        public Boolean Successful { get; }

        /// <summary>
        /// Gets the message.
        /// </summary>
        public String Message { get; }
    }
}
