/*
 * The request body for the preauthorizations/updateState call. It is built like the payment update
 * body, with the state stored by its enum name.
 */
using System;

namespace Calmezo.Connector.ServerApi.V1.Params
{
    public sealed class UpdatePreauthorizationStateParameters
    {
        public UpdatePreauthorizationStateParameters(Guid preauthorizationId, PreauthorizationState state, string paymentGatewayId, CreditCard creditCard = null)
        {
            PreauthorizationId = preauthorizationId;
            State = state.ToString();
            PaymentGatewayId = paymentGatewayId;
            CreditCard = creditCard;
        }

        /// <summary>
        /// The constructor takes a non-nullable Guid, so this nullable property always has a value
        /// once the object is constructed.
        /// </summary>
        public Guid? PreauthorizationId { get; }

        public string State { get; }

        public string PaymentGatewayId { get; }

        public CreditCard CreditCard { get; }
    }
}
