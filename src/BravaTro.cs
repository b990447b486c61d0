/*
 * Connects a card-based client service to the front-office order screens. The constructor creates
 * the shared file-backed Storage, registers the payment processor and pushes every registration
 * and subscription onto a stack that Dispose later unwinds. A card slid on the order card, or a
 * card read through the order-screen button, first clears that order's stored entry. It then looks
 * the client up with LANRODEX.GetClientInfo, stores the response, shows the client's name and
 * balance, and applies the discount mapped to the response's DiscountId. On the way to the payment
 * screen the stored response reapplies that discount and adds a payment from the wallet, and cafe
 * session closing empties the storage.
 */
using Newtonsoft.Json;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.Attributes.JetBrains;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.UI;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Resto.Front.Api.BravaTro
{
    [PluginLicenseModuleId(21068318)]
    public class BravaTro : IFrontPlugin, IDisposable
    {
        /// <summary>
        /// Static so the static PaymentType property can look up payment types registered for it;
        /// assigned in the constructor.
        /// </summary>
        private static LANRODEXPaymentProcessor paymentProcessor;
        /// <summary>
        /// Holds the disposables from each registration and subscription; Dispose walks the stack
        /// from the last pushed to the first.
        /// </summary>
        private Stack<IDisposable> subscriptions;
        internal static readonly string PluginName = "BravaTro";
        /// <summary>
        /// Shared per-order client data, persisted to data.json; assigned in the constructor, so it
        /// is null until an instance exists.
        /// </summary>
        public static ListStorage<LANRODEXData> Storage { get; set; }
        /// <summary>
        /// Queried anew on each read: the first active payment type tied to the registered
        /// processor, or null when none is active.
        /// </summary>
        public static IPaymentType PaymentType => PluginContext.Operations.GetActivePaymentTypes(paymentProcessor).FirstOrDefault();

        public BravaTro()
        {
            Storage = new ListStorage<LANRODEXData>("data.json");
            paymentProcessor = new LANRODEXPaymentProcessor();
            subscriptions = new Stack<IDisposable>();
            subscriptions.Push(PluginContext.Operations.RegisterPaymentSystem(paymentProcessor, false));
            subscriptions.Push(PluginContext
                .Notifications
                .NavigatingToPaymentScreen
                .Subscribe(NavigatingToPaymentScreen));
            subscriptions.Push(PluginContext
                .Notifications
                .OrderEditCardSlided
                .Subscribe(OrderEditCardSlided));
            subscriptions.Push(PluginContext.Operations.AddButtonToOrderEditScreen("LANRODEX", LANRODEXButtonClick));

            subscriptions.Push(PluginContext
                .Notifications
                .CafeSessionClosing
                .Subscribe(ctx =>
                {
                    // Drops every stored entry and writes the empty list to disk, so no card data
                    // carries over to the next session.
                    Storage.RemoveAllata();
                }));
        }

        /// <summary>
        /// Returns true when the lookup and storing succeed, and false after any exception, which
        /// is logged rather than shown; storage is saved in finally on both paths.
        /// </summary>
        private bool OrderEditCardSlided(
            (CardInputDialogResult InputData,
            IOrder Order,
            IOperationService OperationService,
            IViewManager ViewManager) ctx)
        {
            try
            {
                // Clears the order's earlier entry first, so a failed lookup leaves nothing for
                // NavigatingToPaymentScreen to pay from.
                Storage.RemoveData(ctx.Order.Id);
                string error;
                BalanceResponse balance_response = LANRODEX.GetClientInfo(ctx.InputData.Track2, out error);
                // Any non-empty error text counts as failure even if a response came back;
                // throwing routes it to the catch below.
                if (!string.IsNullOrEmpty(error))
                {
                    throw new PaymentActionFailedException(error);
                }
                var storage_data = new LANRODEXData
                {
                    orderId = ctx.Order.Id,
                    balance = balance_response,
                    card = ctx.InputData.Track2
                };
                Storage.AddData(storage_data);
                // The balance shown is the raw wallet value, not divided by 100 as in
                // NavigatingToPaymentScreen; a null Client or Wallets prints as blank.
                PluginContext.Operations.AddNotificationMessage(
                    $"Клиент {balance_response.Client?.FullName}, баланс: {balance_response.Wallets?.FirstOrDefault()?.Balance}"
                    , "LANRODEX"
                    , TimeSpan.FromSeconds(15)
                    );

                // Each discounts setting is an id|name pair: the first part is matched against
                // DiscountId, the second against a discount type name. With a setting A1|Gold and
                // DiscountId A1, the type named Gold is applied; no match at either step applies
                // nothing.
                string discount = Properties.Settings.Default.discounts.Cast<string>().FirstOrDefault(a => a.Split('|')[0] == balance_response.DiscountId);
                PluginContext.Log.Info("Found discount string " + discount);
                if (discount != null)
                {
                    var discount_type = PluginContext.Operations.GetDiscountTypes().FirstOrDefault(a => a.Name == discount.Split('|')[1]);
                    // The order passed on is fetched again by id rather than taken from ctx.
                    if (discount_type != null)
                        SetDiscount(discount_type, PluginContext.Operations.GetOrderById(ctx.Order.Id), ctx.OperationService);
                }
                return true;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
                return false;
            }
            finally
            {
                Storage.Save();
            }
        }

        /// <summary>
        /// When the order has stored client data, this reapplies the mapped discount and adds a
        /// wallet payment; exceptions are logged and none leaves this handler.
        /// </summary>
        private void NavigatingToPaymentScreen(
            (IOrder Order,
            IPointOfSale PointOfSale,
            IOperationService OperationService,
            IViewManager ViewManager,
            INavigatingToPaymentScreenOperationContext OperationContext) ctx)
        {
            try
            {
                PluginContext.Log.Info("NavigatingToPaymentScreen");
                LANRODEXData storage_data;
                // GetData returns the latest entry for the order, or null when no card was read
                // for it, in which case only the save runs.
                if ((storage_data = Storage.GetData(ctx.Order.Id)) != null)
                {
                    var balance_response = storage_data.balance;
                    // SetDiscount returns early when the first applied discount already has this
                    // type, so reapplying here changes nothing in that case.
                    string discount = Properties.Settings.Default.discounts.Cast<string>().FirstOrDefault(a => a.Split('|')[0] == balance_response.DiscountId);
                    if (discount != null)
                    {
                        var discount_type = PluginContext.Operations.GetDiscountTypes().FirstOrDefault(a => a.Name == discount.Split('|')[1]);
                        if (discount_type != null)
                            SetDiscount(discount_type, PluginContext.Operations.GetOrderById(ctx.Order.Id), ctx.OperationService);
                    }

                    // Fetched after the discount step, so ResultSum is the discounted total. Pays
                    // the smaller of that total and the first wallet's balance divided by 100: a
                    // balance of 25000 with a total of 180 gives min(180, 250) = 180, and a
                    // balance of 9000 gives 90.
                    decimal wallet_balance = Math.Min(PluginContext.Operations.GetOrderById(ctx.Order.Id).ResultSum, balance_response.Wallets.FirstOrDefault().Balance / 100);

                    // PaymentType is read here, and it is null when the processor has no active
                    // payment type.
                    LANRODEXPaymentProcessor.SetType(PaymentType, ctx.Order.Id, wallet_balance, decimal.Zero, wallet_balance, ctx.OperationService);
                }
                Storage.Save();
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
            }
        }

        /// <summary>
        /// Follows the same flow as OrderEditCardSlided, but the card comes from a keyboard dialog
        /// that accepts either a swiped card or typed text.
        /// </summary>
        private void LANRODEXButtonClick(
            (IOrder Order,
            IOperationService OperationService,
            IViewManager ViewManager) ctx)
        {
            try
            {
                Storage.RemoveData(ctx.Order.Id);
                var input_result = ctx.ViewManager.ShowExtendedKeyboardDialog("Прокатайте карту", "", true, int.MaxValue, false, false, true, false);
                // A swipe yields Track2 and typed input yields the entered string; any other
                // result type leaves card null.
                string card = ((input_result as CardInputDialogResult)?.Track2) ?? ((input_result as StringInputDialogResult)?.Result);
                if (card == null)
                {
                    throw new PaymentActionFailedException("Карта не считана");
                }

                string error;
                BalanceResponse balance_response = LANRODEX.GetClientInfo(card, out error);
                if (!string.IsNullOrEmpty(error))
                {
                    throw new PaymentActionFailedException(error);
                }

                var storage_data = new LANRODEXData
                {
                    orderId = ctx.Order.Id,
                    balance = balance_response,
                    card = card
                };
                Storage.AddData(storage_data);
                PluginContext.Operations.AddNotificationMessage(
                   $"Клиент {balance_response.Client?.FullName}, баланс: {balance_response.Wallets?.FirstOrDefault()?.Balance}"
                   , "LANRODEX"
                   , TimeSpan.FromSeconds(15)
                   );

                string discount = Properties.Settings.Default.discounts.Cast<string>().FirstOrDefault(a => a.Split('|')[0] == balance_response.DiscountId);
                PluginContext.Log.Info("Found discount string " + discount);
                if (discount != null)
                {
                    var discount_type = PluginContext.Operations.GetDiscountTypes().FirstOrDefault(a => a.Name == discount.Split('|')[1]);
                    if (discount_type != null)
                        SetDiscount(discount_type, PluginContext.Operations.GetOrderById(ctx.Order.Id), ctx.OperationService);
                }
                return;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
                return;
            }
            finally
            {
                Storage.Save();
            }
        }


        /// <summary>
        /// Only the first applied discount is compared, so a match there returns without changes
        /// even when other discounts are present.
        /// </summary>
        public static void SetDiscount(IDiscountType Discount, IOrder order, IOperationService os)
        {
            PluginContext.Log.Info("Settings discount: " + Discount?.Name);
            var applied_discount = order.AppliedDiscounts.FirstOrDefault();
            if (applied_discount != null && applied_discount.Discount.DiscountType.Id == Discount.Id)
            {
                PluginContext.Log.Info("Скидка уже присутствует");
                return;
            }

            // The bill is cancelled first because ClearDiscount deletes nothing while the order is
            // still in Bill status.
            if (order.Status == OrderStatus.Bill)
            {
                PluginContext.Log.Info("Cancel bill");
                os.CancelBill(PluginContext.Operations.AuthenticateByPin("<PIN>"), order);
            }
            ClearDiscount(os, order);

            PluginContext.Log.Info("DiscountType: " + Discount?.Name);

            try
            {
                // A failure to add is logged and swallowed, so callers cannot tell whether the
                // discount was applied.
                os.AddDiscount(Discount, PluginContext.Operations.GetOrderById(order.Id), os.AuthenticateByPin("<PIN>"));
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
            }
        }

        /// <summary>
        /// Deletes every applied discount, re-reading the order by id for each call. It does
        /// nothing while the order is in Bill status, and any failure stops the loop and is only
        /// logged.
        /// </summary>
        public static void ClearDiscount(IOperationService os, IOrder order)
        {
            try
            {
                if (PluginContext.Operations.GetOrderById(order.Id).Status == OrderStatus.Bill)
                    return;
                PluginContext.Log.Info("ClearDiscount");
                foreach (var disc in PluginContext.Operations.GetOrderById(order.Id).AppliedDiscounts)
                {
                    os.DeleteDiscount(disc.Discount, PluginContext.Operations.GetOrderById(order.Id), os.AuthenticateByPin("<PIN>"));
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
            }
        }

        public void Dispose()
        {
            // Writes the stored data before unsubscribing, since AddData alone does not save.
            Storage.Save();
            foreach (var subscription in subscriptions)
            {
                subscription.Dispose();
            }
        }
    }
}
