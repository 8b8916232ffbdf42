// Stand-in for the Epson FP II fiscal printer's web service: it answers HEAD (the connector's reachability
// check), reads the printerFiscalReceipt of each SOAP request and answers a SOAP response with success, a
// receipt number it counts up, the Z-report number, date and time. A receipt it cannot read is refused.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace Calmezo.Standins
{
    public class EpsonStandin : HttpStandin
    {
        int receiptNumber;

        public EpsonStandin(int port, int zReportNumber = 1) : base(port)
        {
            ZReportNumber = zReportNumber;
        }

        public int ZReportNumber { get; }
        public string Url => $"http://127.0.0.1:{Port}/cgi-bin/fpmate.cgi";
        public List<XElement> Receipts { get; } = new List<XElement>();

        protected override Tuple<int, string, byte[]> Answer(HttpListenerRequest request, string body) =>
            Tuple.Create(200, "text/xml", Encoding.UTF8.GetBytes(request.HttpMethod == "POST" ? Answer(body) : ""));

        string Answer(string request)
        {
            XElement receipt;
            try
            {
                receipt = XDocument.Parse(request).Descendants("printerFiscalReceipt").Single();
            }
            catch (Exception e)
            {
                Output($"receipt refused: {e.Message}");
                return Response(false, "PARSE_ERROR", "");
            }

            int number;
            lock (Receipts)
            {
                Receipts.Add(receipt);
                number = ++receiptNumber;
            }

            Output($"receipt {number}: {string.Join(" ", receipt.Elements().Select(e => e.Name.LocalName))}");
            var now = DateTime.Now;
            return Response(true, "", "<addInfo><printerStatus>20110</printerStatus>" +
                $"<fiscalReceiptNumber>{number}</fiscalReceiptNumber><zRepNumber>{ZReportNumber}</zRepNumber>" +
                $"<fiscalReceiptDate>{now:d/M/yyyy}</fiscalReceiptDate><fiscalReceiptTime>{now:H:mm}</fiscalReceiptTime></addInfo>");
        }

        static string Response(bool success, string code, string content) =>
            "<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\"><soapenv:Body>" +
            $"<response success=\"{success.ToString().ToLowerInvariant()}\" code=\"{code}\" status=\"2\">{content}</response>" +
            "</soapenv:Body></soapenv:Envelope>";
    }
}
