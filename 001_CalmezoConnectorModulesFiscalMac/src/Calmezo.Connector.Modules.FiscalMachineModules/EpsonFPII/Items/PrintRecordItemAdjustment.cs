/*
 * Adjustment line whose amount is stored as an absolute value: -3.20 and 3.20 both produce
 * Amount="3.20", so the sign is carried only by choosing this item type.
 */
using System;

namespace Calmezo.Connector.Modules.FiscalMachineModules.EpsonFPII.Items
{
    public sealed class PrintRecordItemAdjustment : EpsonRecordItem
    {
        public PrintRecordItemAdjustment(decimal amount, int department, string description)
            : base(description, department, "1")
        {
            Amount = Math.Abs(amount);
        }

        public decimal Amount { get; }

        public override string XmlValue =>
            System.FormattableString.Invariant($"<printRecItemAdjustment adjustmentType=\"3\" Text=\"{Description}\" Amount=\"{Amount}\" department=\"{Department}\" justification=\"{Justification}\"/>");
    }
}
