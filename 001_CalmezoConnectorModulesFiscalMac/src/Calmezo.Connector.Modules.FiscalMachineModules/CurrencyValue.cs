/*
 * Decimal amount in a named currency, with a tax rate that may be null.
 */
namespace Calmezo.Connector.Modules.FiscalMachineModules
{
    public sealed class CurrencyValue
    {
        public string Currency { get; set; }
        public decimal Value { get; set; }
        public decimal? TaxRate { get; set; }
    }
}
