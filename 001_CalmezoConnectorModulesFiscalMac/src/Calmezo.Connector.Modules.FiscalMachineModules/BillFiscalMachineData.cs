/*
 * Tagged machine-specific bill data; GetBillFiscalMachineData parses Value's string form into
 * ItalianFiscalMachineData.
 */
namespace Calmezo.Connector.Modules.FiscalMachineModules
{
    public sealed class BillFiscalMachineData
    {
        public BillFiscalMachineDataDiscriminator Discriminator { get; set; }
        public object Value { get; set; }
    }
}
