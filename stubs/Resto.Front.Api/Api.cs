// Stand-in for the till's plugin API package (Resto.Front.Api), which no registry serves: only the
// types and members that the plugin uses, written from its calls. The till behind PluginContext is
// the plain in-memory one in InMemoryTill.cs.
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.UI;

namespace Resto.Front.Api
{
    public interface IFrontPlugin { }

    public static class PluginContext
    {
        internal static InMemoryTill Till;
        public static IOperationService Operations => Till;
        public static Notifications Notifications => Till.Notifications;
        public static InMemoryTill Log => Till;
        public static InMemoryTill Integration => Till;
    }

    public interface IOperationService
    {
        IDisposable RegisterPaymentSystem(IPaymentProcessor paymentProcessor, bool option);
        IEnumerable<IPaymentType> GetActivePaymentTypes(IPaymentProcessor paymentProcessor);
        IPaymentType GetPaymentTypeById(Guid paymentTypeId);
        IEnumerable<IDiscountType> GetDiscountTypes();
        IOrder GetOrderById(Guid orderId);
        IDisposable AddButtonToOrderEditScreen(string caption, Action<(IOrder Order, IOperationService OperationService, IViewManager ViewManager)> handler);
        void AddNotificationMessage(string message, string title, TimeSpan duration);
        void AddErrorMessage(string message, string title);
        IUser AuthenticateByPin(string pin);
        void CancelBill(IUser credentials, IOrder order);
        void AddDiscount(IDiscountType discountType, IOrder order, IUser credentials);
        void DeleteDiscount(IDiscount discount, IOrder order, IUser credentials);
        EditSession CreateEditSession();
        void SubmitChanges(IUser credentials, EditSession editSession);
    }

    public interface IPaymentProcessor
    {
        string PaymentSystemKey { get; }
        void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager);
    }

    public interface IReceiptPrinter { }

    public interface IPaymentDataContext
    {
        void SetRollbackData<T>(T data);
        T GetRollbackData<T>();
    }

    /// <summary>A till event; a handler's true answer tells the till that it handled the event.</summary>
    public sealed class Notification<T>
    {
        private readonly List<Func<T, bool>> handlers = new List<Func<T, bool>>();

        public IDisposable Subscribe(Func<T, bool> handler)
        {
            handlers.Add(handler);
            return new Subscription(() => handlers.Remove(handler));
        }

        internal bool Raise(T args)
        {
            var handled = false;
            foreach (var handler in handlers.ToArray())
                handled |= handler(args);
            return handled;
        }
    }

    public sealed class Notifications
    {
        public Notification<(CardInputDialogResult InputData, IOrder Order, IOperationService OperationService, IViewManager ViewManager)> OrderEditCardSlided { get; } = new();
        public Notification<(IOrder Order, IPointOfSale PointOfSale, IOperationService OperationService, IViewManager ViewManager, INavigatingToPaymentScreenOperationContext OperationContext)> NavigatingToPaymentScreen { get; } = new();
        public Notification<IUser> CafeSessionClosing { get; } = new();
    }

    internal sealed class Subscription : IDisposable
    {
        private readonly Action unsubscribe;
        public Subscription(Action unsubscribe) => this.unsubscribe = unsubscribe;
        public void Dispose() => unsubscribe();
    }
}

namespace Resto.Front.Api.Extensions
{
    public static class NotificationExtensions
    {
        public static IDisposable Subscribe<T>(this Notification<T> notification, Action<T> handler) =>
            notification.Subscribe(args => { handler(args); return false; });
    }
}

namespace Resto.Front.Api.Attributes
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginLicenseModuleIdAttribute : Attribute
    {
        public PluginLicenseModuleIdAttribute(int moduleId) { }
    }
}

namespace Resto.Front.Api.Attributes.JetBrains
{
    /// <summary>The plugin imports this namespace and uses nothing in it.</summary>
    public sealed class NotNullAttribute : Attribute { }
}

namespace Resto.Front.Api.Exceptions
{
    public class PaymentActionFailedException : Exception
    {
        public PaymentActionFailedException(string message) : base(message) { }
    }
}

namespace Resto.Front.Api.OperationContexts
{
    public interface INavigatingToPaymentScreenOperationContext { }
}

namespace Resto.Front.Api.Data.Common
{
    public interface IDiscountType
    {
        Guid Id { get; }
        string Name { get; }
    }

    public interface IDiscount
    {
        IDiscountType DiscountType { get; }
    }

    public interface IDiscountItem
    {
        IDiscount Discount { get; }
    }
}

namespace Resto.Front.Api.Data.Organization
{
    public interface IPointOfSale { }
}

namespace Resto.Front.Api.Data.Security
{
    public interface IUser
    {
        string Name { get; }
    }
}

namespace Resto.Front.Api.Data.Orders
{
    public enum OrderStatus { New, Bill, Closed }

    public interface IOrder
    {
        Guid Id { get; }
        int Number { get; }
        OrderStatus Status { get; }
        decimal ResultSum { get; }
        IEnumerable<IOrderItem> Items { get; }
        IEnumerable<IDiscountItem> AppliedDiscounts { get; }
        IEnumerable<IPaymentItem> Payments { get; }
    }

    public interface IProduct
    {
        string Number { get; }
        string Name { get; }
    }

    public interface IOrderItem
    {
        IProduct Product { get; }
        decimal Price { get; }
        decimal Amount { get; }
        decimal ResultSum { get; }
        decimal? TaxPercent { get; }
    }

    public interface IOrderProductItem : IOrderItem
    {
        bool Deleted { get; }
        IEnumerable<IOrderItem> AssignedModifiers { get; }
    }
}

namespace Resto.Front.Api.Data.Payments
{
    public enum PaymentTypeKind { Cash, Card, External }

    public interface IPaymentType
    {
        Guid Id { get; }
        string Name { get; }
        PaymentTypeKind Kind { get; }
    }

    public interface IPaymentItem
    {
        Guid Id { get; }
        IPaymentType Type { get; }
        decimal Sum { get; }
    }
}

namespace Resto.Front.Api.Data.View
{
    public enum InputDialogTypes { Card }

    public interface IInputDialogResult { }

    public sealed class CardInputDialogResult : IInputDialogResult
    {
        public CardInputDialogResult(string track2) => Track2 = track2;
        public string Track2 { get; }
    }

    public sealed class StringInputDialogResult : IInputDialogResult
    {
        public StringInputDialogResult(string result) => Result = result;
        public string Result { get; }
    }
}

namespace Resto.Front.Api.UI
{
    public interface IViewManager
    {
        IInputDialogResult ShowInputDialog(string title, InputDialogTypes types);
        IInputDialogResult ShowExtendedKeyboardDialog(string title, string text, bool option1, int maxLength, bool option2, bool option3, bool option4, bool option5);
    }
}
