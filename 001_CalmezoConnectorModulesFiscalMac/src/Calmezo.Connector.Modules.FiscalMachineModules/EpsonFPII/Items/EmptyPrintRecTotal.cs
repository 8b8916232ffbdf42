namespace Calmezo.Connector.Modules.FiscalMachineModules.EpsonFPII.Items
{
    /// <summary>
    /// This total will be inserted when there are no payments.
    /// </summary>
    public sealed class EmptyPrintRecTotal : EpsonRecordItem
    {
        /// <summary>
        /// No description, department or justification, because the emitted tag carries no
        /// attributes.
        /// </summary>
        public EmptyPrintRecTotal() : base(null, 0, null)
        {
        }

        public override string XmlValue => "<printRecTotal />";
    }
}
