/*
 * The request body for the payments/updateState call, holding the outcome of a payment and
 * optional card details. Enum states are stored as their names, so the posted JSON holds strings.
 */
using System;

namespace Calmezo.Connector.ServerApi.V1.Params
{
    public sealed class UpdatePaymentStateParameters
    {
        public UpdatePaymentStateParameters(Guid? paymentId, PaymentState state, string receiptData, string paymentGatewayId, CreditCard creditCard = null)
        {
            // The id may be null, and the constructor passes it through unchecked.
            PaymentId = paymentId;
            // ToString gives the member name; for example, PaymentState.Charged becomes "Charged".
            // A value outside the enum would give its number as text.
            State = state.ToString();
            ReceiptData = receiptData;
            PaymentGatewayId = paymentGatewayId;
            CreditCard = creditCard;
        }

        public Guid? PaymentId { get; }

        public string State { get; }

        public string ReceiptData { get; }

        public string PaymentGatewayId { get; }

        public CreditCard CreditCard { get; }
    }

    /// <summary>
    /// Card details go into the body as a nested object, because PostJson copies only the top-level
    /// properties.
    /// </summary>
    public sealed class CreditCard
    {
        public CreditCard(string number, string type, string name)
        {
            Number = number;
            Type = type;
            Name = name;
        }

        public string Number { get; }

        public string Type { get; }

        public string Name { get; }
    }

    /// <summary>
    /// These member names are what the server receives, because the parameter constructors store
    /// state.ToString().
    /// </summary>
    public enum PaymentState
    {
        Charged,
        Failed
    }

    public enum PreauthorizationState
    {
        Failed,
        Chargeable
    }
}
