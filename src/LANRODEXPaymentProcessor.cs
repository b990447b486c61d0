/*
 * Implements the front's payment processor for paying with a LANRODEX card. CollectData reads the
 * card, fetches the client's balance and keeps it per order in BravaTro.Storage. OnPaymentAdded
 * then applies the configured discount and sets the payment sum, capped by the wallet balance. Pay
 * sends the whole check with all its payments and keeps the server's reply both in storage and as
 * the front's rollback data. ReturnPayment reads the rollback data and ReturnPaymentWithoutOrder
 * reads storage, and both post a rollback. Money goes to the server as strings of whole
 * hundredths, truncated. Storage.Save runs after each step that changes stored data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.BravaTro;
using Resto.Front.Api.BravaTro.Properties;

namespace Resto.Front.Api.BravaTro
{
    public class LANRODEXPaymentProcessor : IPaymentProcessor
    {
        public string PaymentSystemKey => "LANRODEXPayment";

        public string PaymentSystemName => "LANRODEXPayment";

        /// <summary>
        /// Returns false, so the front always takes the interactive path through CollectData.
        /// </summary>
        public bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context)
        {
            return false;
        }

        /// <summary>
        /// Reads the card, checks it against the server and stores the result for the later calls.
        /// Any failure reaches the front as a PaymentActionFailedException.
        /// </summary>
        public void CollectData(Guid orderId, Guid paymentTypeId, Data.Security.IUser cashier, IReceiptPrinter printer, UI.IViewManager viewManager, IPaymentDataContext context)
        {
            try
            {
                // Clears data left from an earlier attempt on the same order, so a previous card
                // is not reused.
                if (BravaTro.Storage.GetData(orderId) != null)
                    BravaTro.Storage.RemoveData(orderId);

                var result = viewManager.ShowInputDialog("Прокатайте карту", InputDialogTypes.Card);
                var data = result as CardInputDialogResult;
                if (data != null) //Объект CardInputDialogResult может быть равен null в случае отмены операции
                    PluginContext.Log.Info(JsonConvert.SerializeObject(data));

                // Takes Track2 from a swiped card or the text of a typed entry. Cancelling yields
                // neither, so card stays null and the payment is refused.
                string card = (result as CardInputDialogResult)?.Track2 ?? (result as StringInputDialogResult)?.Result;
                if (card == null)
                    throw new PaymentActionFailedException("Карта не считана");

                // Throwing on error here guarantees balance_response is non-null in the code
                // below.
                var balance_response = LANRODEX.GetClientInfo(card, out string error);
                if (!string.IsNullOrEmpty(error))
                    throw new PaymentActionFailedException(error);

                BravaTro.Storage.AddData(new LANRODEXData { orderId = orderId, balance = balance_response, card = card });
                // With no wallets, null or empty, the balance text comes out blank.
                PluginContext.Operations.AddNotificationMessage($"Клиент {balance_response.Client?.FullName}, баланс: {balance_response.Wallets?.FirstOrDefault()?.Balance}", "LANRODEX", TimeSpan.FromSeconds(15));
                // Each configured discount entry has the form "id|name". The first part is matched
                // against the client's DiscountId and the second against a discount type name, so
                // "5|Gold" matches DiscountId "5" and the type named "Gold".
                var discount = Settings.Default.discounts.Cast<string>().FirstOrDefault(a => a.Split('|')[0] == balance_response.DiscountId);
                PluginContext.Log.Info("Found discount string " + discount);
                var order = PluginContext.Operations.GetOrderById(orderId);
                if (discount != null)
                {
                    var discount_type = PluginContext.Operations.GetDiscountTypes().FirstOrDefault(a => a.Name == discount.Split('|')[1]);
                    // Refuses the payment when the bill is already printed and the matching
                    // discount is not yet applied. The message asks the cashier to cancel the
                    // pre-check, since OnPaymentAdded applies the discount later.
                    if (discount_type != null && order.Status == OrderStatus.Bill && !order.AppliedDiscounts.Any(x => x.Discount.DiscountType.Id == discount_type.Id))
                    {
                        throw new PaymentActionFailedException("Для применения скидки необходимо отменить пречек");
                    }
                }
                BravaTro.Storage.Save();
            }
            catch (PaymentActionFailedException ex)
            {
                PluginContext.Log.Error(ex.ToString());
                throw;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
                throw new PaymentActionFailedException(ex.Message);
            }
        }

        /// <summary>
        /// Relies on the rollback data that Pay stored through the context.
        /// </summary>
        public void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, Data.Organization.IPointOfSale pointOfSale, Data.Security.IUser cashier, IReceiptPrinter printer, UI.IViewManager viewManager, IPaymentDataContext context)
        {
            ReturnPayment(sum, orderId, paymentTypeId, transactionId, pointOfSale, cashier, printer, viewManager, context);
        }

        public void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, Data.Organization.IPointOfSale pointOfSale, Data.Security.IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Expects the data CollectData stored for this order. Exceptions are logged and swallowed,
        /// so the payment item stays even if the discount or sum could not be set.
        /// </summary>
        public void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, Data.Security.IUser cashier, IOperationService operationService, IReceiptPrinter printer, UI.IViewManager viewManager, IPaymentDataContext context)
        {
            try
            {
                var bonus_service_data = BravaTro.Storage.GetData(order.Id);
                var balance_response = bonus_service_data.balance;
                var discount = Settings.Default.discounts.Cast<string>().FirstOrDefault(a => a.Split('|')[0] == balance_response.DiscountId);
                PluginContext.Log.Info("Found discount string " + discount);
                if (discount != null)
                {
                    var discount_type = PluginContext.Operations.GetDiscountTypes().FirstOrDefault(a => a.Name == discount.Split('|')[1]);
                    if (discount_type != null)
                    {
                        // The order is fetched again because the passed IOrder may not reflect
                        // changes already submitted.
                        BravaTro.SetDiscount(discount_type, PluginContext.Operations.GetOrderById(order.Id), operationService);
                    }
                }
                if (balance_response.Wallets != null)
                {
                    // The wallet balance is in hundredths, so it is divided by 100. The order is
                    // re-read after SetDiscount so ResultSum includes the discount. For example,
                    // ResultSum 500 and balance 30000 give min(500, 300) = 300.
                    var max = Math.Min(PluginContext.Operations.GetOrderById(order.Id).ResultSum, balance_response.Wallets.FirstOrDefault().Balance / 100);
                    // Sets the sum to max with a range of 0 to max, so the cashier cannot exceed
                    // the balance or the order total.
                    SetType(paymentItem.Type, order.Id, max, 0, max, operationService);
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
            }
            finally
            {
                BravaTro.Storage.Save();
            }
        }

        public bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, Data.Security.IUser cashier, IOperationService operationService, IReceiptPrinter printer, UI.IViewManager viewManager, IPaymentDataContext context)
        {
            return false;
        }

        /// <summary>
        /// Brings the order's payment of the given type to the given sum. An existing item is
        /// deleted when sum is 0 and changed otherwise, and a missing item is added only for a
        /// non-zero sum. Changes are submitted with PIN-authenticated credentials, and errors are
        /// logged rather than thrown.
        /// </summary>
        public static void SetType(IPaymentType type, Guid orderId, decimal sum, decimal min, decimal max, IOperationService operations)
        {
            try
            {
                PluginContext.Log.Info("Set type " + type?.Name + " " + sum);

                var order = PluginContext.Operations.GetOrderById(orderId);
                var edit_session = operations.CreateEditSession();

                var payment_item = order.Payments.FirstOrDefault(a => a.Type.Id == type.Id);
                if (payment_item != null)
                {
                    if (sum == 0)
                    {
                        PluginContext.Log.Info($"Delete type {payment_item.Type.Name}");
                        edit_session.DeletePaymentItem(payment_item, order);
                    }
                    else
                    {
                        PluginContext.Log.Info($"Change type {payment_item.Type.Name}");
                        edit_session.ChangePaymentItemSum(sum, min, max, payment_item, order);
                    }
                    operations.SubmitChanges(operations.AuthenticateByPin("<PIN>"), edit_session);
                }
                else if (sum != 0)
                {
                    PluginContext.Log.Info($"add type {type.Name}");
                    var added_item = edit_session.AddPaymentItem(sum, null, type, order);
                    // AddPaymentItem only sets the amount, so the min and max bounds are applied
                    // by this follow-up change.
                    edit_session.ChangePaymentItemSum(sum, min, max, added_item, order);
                    operations.SubmitChanges(operations.AuthenticateByPin("<PIN>"), edit_session);
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
            }
        }

        /// <summary>
        /// Sends the check to the server as a transaction. The card payment carries the card number
        /// as media and type "2", alongside the order's other payments.
        /// </summary>
        public void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, Data.Organization.IPointOfSale pointOfSale, Data.Security.IUser cashier, IOperationService operationService, IReceiptPrinter printer, UI.IViewManager viewManager, IPaymentDataContext context)
        {
            try
            {
                var payments = GetPayments(order, paymentItem.Type);
                var bonus_service_data = BravaTro.Storage.GetData(order.Id);
                // The sum becomes whole hundredths with the fraction truncated, so 123.456 becomes
                // "12345".
                payments.Add(new Payment { Id = transactionId.ToString(), mediaInfo = new MediaInfo { Num = bonus_service_data.card }, Name = paymentItem.Type.Name, Type = "2", Value = ((int)(sum * 100)).ToString() });

                var response = LANRODEX.Transaction(new Transaction
                {
                    PosId = Settings.Default.pos_id,
                    CashierName = cashier.Name,
                    CheckNo = order.Number.ToString(),
                    CheckLines = GetCheckLines(order),
                    Payments = payments,
                }, out string error);
                if (!string.IsNullOrEmpty(error))
                    throw new PaymentActionFailedException(error);
                // Copies the card into the response so a refund can be built from the rollback
                // data alone.
                response.card = bonus_service_data.card;
                bonus_service_data.transaction_response = response;
                // This is the object ReturnPayment reads back through GetRollbackData.
                context.SetRollbackData(response);

            }
            catch (PaymentActionFailedException ex)
            {
                PluginContext.Log.Error(ex.ToString());
                // Stored data for the order is dropped on failure, so a new attempt has to go
                // through CollectData again.
                BravaTro.Storage.RemoveData(order.Id);
                throw;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
                BravaTro.Storage.RemoveData(order.Id);
                throw new PaymentActionFailedException(ex.Message);
            }
            finally
            {
                BravaTro.Storage.Save();
            }
        }

        /// <summary>
        /// Lists the order's payments except those of the given type, which the caller appends
        /// itself with its card details.
        /// </summary>
        private List<Payment> GetPayments(IOrder order, IPaymentType type)
        {
            var list = new List<Payment>();
            foreach (var payment in order.Payments.Where(a => a.Type.Id != type.Id))
            {
                list.Add(new Payment
                {
                    Id = payment.Id.ToString(),
                    Type = GetTypePayment(payment),
                    Name = payment.Type?.Name,
                    Value = ((int)(payment.Sum * 100)).ToString()
                });
            }
            return list;
        }

        /// <summary>
        /// Cash maps to "0", card to "1", and every other kind also to "0". Card payments of this
        /// processor are sent separately as "2".
        /// </summary>
        private string GetTypePayment(Data.Payments.IPaymentItem payment)
        {
            if (payment.Type.Kind == PaymentTypeKind.Cash)
                return "0";
            if (payment.Type.Kind == PaymentTypeKind.Card)
                return "1";
            return "0";
        }

        /// <summary>
        /// Builds one line per non-deleted product item, followed by one line for each of its
        /// modifiers. Every value is in whole hundredths.
        /// </summary>
        private List<CheckLine> GetCheckLines(IOrder order)
        {
            var list = new List<CheckLine>();
            foreach (var item in order.Items.Cast<IOrderProductItem>().Where(a => !a.Deleted))
            {
                list.Add(new CheckLine
                {
                    Id = item.Product.Number.ToString(),
                    Name = item.Product.Name,
                    Price = ((int)(item.Price * 100)).ToString(),
                    Count = item.Amount.ToString(),
                    Summa = ((int)(item.ResultSum * 100)).ToString(),
                    Discounts = new List<object> { new { Value = (int)((item.Price * item.Amount - item.ResultSum) * 100) } },
                    Taxes = new List<Tax> { new Tax { Value = (int)(item.TaxPercent.GetValueOrDefault() * item.ResultSum / (item.TaxPercent.GetValueOrDefault() + 100) * 100) } },
                });

                foreach (var modifier in item.AssignedModifiers)
                {
                    list.Add(new CheckLine
                    {
                        Id = modifier.Product.Number.ToString(),
                        Name = modifier.Product.Name,
                        Price = ((int)(modifier.Price * 100)).ToString(),
                        Count = modifier.Amount.ToString(),
                        Summa = ((int)(modifier.ResultSum * 100)).ToString(),
                        Discounts = new List<object> { new { Value = (int)((modifier.Price * modifier.Amount - modifier.ResultSum) * 100) } },
                        Taxes = new List<Tax> { new Tax { Value = (int)(modifier.TaxPercent.GetValueOrDefault() * modifier.ResultSum / (modifier.TaxPercent.GetValueOrDefault() + 100) * 100) } },
                    });
                }
            }
            return list;
        }

        public void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, Data.Organization.IPointOfSale pointOfSale, Data.Security.IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Rebuilds the current check and payments and posts them to Rollback. The card payment
        /// takes its paymentId and transactionId from the first item of the response Pay stored. A
        /// null orderId or missing rollback data surfaces as a PaymentActionFailedException.
        /// </summary>
        public void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, Data.Organization.IPointOfSale pointOfSale, Data.Security.IUser cashier, IReceiptPrinter printer, UI.IViewManager viewManager, IPaymentDataContext context)
        {
            try
            {
                var order = PluginContext.Operations.GetOrderById(orderId.Value);
                var paymentType = PluginContext.Operations.GetPaymentTypeById(paymentTypeId);
                var payments = GetPayments(order, paymentType);
                var refund = context.GetRollbackData<TransactionResponse>();
                payments.Add(new Payment
                {
                    Id = refund.paymentItems.FirstOrDefault()?.paymentId,
                    mediaInfo = new MediaInfo { Num = refund.card },
                    Type = "2",
                    Value = ((int)(sum * 100)).ToString(),
                    TransactionId = refund.paymentItems.FirstOrDefault()?.transactionId,
                    Name = paymentType.Name
                });
                LANRODEX.Refund(new Transaction
                {
                    PosId = Settings.Default.pos_id,
                    CashierName = cashier.Name,
                    CheckNo = order.Number.ToString(),
                    CheckLines = GetCheckLines(order),
                    Payments = payments,
                }, out string error);
                if (!string.IsNullOrEmpty(error))
                    throw new PaymentActionFailedException(error);
            }
            catch (PaymentActionFailedException ex)
            {
                PluginContext.Log.Error(ex.ToString());
                throw;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
                throw new PaymentActionFailedException(ex.Message);
            }
        }

        /// <summary>
        /// Works like ReturnPayment but takes the transaction response from storage instead of the
        /// payment context. It refuses with "No data" when nothing is stored for the order.
        /// </summary>
        public void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, Data.Organization.IPointOfSale pointOfSale, Data.Security.IUser cashier, IReceiptPrinter printer, UI.IViewManager viewManager)
        {
            try
            {
                var order = PluginContext.Operations.GetOrderById(orderId.Value);
                var paymentType = PluginContext.Operations.GetPaymentTypeById(paymentTypeId);
                var payments = GetPayments(order, paymentType);
                LANRODEXData bonus_data = BravaTro.Storage.GetData(order.Id);
                if (bonus_data == null)
                    throw new PaymentActionFailedException("No data");
                TransactionResponse refund = bonus_data.transaction_response;
                payments.Add(new Payment
                {
                    Id = refund.paymentItems.FirstOrDefault()?.paymentId,
                    mediaInfo = new MediaInfo { Num = refund.card },
                    Type = "2",
                    Value = ((int)(sum * 100)).ToString(),
                    TransactionId = refund.paymentItems.FirstOrDefault()?.transactionId,
                    Name = paymentType.Name
                });
                LANRODEX.Refund(new Transaction
                {
                    PosId = Settings.Default.pos_id,
                    CashierName = cashier.Name,
                    CheckNo = order.Number.ToString(),
                    CheckLines = GetCheckLines(order),
                    Payments = payments,
                }, out string error);
                if (!string.IsNullOrEmpty(error))
                    throw new PaymentActionFailedException(error);
            }
            catch (PaymentActionFailedException ex)
            {
                PluginContext.Log.Error(ex.ToString());
                throw;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
                throw new PaymentActionFailedException(ex.Message);
            }
        }
    }
}
