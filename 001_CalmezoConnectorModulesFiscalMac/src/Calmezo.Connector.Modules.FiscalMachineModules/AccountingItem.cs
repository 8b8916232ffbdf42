/*
 * Common base for bill lines: an identifier, a name and a currency amount.
 */
namespace Calmezo.Connector.Modules.FiscalMachineModules
{
    using System;

    public abstract class AccountingItem
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public CurrencyValue Amount { get; set; }
    }
}
