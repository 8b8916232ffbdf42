/*
 * Header text line. Message is kept raw and escaped only when XmlValue is read, and Index is the
 * line slot the plugin assigns (1 to 3).
 */
using System;
using System.Security;

namespace Calmezo.Connector.Modules.FiscalMachineModules.EpsonFPII.Items
{
    public sealed class PrintRecordMessage : EpsonRecordItem
    {
        public PrintRecordMessage(string message, int index) : base(message, 0, null)
        {
            Message = message;
            Index = index;
        }

        public string Message { get; set; }
        public int Index { get; set; }

        public override string XmlValue =>
           $"<printRecMessage messageType=\"1\" index=\"{Index}\" font=\"1\" message=\"{SecurityElement.Escape(Message)}\" />";
    }
}
