/*
 * Revenue line of a bill, classified by an OrderItemType that JSON reads and writes by its enum
 * name rather than a number.
 */
namespace Calmezo.Connector.Modules.FiscalMachineModules
{
    using EpsonFPII;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Converters;

    public sealed class AccountingItemRevenue : AccountingItem
    {
        [JsonConverter(typeof(StringEnumConverter))]
        public OrderItemType SubType { get; set; }
    }
}
