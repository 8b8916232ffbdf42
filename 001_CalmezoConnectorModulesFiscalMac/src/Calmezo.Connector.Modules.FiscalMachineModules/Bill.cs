/*
 * Describes one bill for a fiscal machine: its type, its revenue and payment lines, and optional
 * assignee data.
 */
namespace Calmezo.Connector.Modules.FiscalMachineModules
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using EpsonFPII;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Converters;

    public sealed class Bill
    {
        public Guid Id { get; set; }
        /// <summary>
        /// Nullable, so a bill may carry no counter.
        /// </summary>
        public Guid? CounterId { get; set; }
        public string Number { get; set; }
        [JsonConverter(typeof(StringEnumConverter))]
        public BillType Type { get; set; }
        public bool IsInvoice => Type.SafeEquals(BillType.Invoice);
        /// <summary>
        /// Recomputed on every read by summing the revenue amounts, so lines of 10.00 and 2.50 give
        /// 12.50. It throws if Revenue or any line's Amount is null.
        /// </summary>
        public decimal TotalRevenue => Revenue.Sum(i => i.Amount.Value);
        public IEnumerable<AccountingItemRevenue> Revenue { get; set; }
        public IEnumerable<AccountingItemPayment> Payments { get; set; }
        public BillAssigneeData AssigneeData { get; set; }
    }
}
