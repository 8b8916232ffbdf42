/*
 * Base for every receipt line serialized to XML. The constructor XML-escapes the description once,
 * so subclasses can put Description straight into attribute values. Justification is stored
 * exactly as given.
 */
using System.Security;

namespace Calmezo.Connector.Modules.FiscalMachineModules.EpsonFPII.Items
{
    public abstract class EpsonRecordItem
    {
        protected EpsonRecordItem(string description, int department, string justification)
        {
            Description = SecurityElement.Escape(description);
            Department = department;
            Justification = justification;
        }

        public string Description { get; }
        public int Department { get; }
        public string Justification { get; }
        public abstract string XmlValue { get; }
    }
}
