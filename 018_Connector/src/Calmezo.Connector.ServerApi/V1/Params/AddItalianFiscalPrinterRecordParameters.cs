/*
 * Immutable request bodies for the addItalianFiscalPrinter call: a list of receipt records, each
 * tied to a bill by its id, with a receipt number, a sequence and a timestamp.
 */
using Calmezo;
using System;
using System.Collections.Generic;

namespace Calmezo.Connector.ServerApi.V1.Params
{
    public sealed class AddItalianFiscalPrinterRecordParameters
    {
        public AddItalianFiscalPrinterRecordParameters(IEnumerable<ItalianFiscalPrinterRecordData> fiscalRecords)
        {
            // The sequence is stored as given, not copied, and it is only enumerated when PostJson
            // serializes the request.
            FiscalPrinterRecords = fiscalRecords;
        }

        public IEnumerable<ItalianFiscalPrinterRecordData> FiscalPrinterRecords { get; }
    }

    public sealed class ItalianFiscalPrinterRecordData
    {
        public ItalianFiscalPrinterRecordData(Guid billId, int receiptNumber, int receiptSequence, DateTime receiptDateTimeUtc)
        {
            BillId = billId;
            ReceiptNumber = receiptNumber;
            ReceiptSequence = receiptSequence;
            // The time is formatted to ISO 8601 once, here, with the UTC and milliseconds flags
            // set, so the posted body carries this text rather than a DateTime.
            ReceiptDateTimeUtc = receiptDateTimeUtc.ToIso8601String(isUtc: true, includeMS: true);
        }

        public Guid BillId { get; }

        public int ReceiptNumber { get; }

        public int ReceiptSequence { get; }

        public string ReceiptDateTimeUtc { get; }
    }
}
