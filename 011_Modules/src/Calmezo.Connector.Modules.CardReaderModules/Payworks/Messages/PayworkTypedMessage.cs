/*
 * Pairs a received message with its Type string, which is parsed once into PayworkMessageType, so
 * callers can classify the message through boolean properties instead of comparing strings.
 */
using System;
using Newtonsoft.Json;

namespace Calmezo.Connector.Modules.CardReaderModules.Payworks.Messages
{
    public class PayworkTypedMessage
    {
        public PayworkMessage Message { get; }
        public PayworkMessageType Type { get; }

        public PayworkTypedMessage(PayworkMessage message)
        {
            Message = message;
            // A null message throws here; every Is property below compares against this stored
            // value rather than the raw string.
            Type = message.Type.ToEnum<PayworkMessageType>();
        }

        /// <summary>
        /// IsTransaction covers both the in-progress update and the final response of an execute
        /// transaction; IsAmend below does the same for amend messages.
        /// </summary>
        public bool IsTransaction => IsTransactionUpdate || IsTransactionResult;
        public bool IsTransactionUpdate => Type.SafeEquals(PayworkMessageType.EXECUTE_TRANSACTION_UPDATE);
        public bool IsTransactionResult => Type.SafeEquals(PayworkMessageType.EXECUTE_TRANSACTION_RESPONSE);

        public bool IsAmend => IsAmendUpdate || IsAmendResult;
        public bool IsAmendUpdate => Type.SafeEquals(PayworkMessageType.AMEND_TRANSACTION_UPDATE);
        public bool IsAmendResult => Type.SafeEquals(PayworkMessageType.AMEND_TRANSACTION_RESPONSE);

        public bool IsUserActionNeeded => Type.SafeEquals(PayworkMessageType.EXECUTE_TRANSACTION_ACTION);
        public bool IsLoginResponse => Type.SafeEquals(PayworkMessageType.LOGIN_MERCHANT_RESPONSE);

    }
}
