/*
 * Tagged assignee value; FiscalMachinePlugin turns Value into a string and parses that as JSON.
 */
namespace Calmezo.Connector.Modules.FiscalMachineModules
{
    public sealed class BillAssigneeData
    {
        public BillAssigneeDataDiscriminator Discriminator { get; set; }
        public object Value { get; set; }
    }
}
