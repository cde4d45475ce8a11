// Stand-in for the PayEx payment terminal. It listens on 127.0.0.1 only, takes one JSON request
// a line, and answers from the request: nothing is sent to a card network.
// Start: dotnet run --project stubs/PayexTerminal -- PORT [CURRENCY]
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace PayexTerminal
{
    public class Terminal
    {
        readonly TcpListener listener;
        readonly string currency;
        readonly TimeSpan pause;
        readonly List<JsonObject> notReversed = new List<JsonObject>();
        string lastFinalMessage;
        int lastReference;
        Task serving;

        /// <summary>
        /// Port 0 takes a free port; pause is how long a card is waited for, and a cancel heeded.
        /// </summary>
        public Terminal(int port, string currency, TimeSpan pause)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            this.currency = currency;
            this.pause = pause;
        }

        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        public static async Task Main(string[] args)
        {
            Terminal terminal = new Terminal(int.Parse(args[0]), args.Length > 1 ? args[1] : "SEK", TimeSpan.FromSeconds(2));
            terminal.Start();
            Console.WriteLine("Terminal stand-in listening on 127.0.0.1:" + terminal.Port);
            await terminal.serving;
        }

        public void Start()
        {
            listener.Start();
            serving = Task.Run(Serve);
        }

        public void Stop() => listener.Stop();

        async Task Serve()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = await listener.AcceptTcpClientAsync();
                }
                catch (Exception)
                {
                    // Stop ends the wait for a connection.
                    return;
                }

                using (client)
                {
                    try
                    {
                        await Handle(client.GetStream());
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Exchange failed: " + ex.Message);
                    }
                }
            }
        }

        async Task Handle(NetworkStream stream)
        {
            StreamReader reader = new StreamReader(stream, Encoding.UTF8);
            StreamWriter writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
            string line = await reader.ReadLineAsync();
            if (line == null)
            {
                return;
            }

            Console.WriteLine("Request: " + line);
            JsonNode request = JsonNode.Parse(line);
            JsonObject data = request["data"] as JsonObject ?? new JsonObject();
            string transactionType = (string)data["transaction_type"];
            switch ((string)request["message_type"])
            {
                case "get_properties":
                    await writer.WriteLineAsync(Message("properties", new JsonObject
                    {
                        ["currency_code"] = currency,
                        ["merchant_id"] = "1000001",
                        ["model"] = "Stand-in terminal",
                        ["serial"] = "SN-" + Port,
                        ["software_version_name"] = "1.0",
                        ["terminal_id"] = "T-" + Port,
                    }));
                    break;
                case "tms_update":
                    await writer.WriteLineAsync(Message("ok", new JsonObject()));
                    break;
                case "get_last_transaction":
                    await writer.WriteLineAsync(lastFinalMessage ?? NotApproved("NO TRANSACTION"));
                    break;
                case "init_transaction" when transactionType == "reversal":
                    await writer.WriteLineAsync(Reverse());
                    break;
                case "init_transaction" when transactionType == "purchase" || transactionType == "cashback" || transactionType == "refund":
                    await Transaction(reader, writer, data, transactionType);
                    break;
                default:
                    await writer.WriteLineAsync(NotApproved("NOT SUPPORTED"));
                    break;
            }
        }

        async Task Transaction(StreamReader reader, StreamWriter writer, JsonObject request, string transactionType)
        {
            await writer.WriteLineAsync(Message("event", new JsonObject { ["event_id"] = "100", ["event_text"] = "PRESENT CARD" }));
            if (await CancelledDuringPause(reader))
            {
                await writer.WriteLineAsync(Message("intermediate_response", new JsonObject { ["cancel_response"] = "0" }));
                await writer.WriteLineAsync(NotApproved("TRANSACTION CANCELLED"));
                return;
            }

            long asked = Amount(request, "amount_authorized");
            long other = Amount(request, "amount_other");
            JsonObject result = new JsonObject
            {
                ["transaction_status"] = 0,
                ["transaction_type"] = transactionType,
                ["amount_authorized"] = asked + other,
                ["amount_other"] = other,
                ["amount_surcharge"] = Amount(request, "amount_surcharge"),
                ["tip_amount"] = Amount(request, "tip_amount"),
                ["vat_amount"] = Amount(request, "vat_amount"),
                ["retrieval_reference_number"] = NextReference(),
                ["pan"] = "************1234",
                ["issuer_card_name"] = "VISA",
                ["id_method"] = "pin_online",
                ["account_option"] = "3",
            };
            notReversed.Add(result);
            await writer.WriteLineAsync(Final(result, transactionType == "refund" ? "REFUND" : "PURCHASE", "APPROVED"));
        }

        /// <summary>
        /// Waits the pause out; true when a cancel line arrives first.
        /// </summary>
        async Task<bool> CancelledDuringPause(StreamReader reader)
        {
            Task delay = Task.Delay(pause);
            while (true)
            {
                Task<string> read = reader.ReadLineAsync();
                if (await Task.WhenAny(delay, read) == delay)
                {
                    return false;
                }

                string line = await read;
                if (line == null)
                {
                    throw new IOException("The cash register closed the connection");
                }

                if ((string)JsonNode.Parse(line)["message_type"] == "cancel")
                {
                    return true;
                }
            }
        }

        string Reverse()
        {
            if (notReversed.Count == 0)
            {
                return NotApproved("NO TRANSACTION TO REVERSE");
            }

            JsonObject result = (JsonObject)notReversed[notReversed.Count - 1].DeepClone();
            notReversed.RemoveAt(notReversed.Count - 1);
            result["transaction_status"] = 3;
            result["transaction_type"] = "reversal";
            result["retrieval_reference_number"] = NextReference();
            return Final(result, "REVERSAL", "REVERSED");
        }

        string NextReference() => (++lastReference).ToString("D12");

        static long Amount(JsonObject data, string key) => data[key]?.GetValue<long>() ?? 0;

        static string Money(long minorUnits) => (minorUnits / 100m).ToString("0.00", CultureInfo.InvariantCulture);

        static string Message(string messageType, JsonObject data) =>
            new JsonObject { ["version"] = 1, ["message_type"] = messageType, ["data"] = data }.ToJsonString();

        /// <summary>
        /// Event 825: the terminal did not approve, or cannot do, what was asked.
        /// </summary>
        static string NotApproved(string text) => Message("event", new JsonObject { ["event_id"] = "825", ["event_text"] = text });

        /// <summary>
        /// The final ok message with both receipt copies; it is what get_last_transaction answers.
        /// </summary>
        string Final(JsonObject result, string transactionName, string status)
        {
            long total = Amount(result, "amount_authorized"), cash = Amount(result, "amount_other");
            long tip = Amount(result, "tip_amount"), surcharge = Amount(result, "amount_surcharge");
            DateTime now = DateTime.Now;
            JsonObject receipt = new JsonObject
            {
                ["agreement_name"] = "Stand-in store",
                ["agreement_number"] = "1000001",
                ["merchant_id"] = "1000001",
                ["terminal_id"] = "T-" + Port,
                ["transaction_date"] = now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                ["transaction_time"] = now.ToString("HH:mm", CultureInfo.InvariantCulture),
                ["currency_text"] = currency,
                ["base_amount_receipt"] = Money(total - cash - tip - surcharge),
                ["total_amount_receipt"] = Money(total),
                ["payment_application_name"] = (string)result["issuer_card_name"],
                ["aid"] = "A0000000031010",
                ["tvr"] = "0000000000",
                ["tsi"] = "E800",
                ["response_code"] = "00",
                ["retrieval_reference_number"] = (string)result["retrieval_reference_number"],
            };
            if (cash != 0) receipt["cash_amount_receipt"] = Money(cash);
            if (tip != 0) receipt["tip_amount_receipt"] = Money(tip);
            if (surcharge != 0) receipt["surcharge_amount_receipt"] = Money(surcharge);
            if (transactionName == "REFUND") receipt["cashier_signature_text"] = "CASHIER SIGNATURE";
            foreach (string copy in new[] { "customer", "merchant" })
            {
                receipt["merchant_id_" + copy + "_text"] = "Merchant";
                receipt["terminal_id_" + copy + "_text"] = "Terminal";
                receipt["user_text_" + copy] = "User";
                receipt["transaction_name_" + copy] = transactionName;
                receipt["cashback_text_" + copy] = "CASHBACK";
                receipt["tip_text_" + copy] = "TIP";
                receipt["surcharge_text_" + copy] = "SURCHARGE";
                receipt["total_text_" + copy] = "TOTAL";
                receipt["pan_" + copy] = (string)result["pan"];
                receipt["trx_status_" + copy] = status;
                receipt["save_receipt_" + copy] = copy == "customer" ? "KEEP THE RECEIPT" : "MERCHANT COPY";
                receipt["footer_msg_" + copy] = "THANK YOU";
            }

            JsonObject message = new JsonObject { ["version"] = 1, ["message_type"] = "ok", ["data"] = result.DeepClone(), ["receipt"] = receipt };
            return lastFinalMessage = message.ToJsonString();
        }
    }
}
