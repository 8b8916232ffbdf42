/*
 * Defines two exceptions that carry a payment transaction state, receipt text and gateway id
 * alongside the error message. The internal one is built from a plain message; the public one is
 * built from another exception and copies its message.
 */
using System;

namespace Calmezo.Connector.Modules.CardReaderModules.Payworks
{
    internal class PayworkException : Exception
    {
        public PaymentTransactionState State;

        public PayworkException(PaymentTransactionState state, string message, string customerReceipt = null, string paymentGatewayId = null)
            : base(message)
        {
            State = state;
            ReceiptData = customerReceipt;
            PaymentGatewayId = paymentGatewayId;
        }

        public string ReceiptData { get; }
        public string PaymentGatewayId { get; }
    }


    public class PayworkResultException : Exception
    {
        /// <summary>
        /// The plugin's error path reads State, ReceiptData and PaymentGatewayId from this type to
        /// report a failure to the platform. Only the original's message is kept: it is not passed
        /// on as InnerException, and a null original throws.
        /// </summary>
        public PayworkResultException(
            PaymentTransactionState state,
            Exception original,
            string receiptData,
            string paymentGatewayId)
            : base(original.Message)
        {
            State = state;
            ReceiptData = receiptData;
            PaymentGatewayId = paymentGatewayId;
        }

        public PaymentTransactionState State { get; }
        public string ReceiptData { get; }
        public string PaymentGatewayId { get; }
    }
}
