/*
 * Tags a bill's fiscal machine data. The plugin acts only on the Italian kind.
 */
namespace Calmezo.Connector.Modules.FiscalMachineModules
{
    public enum BillFiscalMachineDataDiscriminator
    {
        ItalianFiscalMachineData,
    }
}
