/*
 * Rebated receipt fields: an optional number and sequence, and a UTC time kept as a string.
 */
namespace Calmezo.Connector.Modules.FiscalMachineModules
{
    public sealed class ItalianFiscalMachineData
    {
        public int? RebatedReceiptNumber { get; set; }
        public int? RebatedReceiptSequence { get; set; }
        public string RebatedReceiptDateTimeUtc { get; set; }
    }
}
