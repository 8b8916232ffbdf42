/*
 * Runs the card-terminal plugin and the fiscal-printer plugin end to end against local servers
 * from Calmezo.Standins, checking what each plugin sends to those servers and to the platform.
 * Each test starts a PlatformSession and a gateway or printer server. It pushes one command
 * through PluginRun, which blocks until the command reaches Processed or Error. It then asserts on
 * the returned command and on the requests that were recorded. The last fiscal test needs no
 * server: it checks record XML building and response parsing directly.
 */
using System;
using System.Globalization;
using System.Linq;
using Calmezo.Connector.Modularity.Commands;
using Calmezo.Connector.Modules.CardReaderModules.Payworks;
using Calmezo.Connector.Modules.FiscalMachineModules.EpsonFPII;
using Calmezo.Connector.Modules.FiscalMachineModules.EpsonFPII.Items;
using Calmezo.Standins;
using log4net;
using log4net.Appender;
using log4net.Config;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Calmezo.Connector.Tests
{
    public class PaymentTests
    {
        /// <summary>
        /// Builds a payment command's data. Passing a paymentId makes it a payment, while passing
        /// only a preauthorizationId makes it a preauthorization, which is the split the tests
        /// below rely on. The terminal is always "T1", and the gateway is reached through its URL.
        /// </summary>
        static object Payment(PayworksStandin gateway, decimal amount, Guid? paymentId, Guid? preauthorizationId, params string[] accepted) => new
        {
            PaymentId = paymentId, PreauthorizationId = preauthorizationId, FullName = "Ada Lovelace", PaymentTerminalId = "T1",
            CustomerId = "customer-1", Amount = new { Value = amount, Currency = "EUR" }, Fee = new { Value = 0.5m },
            PayworksData = new { ApiUrl = gateway.Url, MerchantIdentifier = "merchant", MerchantSecretKey = "merchant-secret", Descriptor = "Hotel", AcceptedCreditCardTypes = accepted }
        };

        [Fact]
        public void PaymentIsCapturedAndReportedCharged()
        {
            // Both servers are disposed at the end of the test even when an assertion fails, and
            // the no-op Output keeps their logs out of the test output.
            using (var platform = new PlatformSession())
            using (var gateway = new PayworksStandin(Ports.Free(), "VISA", 1000m, "T1") { Output = l => { } })
            {
                gateway.Start();
                var paymentId = Guid.NewGuid();
                var log = new MemoryAppender();
                // The appender is attached to the plugin assembly's log4net repository only for
                // the run and removed right after, so later tests do not add events to it.
                BasicConfigurator.Configure(LogManager.GetRepository(typeof(PayworkPlugin).Assembly), log);
                var result = PluginRun.Run(new PayworkPlugin(), "PaymentTerminal", Payment(gateway, 120m, paymentId, null, "Visa"), platform: platform.Configuration);
                ((global::log4net.Repository.Hierarchy.Hierarchy)LogManager.GetRepository(typeof(PayworkPlugin).Assembly)).Root.RemoveAppender(log);

                Assert.Equal(PluginCommandState.Processed, result.State);
                // The last request the gateway saw must be the amend request of type CAPTURE,
                // which charges the card after the terminal transaction.
                Assert.Equal("CAPTURE", (string)gateway.Requests.Last()["amendTransactionRequest"]["transactionParameters"]["type"]);
                var update = platform.CallsTo("payments/updateState").Single();
                Assert.Equal(paymentId, (Guid)update["PaymentId"]);
                Assert.Equal("Charged", (string)update["State"]);
                Assert.Equal("Visa", (string)update["CreditCard"]["Type"]);
                // Single also requires that exactly one login message was logged, and that message
                // must not carry the merchant secret key.
                Assert.DoesNotContain("merchant-secret", log.GetEvents().Single(e => e.RenderedMessage.Contains("(LoginMessage) sending.")).RenderedMessage);
            }
        }

        [Fact]
        public void PreauthorizationIsReportedChargeable()
        {
            using (var platform = new PlatformSession())
            using (var gateway = new PayworksStandin(Ports.Free(), "MASTERCARD", 1000m, "T1") { Output = l => { } })
            {
                gateway.Start();
                // Only a PreauthorizationId is given, so the result is reported to
                // preauthorizations/updateState instead of payments/updateState.
                var result = PluginRun.Run(new PayworkPlugin(), "PaymentTerminal", Payment(gateway, 80m, null, Guid.NewGuid(), "MasterCard"), platform: platform.Configuration);

                Assert.Equal(PluginCommandState.Processed, result.State);
                var update = platform.CallsTo("preauthorizations/updateState").Single();
                Assert.Equal("Chargeable", (string)update["State"]);
                Assert.StartsWith("clearing-", (string)update["PaymentGatewayId"]);
                // A preauthorization must not be captured, so no amend request may reach the
                // gateway.
                Assert.DoesNotContain(gateway.Requests, r => (string)r["type"] == "AMEND_TRANSACTION_REQUEST");
            }
        }

        [Fact]
        public void DeclinedTransactionEndsInErrorReportedFailed()
        {
            using (var platform = new PlatformSession())
            using (var gateway = new PayworksStandin(Ports.Free(), "VISA", 100m, "T1") { Output = l => { } })
            {
                gateway.Start();
                // With 100 as the gateway's amount argument, a 500 payment is expected to come
                // back DECLINED, and that reason is copied into the error message.
                var result = PluginRun.Run(new PayworkPlugin(), "PaymentTerminal", Payment(gateway, 500m, Guid.NewGuid(), null, "Visa"), platform: platform.Configuration);

                Assert.Equal(PluginCommandState.Error, result.State);
                Assert.Equal("Payment failed (DECLINED).", result.ErrorMessage);
                Assert.Equal("Failed", (string)platform.CallsTo("payments/updateState").Single()["State"]);
            }
        }

        [Fact]
        public void PaymentStateRefusedByThePlatformEndsInError()
        {
            using (var platform = new PlatformSession())
            using (var gateway = new PayworksStandin(Ports.Free(), "VISA", 1000m, "T1") { Output = l => { } })
            {
                gateway.Start();
                // After sign-out, the platform refuses the state update, and the plugin turns the
                // Unauthorized status into a command error.
                platform.Platform.SignOut();
                var result = PluginRun.Run(new PayworkPlugin(), "PaymentTerminal", Payment(gateway, 120m, Guid.NewGuid(), null, "Visa"), platform: platform.Configuration);

                Assert.Equal(PluginCommandState.Error, result.State);
                Assert.Equal("Payment state update failed (Unauthorized).", result.ErrorMessage);
            }
        }

        [Fact]
        public void CardTypeNotAcceptedIsRefunded()
        {
            using (var platform = new PlatformSession())
            using (var gateway = new PayworksStandin(Ports.Free(), "AMERICAN_EXPRESS", 1000m, "T1") { Output = l => { } })
            {
                gateway.Start();
                // The card read is AMERICAN_EXPRESS while only Visa is accepted, so the plugin
                // must refund the transaction and never report it as Charged.
                var result = PluginRun.Run(new PayworkPlugin(), "PaymentTerminal", Payment(gateway, 50m, Guid.NewGuid(), null, "Visa"), platform: platform.Configuration);

                Assert.Equal(PluginCommandState.Error, result.State);
                Assert.Equal("REFUND", (string)gateway.Requests.Last()["amendTransactionRequest"]["transactionParameters"]["type"]);
                Assert.DoesNotContain(platform.CallsTo("payments/updateState"), u => (string)u["State"] == "Charged");
            }
        }

        [Fact]
        public void UnknownTerminalFailsTheLogin()
        {
            using (var platform = new PlatformSession())
            using (var gateway = new PayworksStandin(Ports.Free(), "VISA", 1000m, "OtherTerminal") { Output = l => { } })
            {
                gateway.Start();
                // The gateway knows only "OtherTerminal", so the login for terminal "T1" fails.
                // Single then proves that nothing was sent after the login.
                var result = PluginRun.Run(new PayworkPlugin(), "PaymentTerminal", Payment(gateway, 50m, Guid.NewGuid(), null, "Visa"), platform: platform.Configuration);

                Assert.Equal("No device connected.", result.ErrorMessage);
                Assert.Single(gateway.Requests);
            }
        }
    }

    public class FiscalTests
    {
        /// <summary>
        /// FiscalMachineData is itself a JSON string inside the command data, and it lists
        /// IgnoredCounter. A bill gets a fresh counter id unless one is passed in.
        /// </summary>
        static object Bill(EpsonStandin printer, object[] revenue, object[] payments, Guid? counterId = null, object billFiscalData = null) => new
        {
            ApiUrl = printer.Url,
            FiscalMachineData = JsonConvert.SerializeObject(new { Type = "EpsonFPII", IgnoredCounterIds = new[] { IgnoredCounter } }),
            Bill = new { Id = Guid.NewGuid(), CounterId = counterId ?? Guid.NewGuid(), Number = "2026-17", Type = "Receipt", Revenue = revenue, Payments = payments },
            BillFiscalMachineData = billFiscalData
        };

        /// <summary>
        /// This is read only when Bill runs, so its place after Bill in the class does not matter.
        /// </summary>
        static readonly Guid IgnoredCounter = Guid.NewGuid();

        static object Item(string name, decimal value, decimal taxRate) => new { Id = Guid.NewGuid(), Name = name, Amount = new { Currency = "EUR", Value = value, TaxRate = taxRate }, SubType = "ProductOrder" };

        static object Cash(decimal value) => new { Id = Guid.NewGuid(), Name = "Cash", Amount = new { Currency = "EUR", Value = value }, SubType = "Cash" };

        static EpsonStandin Printer()
        {
            // The server is started before it is returned. Its zReportNumber of 42 comes back as
            // the ReceiptSequence asserted below.
            var printer = new EpsonStandin(Ports.Free(), zReportNumber: 42) { Output = l => { } };
            printer.Start();
            return printer;
        }

        [Fact]
        public void ReceiptIsPrintedAndItsIdentifiersReported()
        {
            using (var platform = new PlatformSession())
            using (var printer = Printer())
            {
                // Two items of 100 and 12.5 add up to 112.5, which is the single cash payment, so
                // the receipt balances.
                var data = Bill(printer, new[] { Item("Room", 100m, 0.10m), Item("Minibar", 12.5m, 0.22m) }, new[] { Cash(112.5m) });
                var result = PluginRun.Run(new EpsonFPIIPlugin(), "EpsonFPII", data, platform: platform.Configuration);

                Assert.Equal(PluginCommandState.Processed, result.State);
                var items = printer.Receipts.Single().Elements("printRecItem").ToArray();
                Assert.Equal(new[] { "4", "5" }, items.Select(i => (string)i.Attribute("department")));
                Assert.Equal("0", (string)printer.Receipts.Single().Element("printRecTotal").Attribute("paymentType"));
                // The printed receipt is reported as one record: the first receipt number, 1, and
                // the sequence taken from the printer's z-report number, 42.
                var record = platform.CallsTo("fiscalRecords/addItalianFiscalPrinter").Single()["FiscalPrinterRecords"].Single();
                Assert.Equal(1, (int)record["ReceiptNumber"]);
                Assert.Equal(42, (int)record["ReceiptSequence"]);
            }
        }

        [Fact]
        public void NegativeBillPrintsTheRefundForm()
        {
            using (var platform = new PlatformSession())
            using (var printer = Printer())
            {
                // A negative bill carries the rebated receipt's number, sequence and time, which
                // the refund form needs.
                var rebated = new { Discriminator = "ItalianFiscalMachineData", Value = new { RebatedReceiptNumber = 12, RebatedReceiptSequence = 3, RebatedReceiptDateTimeUtc = "2026-12-01T10:00:00Z" } };
                var data = Bill(printer, new[] { Item("Room", -100m, 0.10m) }, new object[0], billFiscalData: rebated);
                var result = PluginRun.Run(new EpsonFPIIPlugin(), "EpsonFPII", data, platform: platform.Configuration);

                Assert.Equal(PluginCommandState.Processed, result.State);
                var receipt = printer.Receipts.Single();
                // The sequence 3 and the number 12 appear zero-padded to four digits each,
                // followed by the rebated receipt's day, month and year.
                Assert.Equal("REFUND 0003 0012 01122026", (string)receipt.Elements("printRecMessage").Single(m => (string)m.Attribute("messageType") == "4").Attribute("message"));
                Assert.Equal("4", (string)receipt.Element("printRecRefund").Attribute("department"));
            }
        }

        [Fact]
        public void IgnoredCounterIsNotPrintedAndUnknownTaxRateFails()
        {
            using (var platform = new PlatformSession())
            using (var printer = Printer())
            {
                // A bill on an ignored counter still ends Processed, but its ErrorMessage explains
                // that nothing was printed.
                var ignored = PluginRun.Run(new EpsonFPIIPlugin(), "EpsonFPII", Bill(printer, new[] { Item("Room", 100m, 0.10m) }, new[] { Cash(100m) }, IgnoredCounter), platform: platform.Configuration);
                Assert.Equal(PluginCommandState.Processed, ignored.State);
                Assert.Equal($"The Bill counter {IgnoredCounter} is ignored.", ignored.ErrorMessage);

                // 0.07 is not a tax rate the plugin maps, so the whole bill fails before anything
                // is printed.
                var badRate = PluginRun.Run(new EpsonFPIIPlugin(), "EpsonFPII", Bill(printer, new[] { Item("Room", 100m, 0.07m) }, new[] { Cash(100m) }), platform: platform.Configuration);
                Assert.Equal(PluginCommandState.Error, badRate.State);
                Assert.Equal("Invalid tax rate value (0.07).", badRate.ErrorMessage);
                Assert.Empty(printer.Receipts);

                // JObject lets CounterId be set to null, which the anonymous builder cannot
                // express. A bill without a counter is printed, and Single shows the two earlier
                // bills printed nothing.
                var withoutCounter = JObject.FromObject(Bill(printer, new[] { Item("Room", 100m, 0.10m) }, new[] { Cash(100m) }));
                withoutCounter["Bill"]["CounterId"] = null;
                Assert.Equal(PluginCommandState.Processed, PluginRun.Run(new EpsonFPIIPlugin(), "EpsonFPII", withoutCounter, platform: platform.Configuration).State);
                Assert.Single(printer.Receipts);
            }
        }

        [Fact]
        public void RecordItemsAndResponsesAreReadAsThePrinterWritesThem()
        {
            // An Italian culture uses a decimal comma. The expected payment="10.5" therefore
            // proves the XML is formatted independently of the current culture, and the finally
            // block restores the culture for other tests.
            var culture = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = new CultureInfo("it-IT");
            try
            {
                // The expected XML also shows the ampersand escaped in the description.
                Assert.Equal("<printRecTotal description=\"Card &amp; co\" payment=\"10.5\" paymentType=\"2\" justification=\"1\"/>",
                    new PrintRecordTotal(10.5m, PaymentType.CreditCard, "Card & co").XmlValue);
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }

            // A failed SOAP response is parsed from raw text with its extra info block.
            var result = new EpsonFPIIResult("<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body><response success=\"false\" code=\"EPTR_REC_EMPTY\" status=\"2\">" +
                "<addInfo><printerStatus>30110</printerStatus><fiscalReceiptDate>5/1/2026</fiscalReceiptDate><fiscalReceiptTime>9:07</fiscalReceiptTime></addInfo></response></s:Body></s:Envelope>");
            Assert.False(result.Response.IsSuccessfull);
            // The receipt date text is read day first and combined with the separate time text.
            Assert.Equal(new DateTime(2026, 1, 5, 9, 7, 0), result.Response.Info.ReceiptDateTime);
            Assert.Equal("Printer offline (No paper or cover open)", result.Response.Info.PrinterStatus.PrinterMessage);
        }
    }
}
