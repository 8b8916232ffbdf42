using System;

namespace Calmezo.Connector.Modularity.Fias
{
    /// <summary>
    /// Supported nby connector types of fias.
    /// </summary>
    public enum FiasMessageType
    {
        /// <summary>
        /// Record codes: LS, LD, LR, KR, KA and LA (stay alive).
        /// </summary>
        LinkStart,
        LinkDescription,
        RecordIdentity,
        KeyRequest,
        KeyAnswer,
        StayAlive,

        Unknown
    }

    /// <summary>
    /// Wrapper class for fias message with extended info.
    /// </summary>
    public class TypedFiasMessage
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="TypedFiasMessage"/> class.
        /// </summary>
        /// <param name="fiasMessage">The fias message.</param>
        public TypedFiasMessage(String fiasMessage)
        {
            // Throws ConnectorException for blank input, so every instance holds a non-blank
            // Message.
            this.Type = this.GetType(fiasMessage);
            this.Message = fiasMessage;
        }

        /// <summary>
        /// Gets the message.
        /// </summary>
        public String Message { get; }

        /// <summary>
        /// Gets the type.
        /// </summary>
        public FiasMessageType Type { get; }

        /// <summary>
        /// Determines whether this instance is key answer.
        /// </summary>
        public Boolean IsKeyAnswer => this.Type.SafeEquals(FiasMessageType.KeyAnswer);

        /// <summary>
        /// Determines whether this instance is link start.
        /// </summary>
        public Boolean IsLinkStart => this.Type.SafeEquals(FiasMessageType.LinkStart);

        /// <summary>
        /// Determines whether this instance is link description.
        /// </summary>
        public Boolean IsLinkDescription => this.Type.SafeEquals(FiasMessageType.LinkDescription);

        /// <summary>
        /// Determines whether this instance is record identity.
        /// </summary>
        public Boolean IsRecordIdentity => this.Type.SafeEquals(FiasMessageType.RecordIdentity);

        /// <summary>
        /// Determines whether this instance is stay alive.
        /// </summary>
        public Boolean IsStayAlive => this.Type.SafeEquals(FiasMessageType.StayAlive);

        /// <summary>
        /// Determines whether this instance is controll.
        /// </summary>
        public Boolean IsControll => this.IsStayAlive || this.IsLinkDescription || this.IsLinkStart || this.IsRecordIdentity;

        /// <summary>
        /// Determines whether this instance is unknown.
        /// </summary>
        public Boolean IsUnknown => this.Type.SafeEquals(FiasMessageType.Unknown);

        private FiasMessageType GetType(String message)
        {
            if (message.IsEmptyOrWhitespace())
            {
                throw new ConnectorException("Invalid message value.");
            }

            // ACK characters (\x06) are removed before the record code is read.
            var cleared = message.Replace("\x06", "");

            // The code is matched together with its trailing field separator, e.g. "LS|"; anything
            // else becomes Unknown.
            var txt = cleared.SafeSubstring(3);
            switch (txt)
            {
                case "LS|":
                    return FiasMessageType.LinkStart;

                case "KA|":
                    return FiasMessageType.KeyAnswer;

                case "KR|":
                    return FiasMessageType.KeyRequest;

                case "LD|":
                    return FiasMessageType.LinkDescription;

                case "LR|":
                    return FiasMessageType.RecordIdentity;

                // "LA|" is treated as a stay-alive message.
                case "LA|":
                    return FiasMessageType.StayAlive;

                // Unknown is not a control type, so FiasServer queues such messages as answers.
                default:
                    return FiasMessageType.Unknown;
            }
        }
    }
}
