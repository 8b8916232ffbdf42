/*
 * Identifies which kind of assignee data a bill carries: customer or company.
 */
namespace Calmezo.Connector.Modules.FiscalMachineModules
{
    public enum BillAssigneeDataDiscriminator
    {
        BillCustomerData,
        BillCompanyData
    }
}
