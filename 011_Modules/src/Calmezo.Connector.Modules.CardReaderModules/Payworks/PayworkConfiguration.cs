/*
 * Bundles connection, merchant, payment and terminal values into one object whose get-only
 * properties are set once by the constructor and cannot be reassigned afterwards.
 */
using System;
using System.Collections.Generic;

namespace Calmezo.Connector.Modules.CardReaderModules.Payworks
{
    public class PayworkConfiguration
    {
        /// <summary>
        /// Stores each argument as given, with no checks, so null or empty values pass straight
        /// through to the properties.
        /// </summary>
        public PayworkConfiguration(
            Uri url,
            string merchantIdentifier,
            string merchantSecretKey,
            string descriptor,
            Guid paymentId,
            string customerName,
            string terminalId,
            IEnumerable<CalmezoCreditCardTypes> acceptedCreditCards)
        {
            Url = url;
            MerchantIdentifier = merchantIdentifier;
            MerchantSecretKey = merchantSecretKey;
            Descriptor = descriptor;
            PaymentId = paymentId;
            CustomerName = customerName;
            TerminalId = terminalId;
            // Keeps the caller's sequence by reference; a list changed later, or a lazy query, is
            // seen anew on each enumeration.
            AcceptedCreditCards = acceptedCreditCards;
        }

        public Uri Url { get; }

        public string MerchantIdentifier { get; }

        public string MerchantSecretKey { get; }

        public string Descriptor { get; }

        public Guid PaymentId { get; }

        public string CustomerName { get; }

        public string TerminalId { get; }

        public IEnumerable<CalmezoCreditCardTypes> AcceptedCreditCards { get; }
    }
}
