// Stand-in for the Payworks gateway (WebSocket): the merchant login is answered with the terminal devices
// it knows, a transaction request with a result whose state comes from the request (amounts above the
// decline limit are DECLINED) and whose card scheme comes from its settings, and an amend (CAPTURE or
// REFUND) with its result, the transaction captured or not, and the receipts.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace Calmezo.Standins
{
    public class PayworksStandin : IDisposable
    {
        readonly WebSocketServer server;

        public PayworksStandin(int port, string scheme, decimal declineAbove, params string[] terminals)
        {
            Scheme = scheme;
            DeclineAbove = declineAbove;
            Terminals = terminals;
            server = new WebSocketServer(IPAddress.Loopback, port);
            server.AddWebSocketService<Gateway>("/", g => g.Standin = this);
        }

        public string Scheme { get; set; }
        public decimal DeclineAbove { get; }
        public string[] Terminals { get; }
        public string Url => $"ws://127.0.0.1:{server.Port}/";
        public List<JObject> Requests { get; } = new List<JObject>();
        public Action<string> Output { get; set; } = Console.WriteLine;

        public void Start() => server.Start();

        public void Dispose() => server.Stop();

        internal IEnumerable<object> Answer(JObject request)
        {
            lock (Requests) Requests.Add(request);
            var type = (string)request["type"];
            Output($"payworks: {type}");
            switch (type)
            {
                case "LOGIN_MERCHANT_REQUEST":
                    // Any non-blank merchant identifier logs in and receives all Terminals,
                    // whereas the real gateway authenticates the merchant.
                    var known = !string.IsNullOrWhiteSpace((string)request["loginMerchantRequest"]?["merchantIdentifier"]);
                    yield return new
                    {
                        type = "LOGIN_MERCHANT_RESPONSE", status = known ? "SUCCESS" : "FAILED",
                        loginMerchantResponse = new { devices = known ? Terminals.Select(t => new { identifier = t, resource = "/devices/" + t }).ToArray() : new object[0] }
                    };
                    break;
                case "EXECUTE_TRANSACTION_REQUEST":
                    var parameters = request["executeTransactionRequest"]["transactionParameters"];
                    // Only the amount is compared with DeclineAbove: 50.00 against a limit of 40
                    // is DECLINED. The real gateway's result comes from the card authorization.
                    var state = (decimal)parameters["amount"] > DeclineAbove ? "DECLINED" : "APPROVED";
                    yield return new { type = "EXECUTE_TRANSACTION_UPDATE", executeTransactionUpdate = new { state = "WAITING_FOR_CARD_PRESENTATION" } };
                    yield return new { type = "EXECUTE_TRANSACTION_RESPONSE", executeTransactionResponse = new { state, transaction = Transaction(Guid.NewGuid().ToString("N"), false) } };
                    break;
                case "AMEND_TRANSACTION_REQUEST":
                    var amend = request["amendTransactionRequest"]["transactionParameters"];
                    var transaction = JObject.FromObject(Transaction((string)amend["referencedTransactionIdentifier"], (string)amend["type"] == "CAPTURE"));
                    transaction["customerReceipt"] = JObject.FromObject(new { lines = new[] { "CUSTOMER RECEIPT", (string)amend["type"] } });
                    yield return new { type = "AMEND_TRANSACTION_RESPONSE", amendTransactionResponse = new { state = "APPROVED", transaction } };
                    break;
            }
        }

        /// <summary>
        /// The scheme comes from settings and the masked number is fixed; the real gateway reports
        /// the presented card.
        /// </summary>
        object Transaction(string identifier, bool captured) => new
        {
            identifier, captured,
            paymentDetails = new { scheme = Scheme, maskedAccountNumber = "4111 11** **** 1111" },
            merchantReceipt = new { data = new { CLEARING_DETAILS_TRANSACTION_IDENTIFIER = new { value = "clearing-" + identifier } } }
        };

        class Gateway : WebSocketBehavior
        {
            public PayworksStandin Standin { get; set; }

            protected override void OnMessage(MessageEventArgs e)
            {
                foreach (var answer in Standin.Answer(JObject.Parse(e.Data)).ToList())
                {
                    Send(JsonConvert.SerializeObject(answer));
                }
            }
        }
    }
}
