/*
 * Payload of a fiscal command: target API URL, machine settings as a JSON string, the bill, and
 * the bill's machine-specific data.
 */
namespace Calmezo.Connector.Modules.FiscalMachineModules
{
    public sealed class FiscalMachineCommandData
    {
        public string ApiUrl { get; set; }
        public string FiscalMachineData { get; set; }
        public Bill Bill { get; set; }
        public BillFiscalMachineData BillFiscalMachineData { get; set; }
    }
}
