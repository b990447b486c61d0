// Stand-in for the till that loads the plugin: a plain in-memory till with one open order at a time
// and no PIN or licence check. Dialogs get the answer the last command gave. Log lines go to
// standard error and till messages to standard output, and both are kept in Messages. The example
// and the tests drive it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.UI;

namespace Resto.Front.Api
{
    public sealed class InMemoryTill : IOperationService, IViewManager
    {
        public readonly Notifications Notifications = new Notifications();
        public readonly List<PaymentType> PaymentTypes = new List<PaymentType>();
        public readonly List<DiscountType> DiscountTypes = new List<DiscountType>();
        public readonly List<string> Messages = new List<string>();
        private readonly Dictionary<Guid, Order> orders = new Dictionary<Guid, Order>();
        private readonly Dictionary<string, IPaymentProcessor> processors = new Dictionary<string, IPaymentProcessor>();
        private readonly Dictionary<string, Action<(IOrder, IOperationService, IViewManager)>> buttons = new Dictionary<string, Action<(IOrder, IOperationService, IViewManager)>>();
        private readonly Dictionary<string, Product> products = new Dictionary<string, Product>();
        private readonly IUser cashier = new User("Кассир");
        private readonly string dataDirectory;
        private IInputDialogResult dialogAnswer;
        private Order open;

        public InMemoryTill(string dataDirectory)
        {
            this.dataDirectory = Directory.CreateDirectory(dataDirectory).FullName;
            PluginContext.Till = this;
        }

        /// <summary>The open order; a new one is started when there is none.</summary>
        public Order Open => open ??= NewOrder();
        public Order LastClosed { get; private set; }

        public string GetDataStorageDirectoryPath() => dataDirectory;
        public void Info(string message) => Print("log: " + message, Console.Error);
        public void Error(string message) => Print("log error: " + message, Console.Error);

        public IDisposable RegisterPaymentSystem(IPaymentProcessor paymentProcessor, bool option)
        {
            processors[paymentProcessor.PaymentSystemKey] = paymentProcessor;
            return new Subscription(() => processors.Remove(paymentProcessor.PaymentSystemKey));
        }

        public IEnumerable<IPaymentType> GetActivePaymentTypes(IPaymentProcessor paymentProcessor) =>
            PaymentTypes.Where(t => t.PaymentSystemKey == paymentProcessor.PaymentSystemKey && processors.ContainsKey(t.PaymentSystemKey));

        public IPaymentType GetPaymentTypeById(Guid paymentTypeId) => PaymentTypes.First(t => t.Id == paymentTypeId);
        public IEnumerable<IDiscountType> GetDiscountTypes() => DiscountTypes;
        public IOrder GetOrderById(Guid orderId) => orders[orderId].Snapshot();

        public IDisposable AddButtonToOrderEditScreen(string caption, Action<(IOrder Order, IOperationService OperationService, IViewManager ViewManager)> handler)
        {
            buttons[caption] = handler;
            return new Subscription(() => buttons.Remove(caption));
        }

        /// <summary>
        /// The duration is ignored here: the message is printed and kept in Messages at once,
        /// whereas the till shows it as a notification for that time.
        /// </summary>
        public void AddNotificationMessage(string message, string title, TimeSpan duration) => Print($"[{title}] {message}", Console.Out);
        public void AddErrorMessage(string message, string title) => Print($"[{title}] {message}", Console.Out);
        public IUser AuthenticateByPin(string pin) => cashier;

        public void CancelBill(IUser credentials, IOrder order)
        {
            if (orders[order.Id].Status == OrderStatus.Bill)
                orders[order.Id].Status = OrderStatus.New;
        }

        public void AddDiscount(IDiscountType discountType, IOrder order, IUser credentials) => Editable(order).Discounts.Add(new DiscountItem(discountType));
        public void DeleteDiscount(IDiscount discount, IOrder order, IUser credentials) => Editable(order).Discounts.Remove((DiscountItem)discount);
        public EditSession CreateEditSession() => new EditSession();
        public void SubmitChanges(IUser credentials, EditSession editSession) => editSession.Changes.ForEach(change => change(orders));

        public IInputDialogResult ShowInputDialog(string title, InputDialogTypes types) => dialogAnswer;
        public IInputDialogResult ShowExtendedKeyboardDialog(string title, string text, bool option1, int maxLength, bool option2, bool option3, bool option4, bool option5) => dialogAnswer;

        public void AddItem(string name, decimal price, decimal amount, decimal? taxPercent) =>
            Editable(Open).Lines.Add(new OrderLine(ProductNamed(name), price, amount, taxPercent, new OrderLine[0]));

        public void AddModifier(string name, decimal price, decimal amount)
        {
            var lines = Editable(Open).Lines;
            var line = lines[lines.Count - 1];
            lines[lines.Count - 1] = line with { Modifiers = line.Modifiers.Append(new OrderLine(ProductNamed(name), price, amount, line.TaxPercent, new OrderLine[0])).ToArray() };
        }

        public bool SwipeCard(string card) =>
            Notifications.OrderEditCardSlided.Raise((new CardInputDialogResult(card), Open.Snapshot(), this, this));

        /// <summary>Presses an order edit screen button; its dialog gets the typed text, or is cancelled when null.</summary>
        public void PressButton(string caption, string typed)
        {
            dialogAnswer = typed == null ? null : new StringInputDialogResult(typed);
            buttons[caption]((Open.Snapshot(), this, this));
        }

        public void Bill() => Editable(Open).Status = OrderStatus.Bill;

        public void GoToPaymentScreen() =>
            Notifications.NavigatingToPaymentScreen.Raise((Open.Snapshot(), null, this, this, null));

        public void AddCash(decimal sum) => Open.PaymentList.Add(new PaymentItem(PaymentTypes.First(t => t.Kind == PaymentTypeKind.Cash), sum));

        /// <summary>Adds a payment of the external type for what is left to pay; its card dialog gets the swiped card, or is cancelled when null.</summary>
        public void AddExternalPayment(string card)
        {
            var item = new PaymentItem(PaymentTypes.First(t => t.Kind == PaymentTypeKind.External), Math.Max(0, Open.ResultSum - Open.PaymentList.Sum(p => p.Sum)));
            var processor = processors[item.Type.PaymentSystemKey];
            dialogAnswer = card == null ? null : new CardInputDialogResult(card);
            processor.CollectData(Open.Id, item.Type.Id, cashier, null, this, item.Context);
            Open.PaymentList.Add(item);
            processor.OnPaymentAdded(Open.Snapshot(), item, cashier, this, null, this, item.Context);
        }

        /// <summary>Pays every payment of the open order and closes it; a failed payment leaves it open.</summary>
        public void Close()
        {
            ForEachExternalPayment(Open, (processor, item) => processor.Pay(item.Sum, Open.Snapshot(), item, item.TransactionId, null, cashier, this, null, this, item.Context));
            Open.Status = OrderStatus.Closed;
            LastClosed = Open;
            open = null;
        }

        public void Refund() => ForEachExternalPayment(LastClosed, (processor, item) =>
            processor.ReturnPayment(item.Sum, LastClosed.Id, item.Type.Id, item.TransactionId, null, cashier, null, this, item.Context));

        public void CancelPayments() => ForEachExternalPayment(LastClosed, (processor, item) =>
            processor.EmergencyCancelPayment(item.Sum, LastClosed.Id, item.Type.Id, item.TransactionId, null, cashier, null, this, item.Context));

        public void RefundWithoutOrder() => ForEachExternalPayment(LastClosed, (processor, item) =>
            processor.ReturnPaymentWithoutOrder(item.Sum, LastClosed.Id, item.Type.Id, null, cashier, null, this));

        public void CloseCafeSession() => Notifications.CafeSessionClosing.Raise(cashier);

        private void ForEachExternalPayment(Order order, Action<IPaymentProcessor, PaymentItem> action)
        {
            if (order == null)
                throw new InvalidOperationException("Нет закрытого заказа");
            foreach (var item in order.PaymentList.Where(p => p.Type.Kind == PaymentTypeKind.External).ToList())
                action(processors[item.Type.PaymentSystemKey], item);
        }

        private Order NewOrder()
        {
            var order = new Order { Number = orders.Count + 1 };
            orders[order.Id] = order;
            return order;
        }

        private Order Editable(IOrder order)
        {
            if (order.Status != OrderStatus.New)
                throw new InvalidOperationException($"Заказ {order.Number} закрыт для изменений: {order.Status}");
            return orders[order.Id];
        }

        private Product ProductNamed(string name) =>
            products.TryGetValue(name, out var product) ? product : products[name] = new Product((products.Count + 1).ToString(), name);

        private void Print(string line, TextWriter writer)
        {
            Messages.Add(line);
            writer.WriteLine(line);
        }
    }

    public sealed class EditSession
    {
        internal readonly List<Action<Dictionary<Guid, Order>>> Changes = new List<Action<Dictionary<Guid, Order>>>();

        public IPaymentItem AddPaymentItem(decimal sum, object paymentData, IPaymentType type, IOrder order)
        {
            var item = new PaymentItem((PaymentType)type, sum);
            Changes.Add(orders => orders[order.Id].PaymentList.Add(item));
            return item;
        }

        public void ChangePaymentItemSum(decimal sum, decimal min, decimal max, IPaymentItem item, IOrder order) => Changes.Add(orders =>
        {
            var payments = orders[order.Id].PaymentList;
            var index = payments.FindIndex(p => p.Id == item.Id);
            payments[index] = payments[index] with { Sum = sum };
        });

        public void DeletePaymentItem(IPaymentItem item, IOrder order) =>
            Changes.Add(orders => orders[order.Id].PaymentList.RemoveAll(p => p.Id == item.Id));
    }

    public sealed class Order : IOrder
    {
        internal List<OrderLine> Lines = new List<OrderLine>();
        internal List<DiscountItem> Discounts = new List<DiscountItem>();
        internal List<PaymentItem> PaymentList = new List<PaymentItem>();

        public Guid Id { get; } = Guid.NewGuid();
        public int Number { get; init; }
        public OrderStatus Status { get; internal set; }
        public IEnumerable<IOrderItem> Items => Lines.Select(line => line with { Percent = Discounts.Sum(d => ((DiscountType)d.DiscountType).Percent) });
        public decimal ResultSum => Items.Cast<IOrderProductItem>().Sum(item => item.ResultSum + item.AssignedModifiers.Sum(m => m.ResultSum));
        public IEnumerable<IDiscountItem> AppliedDiscounts => Discounts;
        public IEnumerable<IPaymentItem> Payments => PaymentList;

        /// <summary>The order as it is now; later changes do not show in it.</summary>
        internal Order Snapshot()
        {
            var copy = (Order)MemberwiseClone();
            copy.Lines = new List<OrderLine>(Lines);
            copy.Discounts = new List<DiscountItem>(Discounts);
            copy.PaymentList = new List<PaymentItem>(PaymentList);
            return copy;
        }
    }

    /// <summary>A product line or a modifier, priced less its order's discount percent.</summary>
    internal sealed record OrderLine(IProduct Product, decimal Price, decimal Amount, decimal? TaxPercent, OrderLine[] Modifiers, decimal Percent = 0) : IOrderProductItem
    {
        public bool Deleted => false;
        public decimal ResultSum => Math.Round(Price * Amount * (100 - Percent) / 100, 2);
        public IEnumerable<IOrderItem> AssignedModifiers => Modifiers.Select(m => m with { Percent = Percent });
    }

    public sealed record PaymentType(string Name, PaymentTypeKind Kind, string PaymentSystemKey = null) : IPaymentType
    {
        public Guid Id { get; } = Guid.NewGuid();
    }

    public sealed record DiscountType(string Name, decimal Percent) : IDiscountType
    {
        public Guid Id { get; } = Guid.NewGuid();
    }

    internal sealed class DiscountItem : IDiscountItem, IDiscount
    {
        public DiscountItem(IDiscountType discountType) => DiscountType = discountType;
        public IDiscount Discount => this;
        public IDiscountType DiscountType { get; }
    }

    public sealed record PaymentItem(PaymentType Type, decimal Sum) : IPaymentItem
    {
        public Guid Id { get; } = Guid.NewGuid();
        internal Guid TransactionId { get; } = Guid.NewGuid();
        internal PaymentDataContext Context { get; } = new PaymentDataContext();
        IPaymentType IPaymentItem.Type => Type;
    }

    internal sealed class PaymentDataContext : IPaymentDataContext
    {
        private object rollbackData;
        public void SetRollbackData<T>(T data) => rollbackData = data;
        public T GetRollbackData<T>() => (T)rollbackData;
    }

    internal sealed record Product(string Number, string Name) : IProduct;

    internal sealed record User(string Name) : IUser;
}
