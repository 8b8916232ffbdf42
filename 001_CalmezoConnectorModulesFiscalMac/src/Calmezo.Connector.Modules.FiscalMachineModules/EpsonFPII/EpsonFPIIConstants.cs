/*
 * Enums used by the fiscal printer plugin. PaymentType member order matters, because
 * PrintRecordTotal writes each member's integer position into the XML, so reordering the members
 * changes the emitted payment codes.
 */
namespace Calmezo.Connector.Modules.FiscalMachineModules.EpsonFPII
{
    public enum OrderItemType
    {
        CancellationFee,
        Rebate,
        Deposit,
        ExchangeRateDifference,
        CustomItem,
        Surcharge,
        SurchargeDiscount,
        SpaceOrder,
        ProductOrder,
        Other,
    }

    public enum PaymentType
    {
        Cash,
        Cheque,
        CreditCard,
        Unspecified,
        BadDebts,
        WireTransfer,
        ExchangeRateDifference,
        ExchangeRoundingDifference,
        BankCharges,
        Invoice,
        Other
    }

    public enum BillType
    {
        Receipt,
        Invoice
    }
}
