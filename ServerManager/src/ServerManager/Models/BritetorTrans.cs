/*
 * Shapes a batch exchange with BRITETOR. A BritetorTransRequest wraps RequestId, RequestDate and a
 * list of BritetorTransRecord. A BritetorTransResponse holds an overall StatusCode and a list of
 * BritetorTransResult, each with its own StatusCode, Message and TxInfo.
 */
using System.Collections.Generic;

namespace ServerManager.Models
{
    public class BritetorTransRecord
    {
        public string BritetorId { get; set; }
        public int TransType { get; set; }
        public int PayType { get; set; }
        public string ProductId { get; set; }
        public string ProductUnit { get; set; }
        /// <summary>
        /// A double here, while Amount, RemainingAmount and the point fields are longs holding
        /// whole numbers.
        /// </summary>
        public double ProductQuantity { get; set; }
        public long Amount { get; set; }
        public long RemainingAmount { get; set; }
        public long PointEarned { get; set; }
        public long PointSpent { get; set; }
        public string AppId { get; set; }
        public string TxnId { get; set; }
        public string StoreName { get; set; }
        public string StoreCode { get; set; }
        public string Note { get; set; }
        public string PartnerId { get; set; }
        public string InvoiceCode { get; set; }
        public string TransDate { get; set; }
        public int OrderType { get; set; }
        public string HoldId { get; set; }
    }

    public class BritetorTransRequest
    {
        public string RequestId { get; set; }
        public string RequestDate { get; set; }
        public List<BritetorTransRecord> Data { get; set; }
    }

    public class BritetorTransResponse
    {
        public string StatusCode { get; set; }
        public List<BritetorTransResult> Data { get; set; }
    }

    public class BritetorTransResult
    {
        public string StatusCode { get; set; }
        public string Message { get; set; }
        public BritetorTxInfo TxInfo { get; set; }
    }

    public class BritetorTxInfo
    {
        /// <summary>
        /// Nullable, so an absent voucher point stays null and can be told apart from 0.
        /// </summary>
        public long? VoucherPoint { get; set; }
    }
}
