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
    public class EpsonStandin : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        int receiptNumber;

        public EpsonStandin(int port, int zReportNumber = 1)
        {
            Port = port;
            ZReportNumber = zReportNumber;
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        }

        public int Port { get; }
        public int ZReportNumber { get; }
        public string Url => $"http://127.0.0.1:{Port}/cgi-bin/fpmate.cgi";
        public List<XElement> Receipts { get; } = new List<XElement>();
        public Action<string> Output { get; set; } = Console.WriteLine;

        public void Start()
        {
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Dispose() => listener.Close();

        void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (Exception) { return; }

                var answer = context.Request.HttpMethod == "POST" ? Answer(new StreamReader(context.Request.InputStream).ReadToEnd()) : "";
                var data = Encoding.UTF8.GetBytes(answer);
                context.Response.ContentType = "text/xml";
                context.Response.ContentLength64 = data.Length;
                context.Response.OutputStream.Write(data, 0, data.Length);
                context.Response.Close();
            }
        }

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
