/*
 * Outcome labels for processing: invalid card use, charged, or preauthorization confirmed.
 */
namespace Calmezo.Connector.Modules.CardReaderModules.Payworks
{
    public enum ProcessingState
    {
        InvalidCreditCardUsage,
        PaymentCharged,
        PreauthorizationConfirmed
    }
}
