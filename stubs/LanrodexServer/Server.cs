// Stand-in for the LANRODEX loyalty server, which can't be had here: a small HTTP program that keeps
// the cards of cards.json beside it in memory (wallet balances in hundredths), answers GetMediaInfo,
// takes wallet payments off in Transaction and gives a transaction back once in Rollback. Each
// request is printed to the console.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;

namespace LanrodexServer
{
    public sealed class Card
    {
        public string Num { get; set; }
        public string FullName { get; set; }
        public string ClientId { get; set; }
        public string DiscountId { get; set; }
        public long Balance { get; set; }
    }

    public sealed class Server : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly Dictionary<string, Card> cards;
        private readonly Dictionary<string, (Card Card, long Value, bool RolledBack)> transactions = new Dictionary<string, (Card, long, bool)>();

        public Server(string url, string cardsPath)
        {
            cards = JsonSerializer.Deserialize<List<Card>>(File.ReadAllText(cardsPath)).ToDictionary(c => c.Num);
            listener.Prefixes.Add(url);
            listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        public static void Main(string[] args)
        {
            var url = args.Length > 0 ? args[0] : "http://localhost:5080/";
            using var server = new Server(url, Path.Combine(AppContext.BaseDirectory, "cards.json"));
            Console.WriteLine("LANRODEX stand-in listening on " + url);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Dispose() => listener.Close();

        private void Listen()
        {
            while (true)
            {
                HttpListenerContext ctx;
                try
                {
                    ctx = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                var request = ctx.Request;
                var body = new StreamReader(request.InputStream).ReadToEnd();
                (int status, string answer) = Answer(request.Url.AbsolutePath.Trim('/'), request.QueryString["MediaNum"], body);
                Console.WriteLine($"{request.HttpMethod} {request.Url.PathAndQuery} -> {status} {answer}");
                ctx.Response.StatusCode = status;
                ctx.Response.ContentType = status == 200 ? "application/json" : "text/plain; charset=utf-8";
                ctx.Response.OutputStream.Write(Encoding.UTF8.GetBytes(answer));
                ctx.Response.Close();
            }
        }

        private (int, string) Answer(string path, string mediaNum, string body)
        {
            try
            {
                switch (path)
                {
                    case "GetMediaInfo":
                        if (mediaNum == null || !cards.TryGetValue(mediaNum, out var card))
                            return (404, $"Карта {mediaNum} не найдена");
                        return (200, JsonSerializer.Serialize(new { Client = new { card.FullName, Id = card.ClientId }, card.DiscountId, Wallets = new[] { new { card.Balance } } }));
                    case "Transaction":
                        return Transaction(WalletPayments(body));
                    case "Rollback":
                        return Rollback(WalletPayments(body));
                    default:
                        return (404, "Неизвестный запрос " + path);
                }
            }
            catch (Exception ex)
            {
                return (400, "Неверный запрос: " + ex.Message);
            }
        }

        private (int, string) Transaction(List<(string Id, string Card, long Value, string TransactionId)> payments)
        {
            foreach (var byCard in payments.GroupBy(p => p.Card ?? ""))
            {
                if (!cards.TryGetValue(byCard.Key, out var card))
                    return (404, $"Карта {byCard.Key} не найдена");
                if (card.Balance < byCard.Sum(p => p.Value))
                    return (400, $"Недостаточно средств на карте {card.Num}: баланс {card.Balance}");
            }
            var items = new JsonArray();
            foreach (var payment in payments)
            {
                var card = cards[payment.Card];
                card.Balance -= payment.Value;
                var transactionId = Guid.NewGuid().ToString();
                transactions[transactionId] = (card, payment.Value, false);
                items.Add(new JsonObject { ["paymentId"] = payment.Id, ["transactionId"] = transactionId });
            }
            return (200, new JsonObject { ["paymentItems"] = items }.ToJsonString());
        }

        private (int, string) Rollback(List<(string Id, string Card, long Value, string TransactionId)> payments)
        {
            if (payments.Count == 0)
                return (400, "Нет платежа для отмены");
            foreach (var payment in payments)
            {
                if (payment.TransactionId == null || !transactions.TryGetValue(payment.TransactionId, out var transaction))
                    return (404, $"Транзакция {payment.TransactionId} не найдена");
                if (transaction.RolledBack)
                    return (409, $"Транзакция {payment.TransactionId} уже отменена");
            }
            var items = new JsonArray();
            foreach (var payment in payments)
            {
                var transaction = transactions[payment.TransactionId];
                transaction.Card.Balance += transaction.Value;
                transactions[payment.TransactionId] = (transaction.Card, transaction.Value, true);
                items.Add(new JsonObject { ["paymentId"] = payment.Id, ["transactionId"] = payment.TransactionId });
            }
            return (200, new JsonObject { ["paymentItems"] = items }.ToJsonString());
        }

        /// <summary>The request's wallet payments (Type "2"); values are in hundredths.</summary>
        private static List<(string Id, string Card, long Value, string TransactionId)> WalletPayments(string body) =>
            JsonNode.Parse(body)["Payments"].AsArray()
                .Where(p => (string)p["Type"] == "2")
                .Select(p => ((string)p["Id"], (string)p["mediaInfo"]?["Num"], long.Parse((string)p["Value"]), (string)p["TransactionId"]))
                .ToList();
    }
}
