/*
 * Payment line of a bill, typed by a PaymentType that JSON reads and writes by its enum name.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Calmezo.Connector.Modules.FiscalMachineModules
{
    using EpsonFPII;

    public sealed class AccountingItemPayment : AccountingItem
    {
        [JsonConverter(typeof(StringEnumConverter))]
        public PaymentType SubType { get; set; }
    }
}
