using System;
using System.Collections.Generic;

namespace Resto.Front.Api.BravaTro
{
    public class Account
    {

    }

    public class Client
    {
        public string FullName { get; set; }
        public string Id { get; set; }
    }

    public class BalanceResponse
    {
        /// <summary>
        /// In BalanceResponse, only DiscountId, Client and Wallets are read by the plugin.
        /// </summary>
        public string card { get; set; }
        public Account Account { get; set; }
        public Client Client { get; set; }
        public string DiscountId { get; set; }
        /// <summary>
        /// The notifications show a blank balance for a null or empty list. NavigatingToPaymentScreen
        /// and OnPaymentAdded read Wallets.FirstOrDefault().Balance, so an empty list (in the first,
        /// a null one too) throws there and lands in their catch blocks.
        /// </summary>
        public List<Wallet> Wallets { get; set; }
    }

    public class Wallet
    {
        /// <summary>
        /// Read by the payment-screen handler as minor units and divided by 100; the notification
        /// shows this raw value.
        /// </summary>
        public decimal Balance { get; set; }
    }

    public class MediaInfo
    {
        public string Num { get; set; }
    }

    public class Payment
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public MediaInfo mediaInfo { get; set; }
        public string Value { get; set; }
        public string TransactionId { get; set; }
    }

    public class Transaction
    {
        public string PosId { get; set; }
        public string PosName { get; set; }
        public string CreateDate { get; set; }
        public string CashierName { get; set; }
        public string CheckNo { get; set; }
        public string FiscalDocNo { get; set; }
        public List<CheckLine> CheckLines { get; set; }
        public List<Payment> Payments { get; set; }
    }

    public class CheckLine
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Price { get; set; }
        public string Count { get; set; }
        public string Summa { get; set; }
        public List<object> Discounts { get; set; }
        public List<Tax> Taxes { get; set; }
    }

    public class Tax
    {
        public string Id { get; set; }
        public string Rate { get; set; }
        /// <summary>
        /// A long, whereas the other monetary fields in this file are strings.
        /// </summary>
        public long Value { get; set; }
        public string Name { get; set; }
    }

    public class PaymentItem
    {
        public string paymentId { get; set; }
        public string transactionId { get; set; }
    }

    public class TransactionResponse
    {
        /// <summary>
        /// Stored with LANRODEXData as transaction_response by Pay, and read back by
        /// ReturnPaymentWithoutOrder.
        /// </summary>
        public List<PaymentItem> paymentItems { get; set; }
        public string card { get; set; }
    }
}
