/*
 * Refund line for a rebate bill. The constructor stores the absolute amount, so a revenue item of
 * -15 gives unitPrice="15", and it passes no justification, which XmlValue does not write.
 */
using System;

namespace Calmezo.Connector.Modules.FiscalMachineModules.EpsonFPII.Items
{
    public sealed class PrintRecordRefund : EpsonRecordItem
    {
        public PrintRecordRefund(decimal amount, int department, int quantity, string description)
            : base(description, department, null)
        {
            Amount = Math.Abs(amount);
            Quantity = quantity;
        }

        public int Quantity { get; }
        public decimal Amount { get; set; }

        public override string XmlValue =>
            System.FormattableString.Invariant($"<printRecRefund operator=\"2\" message=\"{Description}\" quantity=\"{Quantity}\" department=\"{Department}\" unitPrice=\"{Amount}\" />");
    }
}
