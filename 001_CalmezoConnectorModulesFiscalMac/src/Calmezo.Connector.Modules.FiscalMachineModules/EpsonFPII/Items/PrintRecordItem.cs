/*
 * Sale line with a quantity and a unit price. XmlValue uses invariant formatting, so 12.5 is
 * written as 12.5 whatever the host culture, and the constructor fixes Justification at 1.
 */
namespace Calmezo.Connector.Modules.FiscalMachineModules.EpsonFPII.Items
{
    public sealed class PrintRecordItem : EpsonRecordItem
    {
        public PrintRecordItem(decimal amount, int department, int quantity, string description)
            : base(description, department, "1")
        {
            Amount = amount;
            Quantity = quantity;
        }

        public int Quantity { get; }
        public decimal Amount { get; set; }

        public override string XmlValue =>
            System.FormattableString.Invariant($"<printRecItem description=\"{Description}\" quantity=\"{Quantity}\" unitPrice=\"{Amount}\" department=\"{Department}\" justification=\"{Justification}\"/>");
    }
}
