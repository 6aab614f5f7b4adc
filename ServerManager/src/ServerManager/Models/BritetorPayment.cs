/*
 * Request and response shapes for a BRITETOR payment. The request carries customer, transaction,
 * store, order and bank fields, a whole-number MoneyAmount and a product list. The response pairs
 * a StatusCode with Data, which holds only DestAcc.
 */
using System.Collections.Generic;

namespace ServerManager.Models
{
    public class Product
    {
        public string ProductId { get; set; }
        public string ProductName { get; set; }
        /// <summary>
        /// A decimal, so quantities keep their fractions while MoneyAmount is a long and carries
        /// none.
        /// </summary>
        public decimal ProductQuantity { get; set; }
    }

    public class BritetorPayment
    {
        public string RequestId { get; set; }
        public string RequestDate { get; set; }
        public string CusName { get; set; }
        public string PhoneNumber { get; set; }
        public string IdNumber { get; set; }
        public string BritetorId { get; set; }
        public string TxnId { get; set; }
        public string StoreCode { get; set; }
        public string OrderId { get; set; }
        public string BankCode { get; set; }
        public long MoneyAmount { get; set; }
        public List<Product> Products { get; set; }
    }

    public class BritetorPaymentResponse
    {
        public string StatusCode { get; set; }
        public BritetorPaymentData Data { get; set; }
    }

    public class BritetorPaymentData
    {
        public string DestAcc { get; set; }
    }
}
