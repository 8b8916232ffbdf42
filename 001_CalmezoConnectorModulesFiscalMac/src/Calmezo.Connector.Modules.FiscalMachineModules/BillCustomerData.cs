/*
 * Customer details that GetBillCustomerData parses out of an assignee value.
 */
namespace Calmezo.Connector.Modules.FiscalMachineModules
{
    public sealed class BillCustomerData
    {
        public string ItalianFiscalCode { get; set; }
    }
}
