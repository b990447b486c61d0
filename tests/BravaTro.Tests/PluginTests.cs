/*
 * Checks the loyalty plugin end to end: each test drives an in-memory till, an HTTP server on
 * localhost:5080 and a plugin instance, then reads back till messages, order sums, server wallet
 * balances and the plugin's data.json. Card lookups happen on swipe, button press or external
 * payment. Stored card data carries the discount and wallet prefill from a swipe to the payment
 * screen. Closing an order charges the wallet, and refunds use the stored transaction.
 */
using System;
using System.IO;
using System.Linq;
using LanrodexServer;
using Newtonsoft.Json.Linq;
using Resto.Front.Api;
using Resto.Front.Api.BravaTro;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Exceptions;
using Xunit;

// The till, PluginContext and BravaTro.Storage are static, and every test's server listens on the
// plugin's default server setting, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BravaTro.Tests
{
    /// <summary>
    /// Drives the plugin as the till does, against the loyalty server stand-in. Each test starts with
    /// a new till, plugin and server, and an open order of 600 (540 with the 10% card discount).
    /// Card 1001 maps to that discount with a wallet of 150000 hundredths; card 1002 maps to none,
    /// with 20000.
    /// </summary>
    public sealed class PluginTests : IDisposable
    {
        /// <summary>
        /// Each test gets its own temporary directory, so the data.json that StoredData reads
        /// starts fresh for every test.
        /// </summary>
        private readonly string dataDirectory = Directory.CreateTempSubdirectory().FullName;
        /// <summary>
        /// The server loads its cards from cards.json, copied next to the test binary, and keeps
        /// serving until Dispose. That lets a test cut it off midway.
        /// </summary>
        private readonly Server server = new Server("http://localhost:5080/", Path.Combine(AppContext.BaseDirectory, "cards.json"));
        private readonly InMemoryTill till;
        private Resto.Front.Api.BravaTro.BravaTro plugin;

        public PluginTests()
        {
            till = new InMemoryTill(dataDirectory);
            // The 10 is the percentage taken off the whole order: 600 becomes 540.
            till.DiscountTypes.Add(new DiscountType("LANRODEX 10%", 10));
            till.PaymentTypes.Add(new PaymentType("Наличные", PaymentTypeKind.Cash));
            // This is the only External payment type, which is why WalletPayment can pick the
            // wallet payment by kind alone.
            till.PaymentTypes.Add(new PaymentType("LANRODEX", PaymentTypeKind.External, "LANRODEXPayment"));
            plugin = new Resto.Front.Api.BravaTro.BravaTro();
            // Coffee is 2 × 150 = 300 and Cake is 300, giving the 600 order total.
            till.AddItem("Coffee", 150, 2, null);
            till.AddItem("Cake", 300, 1, 10);
        }

        public void Dispose()
        {
            plugin.Dispose();
            server.Dispose();
        }

        private string StoredData => File.ReadAllText(Path.Combine(dataDirectory, "data.json"));
        /// <summary>
        /// Single throws unless exactly one external payment exists, so this also asserts that no
        /// duplicate wallet payment was added.
        /// </summary>
        private decimal WalletPayment => till.Open.Payments.Single(p => p.Type.Kind == PaymentTypeKind.External).Sum;
        /// <summary>
        /// This asks the server directly, bypassing the plugin, and returns the first wallet's
        /// balance in hundredths.
        /// </summary>
        private static decimal Balance(string card) => LANRODEX.GetClientInfo(card, out _).Wallets[0].Balance;

        [Fact]
        public void Load_ReadsStoredCardData_DisposeSavesAndUnsubscribes()
        {
            till.SwipeCard("1001");
            // Once disposed, the plugin must stop reacting: a swipe is not handled and no payment
            // type stays active. The card from the earlier swipe must already be on disk.
            plugin.Dispose();
            Assert.Contains("1001", StoredData);
            Assert.False(till.SwipeCard("1002"));
            Assert.Empty(till.GetActivePaymentTypes(new LANRODEXPaymentProcessor()));

            // The new instance has no swipe of its own, so the 540 prefill can only come from the
            // data loaded from data.json.
            plugin = new Resto.Front.Api.BravaTro.BravaTro();
            till.GoToPaymentScreen();
            Assert.Equal(540, WalletPayment);
        }

        [Fact]
        public void CardSwipe_StoresCardNotifiesAndAppliesMappedDiscount()
        {
            Assert.True(till.SwipeCard("1001"));
            Assert.Contains("[LANRODEX] Клиент Иван Петров, баланс: 150000", till.Messages);
            Assert.Equal(540, till.Open.ResultSum);
            Assert.Contains("1001", StoredData);
        }

        [Fact]
        public void CardSwipe_UnmappedDiscountAddsNone_UnknownCardClearsEarlierData()
        {
            Assert.True(till.SwipeCard("1002"));
            Assert.Equal(600, till.Open.ResultSum);
            Assert.Contains("1002", StoredData);

            // An unknown card replaces the stored list with an empty one rather than leaving card
            // 1002 in place.
            Assert.False(till.SwipeCard("9999"));
            Assert.Contains(till.Messages, m => m.Contains("Карта 9999 не найдена"));
            Assert.Equal("[]", StoredData);
        }

        [Fact]
        public void Button_TypedCardIsLookedUp_CancelledDialogStoresNothing()
        {
            till.PressButton("LANRODEX", "1001");
            Assert.Contains("[LANRODEX] Клиент Иван Петров, баланс: 150000", till.Messages);
            Assert.Equal(540, till.Open.ResultSum);

            // A null entry models a cancelled dialog. It both reports an unread card and clears
            // stored data.
            till.PressButton("LANRODEX", null);
            Assert.Contains(till.Messages, m => m.Contains("Карта не считана"));
            Assert.Equal("[]", StoredData);
        }

        [Fact]
        public void PaymentScreen_PutsDiscountBackAndPrefillsWalletCappedAtOrderTotal()
        {
            till.SwipeCard("1001");
            // Removing the discount by hand shows that the payment screen puts it back, rather
            // than it simply surviving from the swipe.
            Resto.Front.Api.BravaTro.BravaTro.ClearDiscount(till, till.Open);
            Assert.Equal(600, till.Open.ResultSum);

            till.GoToPaymentScreen();
            Assert.Equal(540, till.Open.ResultSum);
            Assert.Equal(540, WalletPayment);
        }

        [Fact]
        public void PaymentScreen_CapsWalletPaymentAtBalanceInHundredths()
        {
            till.SwipeCard("1002");
            till.GoToPaymentScreen();
            // Card 1002 holds 20000 hundredths, so the prefill is capped at 200 instead of the 600
            // total.
            Assert.Equal(200, WalletPayment);
        }

        [Fact]
        public void Pay_CollectsCardAndSendsCheckLinesAndAllPayments()
        {
            till.AddModifier("Cream", 50, 1);
            till.AddCash(100);
            till.AddExternalPayment("1001");
            // The cream adds 50, so (600 + 50) less 10% is 585. The 100 cash is not subtracted
            // from the wallet amount.
            Assert.Equal(585, WalletPayment);

            till.Close();
            Assert.Equal(150000 - 58500, Balance("1001"));
            // The till logs the URL and then the request body, so the message after the
            // Transaction URL is the JSON that was sent.
            var sent = JObject.Parse(till.Messages[till.Messages.IndexOf("log: http://localhost:5080/Transaction") + 1].Substring("log: ".Length));
            var lines = sent["CheckLines"];
            Assert.Equal(new[] { "Coffee", "Cake", "Cream" }, lines.Select(l => (string)l["Name"]));
            // Amounts go out in hundredths as strings: Coffee 150 → 15000, and 2 × 150 less 10% =
            // 270 → 27000, with the 30 discount sent as 3000.
            Assert.Equal(new[] { "15000", "2", "27000" }, new[] { "Price", "Count", "Summa" }.Select(f => (string)lines[0][f]));
            Assert.Equal(3000, (int)lines[0]["Discounts"][0]["Value"]);
            Assert.Equal(2454, (int)lines[1]["Taxes"][0]["Value"]);
            Assert.Equal("4500", (string)lines[2]["Summa"]);
            // Each payment is encoded as type:value:card. The cash payment carries no card number,
            // and only the wallet payment carries 1001.
            Assert.Equal(new[] { "0:10000:", "2:58500:1001" }, sent["Payments"].Select(p => $"{p["Type"]}:{p["Value"]}:{p["mediaInfo"]?["Num"]}"));
        }

        [Fact]
        public void Pay_RefusedForUnknownCardCancelledDialogAndPrecheckWithoutDiscount()
        {
            Assert.Equal("Карта 9999 не найдена", Assert.Throws<PaymentActionFailedException>(() => till.AddExternalPayment("9999")).Message);
            Assert.Equal("Карта не считана", Assert.Throws<PaymentActionFailedException>(() => till.AddExternalPayment(null)).Message);

            // After a precheck, a card with a mapped discount is refused. Card 1002 maps to no
            // discount, so it still pays, capped at its 200 balance.
            till.Bill();
            Assert.Equal("Для применения скидки необходимо отменить пречек", Assert.Throws<PaymentActionFailedException>(() => till.AddExternalPayment("1001")).Message);
            till.AddExternalPayment("1002");
            Assert.Equal(200, WalletPayment);
        }

        [Fact]
        public void Refunds_GiveTheWalletBackOnce()
        {
            till.AddExternalPayment("1001");
            till.Close();
            Assert.Equal(150000 - 54000, Balance("1001"));

            // Cancelling returns the full 54000 to the wallet, and a second refund of the same
            // transaction is refused.
            till.CancelPayments();
            Assert.Equal(150000, Balance("1001"));
            Assert.Contains("уже отменена", Assert.Throws<PaymentActionFailedException>(() => till.Refund()).Message);
        }

        [Fact]
        public void RefundWithoutOrder_UsesStoredTransaction_NoDataAfterSessionClosed()
        {
            till.AddExternalPayment("1001");
            till.Close();
            till.RefundWithoutOrder();
            Assert.Equal(150000, Balance("1001"));

            // Closing the session drops the stored transaction, so a refund without an order
            // afterwards has nothing to use.
            till.CloseCafeSession();
            Assert.Equal("No data", Assert.Throws<PaymentActionFailedException>(() => till.RefundWithoutOrder()).Message);
        }

        [Fact]
        public void CafeSessionClosing_WipesAllCardData()
        {
            till.SwipeCard("1001");
            till.CloseCafeSession();
            Assert.Equal("[]", StoredData);
            till.GoToPaymentScreen();
            Assert.Empty(till.Open.Payments);
        }

        [Fact]
        public void ServerUnreachable_ShowsServerErrorAndPaymentFails()
        {
            till.SwipeCard("1001");
            till.GoToPaymentScreen();
            // The server stops after the wallet payment was prefilled, so only the close has to
            // reach it.
            server.Dispose();

            Assert.Throws<PaymentActionFailedException>(() => till.Close());
            // The failed charge leaves the order New and wipes the card data, and a later swipe
            // also fails for lack of a server.
            Assert.Equal(OrderStatus.New, till.Open.Status);
            Assert.Contains(till.Messages, m => m.StartsWith("[BravaTro] Ошибка сервера: "));
            Assert.Equal("[]", StoredData);
            Assert.False(till.SwipeCard("1001"));
        }
    }
}
