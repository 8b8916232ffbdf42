/*
 * XmlSerializer model for the printer's SOAP reply. The envelope body holds a response element
 * whose success, code and status attributes and addInfo child describe the outcome. The plugin
 * reads IsSuccessfull to choose between saving receipt identifiers and throwing, and takes the
 * receipt number, zRepNumber and date from AdditionalInformation. EpsonStatus turns the
 * printerStatus string into per-device codes and readable messages.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Calmezo.Connector.Modules.FiscalMachineModules.EpsonFPII.Result
{
    [XmlRoot("Envelope", Namespace = "http://schemas.xmlsoap.org/soap/envelope/")]
    public sealed class SoapEnvelope
    {
        public SoapBody Body { get; set; }
    }

    public sealed class SoapBody
    {
        /// <summary>
        /// The empty namespace makes the response element match without the SOAP namespace the
        /// envelope uses.
        /// </summary>
        [XmlElement("response", Namespace = "")]
        public FiscalResponse FiscalResponse { get; set; }
    }

    public sealed class FiscalResponse
    {
        /// <summary>
        /// Parsed as xs:boolean, so "true", "false", "1" and "0" are all accepted.
        /// </summary>
        [XmlAttribute("success", DataType = "boolean")]
        public bool IsSuccessfull { get; set; }

        [XmlAttribute("code")]
        public string Code { get; set; }

        [XmlAttribute("status")]
        public string Status { get; set; }

        [XmlElement("addInfo")]
        public AdditionalInformation Info { get; set; }
    }

    public sealed class AdditionalInformation
    {
        /// <summary>
        /// Nullable, so a missing or nil element leaves the value null; the plugin then records 0.
        /// </summary>
        [XmlElement("fiscalReceiptNumber", DataType = "int", IsNullable = true)]
        public int? ReceiptNumber { get; set; }

        /// <summary>
        /// Read from zRepNumber and stored by the plugin as the receipt sequence. It stays null
        /// when the element is absent, which also ends up as 0.
        /// </summary>
        [XmlElement("zRepNumber", DataType = "int", IsNullable = true)]
        public int? ReceiptSequence { get; set; }

        [XmlElement("fiscalReceiptDate")]
        public string ReceiptDateString { get; set; }

        [XmlElement("fiscalReceiptTime")]
        public string ReceiptTimeString { get; set; }

        /// <summary>
        /// Computed value, excluded from serialization, built from the separate date and time
        /// elements.
        /// </summary>
        [XmlIgnore]
        public DateTime? ReceiptDateTime
        {
            get
            {
                // Joins date and time with a space and parses them with the pattern d/M/yyyy H:m,
                // which accepts unpadded day, month, hour and minute. When this yields null, the
                // plugin substitutes the local current time.
                var dateTime = $"{ReceiptDateString} {ReceiptTimeString}";
                return dateTime.ToDateTime("d/M/yyyy H:m");
            }
        }

        [XmlElement("printerStatus")]
        public string PrinterStatusValue { get; set; }

        /// <summary>
        /// A new status object is built from the raw string on every read.
        /// </summary>
        [XmlIgnore]
        public EpsonStatus PrinterStatus => new EpsonStatus(PrinterStatusValue);
    }

    /// <summary>
    /// Splits a printer status string into five one-character codes, each translated through its
    /// own lookup table.
    /// </summary>
    public sealed class EpsonStatus
    {
        /// <summary>
        /// Keys are single characters to match the one-character codes cut from the status string.
        /// ReceiptMessages also uses the letters A and B.
        /// </summary>
        private static readonly Dictionary<string, string> PrinterMessages = new Dictionary<string, string>
        {
            {"0", "Printer OK"},
            {"2", "Paper roll or SLIP station nearly empty"},
            {"3", "Printer offline (No paper or cover open)"},
            {"5", "Cover open"},
            {"6", "Missing form"},
            {"7", "Form loading timeout"},
            {"8", "Form removal timeout"},
            {"9", "Remove form"}
        };

        private static readonly Dictionary<string, string> ElectronicJournalMessages = new Dictionary<string, string>
        {
            {"0", "EJ / MPD OK"},
            {"1", "Nearly full"},
            {"2", "Unformatted"},
            {"3", "Previous"},
            {"4", "From another fiscal printer"},
            {"5", "Full"}
        };

        private static readonly Dictionary<string, string> CashDrawerMessages = new Dictionary<string, string>
        {
            {"0", "Open"},
            {"1", "Closed"}
        };

        private static readonly Dictionary<string, string> ReceiptMessages = new Dictionary<string, string>
        {
            {"0", "Fiscal receipt, commercial document, credit note or direct invoice open"},
            {"1", "Fiscal / Non-fiscal Closed"},
            {"2", "Non-fiscal receipt / management document open"},
            {"3", "Payment in progress (Fiscal receipt / commercial document or direct invoice open)"},
            {"4", "Fiscal receipt / commercial document – Error whilst transmitting ESC/POS commands (at ending phase)"},
            {"5", "Negative subtotal, credit note or direct invoice"},
            {"6", "Non-fiscal receipt / management document – Error whilst transmitting ESC/POS commands"},
            {"7", "JavaPOS-UPOS mode – Awaiting closure command (Fiscal receipt / commercial document, credit note or direct invoice"},
            {"8", "Free or direct invoice open"},
            {"9", "Credit note opened via the fiscal protocol or web service"},
            {"A", "Box office ticket open"},
            {"B", "Box office ticket closed"}
        };
        
        private static readonly Dictionary<string, string> OperativeMessages = new Dictionary<string, string>
        {
            {"0", "Stato Registrazione (MONITOR)"},
            {"1", "X State"},
            {"2", "Z State"},
            {"3", "S State"},
            {"4", "Box office"},
            {"5", "Keyboard opened credit note"}
        };

        /// <summary>
        /// Position 0 is the printer, 1 the electronic journal, 2 the cash drawer, 3 the receipt
        /// and 4 the operative state. A code missing from its table gives a null message. For
        /// example, "20110" gives PrinterCode "2" with the nearly-empty paper message and
        /// CashDrawerCode "1" mapped to "Closed".
        /// </summary>
        public EpsonStatus(string statusCode)
        {
            PrinterCode = statusCode.SafeSubstring(0, 1);
            ElectronicJournalCode = statusCode.SafeSubstring(1, 1);
            CashDrawerCode = statusCode.SafeSubstring(2, 1);
            ReceiptCode = statusCode.SafeSubstring(3, 1);
            OperativeCode = statusCode.SafeSubstring(4, 1);

            PrinterMessage = PrinterMessages.GetOrElse(PrinterCode, null);
            ElectronicJournalMessage = ElectronicJournalMessages.GetOrElse(ElectronicJournalCode, null);
            CashDrawerMessage = CashDrawerMessages.GetOrElse(CashDrawerCode, null);
            ReceiptMessage = ReceiptMessages.GetOrElse(ReceiptCode, null);
            OperativeMessage = OperativeMessages.GetOrElse(OperativeCode, null);
        }

        public string PrinterCode { get; }
        public string PrinterMessage { get; }
        public string ElectronicJournalCode { get; }
        public string ElectronicJournalMessage { get; }
        public string CashDrawerCode { get; }
        public string CashDrawerMessage { get; }
        public string ReceiptCode { get; }
        public string ReceiptMessage { get; }
        public string OperativeCode { get; }
        public string OperativeMessage { get; }
    }
}
