/*
 * Holds the read-only settings for one Payworks payment or preauthorization run, as built from
 * device command data. Which kind of run it is follows from which id is present. The merchant
 * secret key is left out whenever Json.NET serializes an instance.
 */
using System;
using System.Collections.Generic;
using Calmezo.Connector.Modules.CardReaderModules.Payworks.Messages;
using Newtonsoft.Json;

namespace Calmezo.Connector.Modules.CardReaderModules.Payworks
{
    public class PayworksConfiguration
    {
        public PayworksConfiguration(
            Uri url, 
            ProviderMode mode, 
            string merchantIdentifier, 
            string merchantSecretKey, 
            string descriptor,
            Guid? paymentId,
            Guid? preauthorizationId,
            string customerName,
            string terminalId,
            IEnumerable<CalmezoCreditCardTypes> acceptedCreditCards)
        {
            Url = url;
            Mode = mode;
            MerchantIdentifier = merchantIdentifier;
            MerchantSecretKey = merchantSecretKey;
            Descriptor = descriptor;
            PaymentId = paymentId;
            PreauthorizationId = preauthorizationId;
            CustomerName = customerName;
            TerminalId = terminalId;
            AcceptedCreditCards = acceptedCreditCards;
        }

        public Uri Url { get; }
        public ProviderMode Mode { get; }
        public string MerchantIdentifier { get; }
        public string MerchantSecretKey { get; }
        public string Descriptor { get; }
        public Guid? PaymentId { get; }
        public Guid? PreauthorizationId { get; }
        public string CustomerName { get; }
        public string TerminalId { get; }
        /// <summary>
        /// Stored as given; if the source is a deferred query, it is evaluated again on each
        /// enumeration.
        /// </summary>
        public IEnumerable<CalmezoCreditCardTypes> AcceptedCreditCards { get; }


        /// <summary>
        /// Both flags can be true, or both false; the plugin tests IsPaymentMode first and treats
        /// anything else as a preauthorization.
        /// </summary>
        public bool IsPaymentMode => PaymentId.HasValue;
        public bool IsPreauthorizationMode => PreauthorizationId.HasValue;

        /// <summary>
        /// Json.NET calls a method named ShouldSerialize plus the property name to decide whether
        /// to write that property; returning false keeps the secret key out of the output.
        /// </summary>
        public bool ShouldSerializeMerchantSecretKey()
        {
            return false;
        }
    }
}
