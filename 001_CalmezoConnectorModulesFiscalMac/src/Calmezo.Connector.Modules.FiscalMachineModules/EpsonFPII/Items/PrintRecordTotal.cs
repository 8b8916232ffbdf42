/*
 * Payment total line. The caller passes an unsigned amount, and the paymentType attribute is the
 * enum's integer position: Cash writes 0, Cheque 1 and CreditCard 2, the only values MapPayment
 * returns.
 */
namespace Calmezo.Connector.Modules.FiscalMachineModules.EpsonFPII.Items
{
    public sealed class PrintRecordTotal : EpsonRecordItem
    {
        public PrintRecordTotal(decimal paymentAmount, PaymentType paymentType, string description)
            : base(description, 0, "1")
        {
            PaymentAmount = paymentAmount;
            PaymentType = paymentType;
        }

        public decimal PaymentAmount { get; }
        public PaymentType PaymentType { get; }

        public override string XmlValue => 
            System.FormattableString.Invariant($"<printRecTotal description=\"{Description}\" payment=\"{PaymentAmount}\" paymentType=\"{(int)PaymentType}\" justification=\"{Justification}\"/>");
    }
}
