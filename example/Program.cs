// The start: does the till's part and no more. It sets up the in-memory till, creates the plugin as
// the till would, runs the till commands typed on standard input, one a line, and disposes the
// plugin at the end of input.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;

// The till is built before the plugin because its constructor makes it the till that PluginContext
// serves. Each input line is then split into words: the first word picks one till call and the
// rest are its arguments. A command that throws only prints the exception's type and message, and
// reading goes on. The plugin is disposed once Console.ReadLine returns null at end of input.
var till = new InMemoryTill(Path.Combine(AppContext.BaseDirectory, "data"));
till.DiscountTypes.Add(new DiscountType("LANRODEX 10%", 10));
till.PaymentTypes.Add(new PaymentType("Наличные", PaymentTypeKind.Cash));
till.PaymentTypes.Add(new PaymentType("Банковская карта", PaymentTypeKind.Card));
// The pay command looks up the processor registered under this key, so a plugin that registers
// under another key makes that command throw.
till.PaymentTypes.Add(new PaymentType("LANRODEX", PaymentTypeKind.External, "LANRODEXPayment"));
var plugin = new Resto.Front.Api.BravaTro.BravaTro();
Console.WriteLine("data.json: " + Path.Combine(till.GetDataStorageDirectoryPath(), "data.json"));

string line;
while ((line = Console.ReadLine()) != null)
{
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0)
        continue;
    // Word gives null past the last word, which button and pay pass on as a cancelled dialog.
    // Number reads with the invariant culture, so 12.50 is twelve and a half on any machine, and a
    // missing word throws.
    string Word(int i) => i < words.Length ? words[i] : null;
    decimal Number(int i) => decimal.Parse(words[i], CultureInfo.InvariantCulture);
    Console.WriteLine("> " + line);
    try
    {
        switch (words[0])
        {
            case "item": till.AddItem(words[1], Number(2), Number(3), words.Length > 4 ? Number(4) : null); break;
            case "modifier": till.AddModifier(words[1], Number(2), Number(3)); break;
            case "swipe": till.SwipeCard(words[1]); break;
            case "button": till.PressButton("LANRODEX", Word(1)); break;
            case "bill": till.Bill(); break;
            case "payscreen": till.GoToPaymentScreen(); break;
            case "cash": till.AddCash(Number(1)); break;
            case "pay": till.AddExternalPayment(Word(1)); break;
            case "close": till.Close(); break;
            case "refund": till.Refund(); break;
            case "refund-stored": till.RefundWithoutOrder(); break;
            case "cancel": till.CancelPayments(); break;
            case "endsession": till.CloseCafeSession(); break;
            // Reading Open starts a new order when none is open, so right after close this shows
            // the closed order until an item is added.
            case "show": Show(till.LastClosed != null && !till.Open.Items.Any() ? till.LastClosed : till.Open); break;
            default: Console.WriteLine("Неизвестная команда: " + words[0]); break;
        }
    }
    catch (Exception ex)
    {
        Console.WriteLine($"{ex.GetType().Name}: {ex.Message}");
    }
}
plugin.Dispose();

static void Show(IOrder order)
{
    Console.WriteLine($"Заказ {order.Number}: {order.Status}");
    foreach (IOrderProductItem item in order.Items)
    {
        Console.WriteLine($"  {item.Product.Name} {item.Price} x {item.Amount} = {item.ResultSum}");
        foreach (var modifier in item.AssignedModifiers)
            Console.WriteLine($"    + {modifier.Product.Name} {modifier.Price} x {modifier.Amount} = {modifier.ResultSum}");
    }
    foreach (var discount in order.AppliedDiscounts)
        Console.WriteLine("  Скидка: " + discount.Discount.DiscountType.Name);
    foreach (var payment in order.Payments)
        Console.WriteLine($"  Оплата {payment.Type.Name}: {payment.Sum}");
    Console.WriteLine($"  Итого: {order.ResultSum}, оплачено: {order.Payments.Sum(p => p.Sum)}");
}
