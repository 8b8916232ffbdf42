/*
 * Reports a bill to a network fiscal printer as a SOAP receipt, then saves the printer's receipt
 * identifiers on the platform. BillAction first filters out bills from ignored counters, invoices
 * and bills without revenue, recording a client-side message instead. For the rest, the API URL is
 * checked and CreateRequest builds a sale or a refund envelope from the sign of TotalRevenue. The
 * reply is then parsed: success leads to FinalizeSuccessfulCommand, failure throws
 * ConnectorException. The same sign test picks both the template and the item set, so the two
 * always agree.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using Calmezo.Connector.Linq;
using Calmezo.Connector.Modularity;
using Calmezo.Connector.Modularity.Commands;
using Calmezo.Connector.Modules.FiscalMachineModules.EpsonFPII.Items;
using Calmezo.Connector.Modules.FiscalMachineModules.EpsonFPII.Result;
using Calmezo.Connector.ServerApi.V1;
using Calmezo.Connector.ServerApi.V1.Params;
using Newtonsoft.Json;

namespace Calmezo.Connector.Modules.FiscalMachineModules.EpsonFPII
{
    public class EpsonFPIIPlugin : FiscalMachinePlugin
    {
        /// <summary>
        /// Shared instance returned by the PluginAttribute-marked Default property. The public
        /// constructor still allows separate instances.
        /// </summary>
        private static readonly EpsonFPIIPlugin Instance = new EpsonFPIIPlugin();

        /// <summary>
        /// Sale envelope: {0} takes the header message lines and {1} the item and payment lines,
        /// placed between the begin and end of the fiscal receipt.
        /// </summary>
        private const string SoapMessageTemplate =
            "<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\">\r\n" +
            "                    <s:Body>\r\n" +
            "                        <printerFiscalReceipt>\r\n" +
            "                            {0}\r\n" +
            "                            <beginFiscalReceipt operator=\"1\"/>\r\n" +
            "                                {1}\r\n" +
            "                            <endFiscalReceipt operator=\"1\"/>\r\n" +
            "                        </printerFiscalReceipt>\r\n" +
            "                    </s:Body>\r\n" +
            "                </s:Envelope>";

        /// <summary>
        /// Refund envelope: {0} takes the header lines, {1} the REFUND reference text and {2} the
        /// item lines. The total line is fixed in the template because GetRebateItems emits no
        /// payment totals.
        /// </summary>
        private const string RebateSoapMessageTemplate =
            "<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\">\r\n" +
            "                    <s:Body>\r\n" +
            "                        <printerFiscalReceipt>\r\n" +
            "                            {0}\r\n" +
            "                            <printRecMessage message=\"{1}\" messageType=\"4\" />\r\n" +
            "                                {2}\r\n" +
            "                            <printRecTotal operator=\"1\"/>\r\n" +
            "                            <endFiscalReceipt operator=\"1\"/>\r\n" +
            "                        </printerFiscalReceipt>\r\n" +
            "                    </s:Body>\r\n" +
            "                </s:Envelope>";

        /// <summary>
        /// Passes the plugin name and a fixed identifier to the base class.
        /// </summary>
        public EpsonFPIIPlugin()
            : base("EpsonFPII", "{046D9585-D1A1-4E92-BBFE-3340AF1DADB2}")
        { }

        [PluginAttribute]
        public static EpsonFPIIPlugin Default => Instance;

        protected override void ProcessFiscalMachineCommand(PluginCommand pluginCommand)
        {
            BillAction(pluginCommand, (command, bill) =>
            {
                // Both URL checks come before CreateRequest, so the URL is validated before any
                // receipt XML is built, logged or sent.
                Check(!command.ApiUrl.IsEmptyOrWhitespace(), "Invalid ApiUrl.");
                Check(command.ApiUrl.Ping(), "Invalid ApiUrl.");
                
                using (var httpClient = new HttpClient())
                {
                    // Blocks on .Result for the response and its body. The using block disposes
                    // the client once the outcome has been handled.
                    var httpResponseMessage = httpClient.SendAsync(CreateRequest(pluginCommand, command)).Result;
                    var result = new EpsonFPIIResult(httpResponseMessage.Content.ReadAsStringAsync().Result);
                    // Only the parsed success flag decides the outcome. A failure throws with the
                    // whole parsed result serialized to JSON.
                    result.Response.IsSuccessfull.Match(t => FinalizeSuccessfulCommand(pluginCommand, bill.Id, result), f =>
                    {
                        throw new ConnectorException("A receipt wasn't successfully reported. Detail: " + JsonConvert.SerializeObject(new { Result = result }));
                    });
                }
            });
        }

        /// <summary>
        /// Runs only after the printer has accepted the receipt. A failed save is logged rather
        /// than thrown, so the command still completes even when the identifiers never reach the
        /// platform.
        /// </summary>
        private void FinalizeSuccessfulCommand(PluginCommand pluginCommand, Guid billId, EpsonFPIIResult result)
        {
            var logger = GetLogger(pluginCommand);
            logger.LogInfo("Receipt successfully reported.", new { Result = result });

            var config = pluginCommand.ConnectionConfiguration;
            var client = new RestApiClient(config.PlatformAddress, config.ClientToken, config.AccessToken);

            var additionalInfo = result.Response.Info;
            // A missing receipt number or sequence becomes 0 and a missing receipt date becomes
            // the local current time. The date is then converted to UTC with the host time zone.
            var fiscalData = new ItalianFiscalPrinterRecordData(billId, additionalInfo.ReceiptNumber.GetValueOrDefault(),
                additionalInfo.ReceiptSequence.GetValueOrDefault(), (additionalInfo.ReceiptDateTime ?? DateTime.Now).ToUtc(HostInfo.LocalTimeZone));
            var saveResultCode = client.AddItalianFiscalPrinterRecord(new AddItalianFiscalPrinterRecordParameters(fiscalData.ToEnumerable()));
            // Only HTTP 200 counts as saved. Any other code is logged as an error together with
            // the data that was sent.
            saveResultCode.SafeEquals(HttpStatusCode.OK).Match(t => logger.LogInfo("Receipt identifiers successfully saved.", new { Data = fiscalData }),
                f => logger.LogError(null, "Failed to save receipt identifiers.", new
                {
                    ResultCode = saveResultCode,
                    Data = fiscalData
                }));
        }

        /// <summary>
        /// Joins the header fragments and the item fragments with newlines and places each block in
        /// the sale template.
        /// </summary>
        private string GetBillData(PluginCommand command, FiscalMachineCommandData commandData) => string.Format(SoapMessageTemplate, 
            GetBillHeader(commandData.Bill).Select(t => t.XmlValue).MkString(Environment.NewLine),
            GetReportedItems(command, commandData.Bill).Select(t => t.XmlValue).MkString(Environment.NewLine));

        private string GetRebatedBillData(PluginCommand command, FiscalMachineCommandData commandData)
        {
            var italianFiscalMachineData = Check(GetItalianFiscalMachineData(commandData.BillFiscalMachineData), "Invalid rebated receipt data.");
            // A missing rebated sequence or number falls back to 9999, and both are zero-padded to
            // four digits; for example, sequence 12 and number 345 give "0012 0345".
            var receiptSequence = (italianFiscalMachineData.RebatedReceiptSequence ?? 9999).ToString("0000");
            var receiptNumber = (italianFiscalMachineData.RebatedReceiptNumber ?? 9999).ToString("0000");
            // The stored UTC ISO 8601 timestamp is shifted to the host's local zone before being
            // formatted as ddMMyyyy, so the day printed is the local one.
            var refundDate = italianFiscalMachineData.RebatedReceiptDateTimeUtc.FromIso8601String().FromUtc(HostInfo.LocalTimeZone).ToString("ddMMyyyy");
            return string.Format(RebateSoapMessageTemplate, 
                GetBillHeader(commandData.Bill).Select(t => t.XmlValue).MkString(Environment.NewLine),
                $"REFUND {receiptSequence} {receiptNumber} {refundDate}",
                GetReportedItems(command, commandData.Bill).Select(t => t.XmlValue).MkString(Environment.NewLine));
        }

        /// <summary>
        /// A zero total counts as a sale. This is the same test CreateRequest uses, so sale items
        /// never land in the refund template.
        /// </summary>
        private IEnumerable<EpsonRecordItem> GetReportedItems(PluginCommand command, Bill bill) =>
            (bill.TotalRevenue >= 0).Match(t => GetBillItems(bill, command), f => GetRebateItems(bill, command));

        /// <summary>
        /// Lazy iterator: GetDepartment and MapPayment only throw when CreateRequest enumerates the
        /// items while building the XML, which still happens before the request is sent.
        /// </summary>
        private IEnumerable<EpsonRecordItem> GetBillItems(Bill bill, PluginCommand command)
        {
            foreach (var item in bill.Revenue)
            {
                // Zero or positive amounts print as quantity-1 items. Negative amounts print as
                // adjustments that store the absolute value, so -5 becomes an adjustment of 5.
                yield return (item.Amount.Value >= 0).Match(
                    t => (EpsonRecordItem)new PrintRecordItem(item.Amount.Value, GetDepartment(command, item.Amount), 1, item.Name),
                    f => new PrintRecordItemAdjustment(item.Amount.Value, GetDepartment(command, item.Amount), item.Name));
            }

            foreach (var payment in bill.Payments)
            {
                // Payment amounts are always sent unsigned.
                yield return new PrintRecordTotal(Math.Abs(payment.Amount.Value), MapPayment(payment), payment.Name);
            }

            // With no payments, an attribute-less total line is emitted so the receipt is still
            // totalled.
            if (bill.Payments.IsEmpty())
            {
                yield return new EmptyPrintRecTotal();
            }
        }

        /// <summary>
        /// Mirror of GetBillItems for rebate bills: positive lines become adjustments and negative
        /// lines become refunds, both with absolute amounts. No payment lines are produced.
        /// </summary>
        private IEnumerable<EpsonRecordItem> GetRebateItems(Bill bill, PluginCommand command) => bill.Revenue.Select(item =>
            (item.Amount.Value >= 0).Match(
                t => (EpsonRecordItem)new PrintRecordItemAdjustment(item.Amount.Value, GetDepartment(command, item.Amount), item.Name),
                f => new PrintRecordRefund(item.Amount.Value, GetDepartment(command, item.Amount), 1, item.Name)));

        /// <summary>
        /// Maps a tax rate to a department number. A null rate counts as 0 and gives department 1.
        /// Decimal equality ignores scale, so 0.1 matches the 0.10 case and gives 4.
        /// </summary>
        private int GetDepartment(PluginCommand command, CurrencyValue amount)
        {
            var taxRate = amount.TaxRate ?? 0m;
            switch (taxRate)
            {
                case 0m: return 1;
                case 0.04m: return 2;
                case 0.05m: return 3;
                case 0.10m: return 4;
                case 0.22m: return 5;
            }

            // Any other rate, such as 0.21, is logged and then stops the command with an
            // exception.
            GetLogger(command).LogError(null, "Invalid tax rate value.", new { Amount = amount });
            throw new ConnectorException($"Invalid tax rate value ({amount.TaxRate}).");
        }

        /// <summary>
        /// Header lines use indexes 1 to 3. The fiscal code line appears only when the bill has
        /// customer assignee data that carries a code.
        /// </summary>
        private IEnumerable<EpsonRecordItem> GetBillHeader(Bill bill)
        {
            yield return new PrintRecordMessage($"Bill number: {bill.Number}", 1);
            yield return new PrintRecordMessage($"Bill ID: {bill.Id}", 2);
            var fiscalCode = GetItalianFiscalCode(bill);
            if (fiscalCode.IsNotNull())
            {
                yield return new PrintRecordMessage($"C.F. Cliente: {fiscalCode}", 3);
            }
        }

        /// <summary>
        /// Collapses platform payment subtypes onto the three printer types Cash, CreditCard and
        /// Cheque. Unspecified, BadDebts, Invoice and any other unlisted value throw.
        /// </summary>
        private PaymentType MapPayment(AccountingItemPayment payment)
        {
            switch (payment.SubType)
            {
                case PaymentType.Cash: return PaymentType.Cash;
                case PaymentType.CreditCard: return PaymentType.CreditCard;
                case PaymentType.WireTransfer: return PaymentType.CreditCard;
                case PaymentType.BankCharges: return PaymentType.CreditCard;
                case PaymentType.ExchangeRateDifference: return PaymentType.Cash;
                case PaymentType.ExchangeRoundingDifference: return PaymentType.Cash;
                case PaymentType.Cheque: return PaymentType.Cheque;
                case PaymentType.Other: return PaymentType.CreditCard;
                default: throw new ConnectorException($"Payment type ({payment.SubType}) is not supported.");
            }
        }
        
        private HttpRequestMessage CreateRequest(PluginCommand pluginCommand, FiscalMachineCommandData commandData)
        {
            // A negative total selects the refund envelope; zero or positive selects the sale
            // envelope.
            var content = (commandData.Bill.TotalRevenue >= 0).Match(
                t => GetBillData(pluginCommand, commandData),
                f => GetRebatedBillData(pluginCommand, commandData));
            // The full XML body is logged before it is sent.
            GetLogger(pluginCommand).LogInfo("Receipt reporting.", new { BillId = commandData.Bill.Id, Content = content });
            var stringContent = new StringContent(content) { Headers = { ContentType = new MediaTypeHeaderValue("text/xml") } };
            return new HttpRequestMessage(HttpMethod.Post, commandData.ApiUrl) { Content = stringContent };
        }

        /// <summary>
        /// Runs the action only when GetBillReportingChecks yields nothing. Otherwise the reasons
        /// are joined into ClientSideErrorMessage and logged, and the bill is not sent to the
        /// printer.
        /// </summary>
        private void BillAction(PluginCommand pluginCommand, Action<FiscalMachineCommandData, Bill> action)
        {
            var logger = GetLogger(pluginCommand);
            var command = GetFiscalMachineCommand(pluginCommand);
            var billChecks = GetBillReportingChecks(command);
            billChecks.IsEmpty().Match(t => action(command, command.Bill), f =>
            {
                var availabilityInfoMessage = billChecks.MkString(", ", "", ".");
                pluginCommand.ClientSideErrorMessage = availabilityInfoMessage;
                logger.LogInfo(availabilityInfoMessage, new { Bill = command.Bill });
            });
        }

        /// <summary>
        /// Each check is independent, so one bill can collect several reasons. A bill without a
        /// CounterId is never treated as ignored.
        /// </summary>
        private IEnumerable<string> GetBillReportingChecks(FiscalMachineCommandData commandData)
        {
            var machineData = GetFiscalMachineData(commandData);
            var ignoredCounterIds = machineData.IgnoredCounterIds.Defined().ToHashSet();
            var bill = commandData.Bill;

            if (bill.CounterId.HasValue && ignoredCounterIds.Contains(bill.CounterId.Value))
            {
                yield return $"The Bill counter {bill.CounterId} is ignored";
            }

            if (bill.IsInvoice)
            {
                yield return "The invoice payment is not being reported";
            }

            if (bill.Revenue.IsEmpty())
            {
                yield return "The Bill doesn't contain revenue item";
            }
        }

        private string GetItalianFiscalCode(Bill bill) => bill.AssigneeData
            .IfDefined(d => d.Discriminator.SafeEquals(BillAssigneeDataDiscriminator.BillCustomerData))
            ? GetBillCustomerData(bill.AssigneeData).IfDefined(d => d.ItalianFiscalCode)
            : null;

        /// <summary>
        /// Returns null unless the fiscal machine data is of the Italian kind. The rebate path
        /// passes this result to the check labelled "Invalid rebated receipt data."
        /// </summary>
        private ItalianFiscalMachineData GetItalianFiscalMachineData(BillFiscalMachineData billData) => billData.IfDefined(d =>
            d.Discriminator.SafeEquals(BillFiscalMachineDataDiscriminator.ItalianFiscalMachineData))
                ? GetBillFiscalMachineData(billData)
                : null;
    }
}
