using System;
using System.Collections.Generic;
using System.Text;
using ADODB;

namespace WebUtility
{
    public class APP_BRITETOR
    {
        public static void SendPaymentNotify(ref Recordset rs, PaymentNotify paymentNotify, ref string request, ref string response, ref StringBuilder log)
        {
            throw new NotImplementedException();
        }

        public static bool SendOrderFuelNotify(ref Recordset rs, BritetorOrderFuelNotify notify, ref string errorCode, ref string errorDesc, ref StringBuilder log)
        {
            throw new NotImplementedException();
        }

        public class PaymentNotify
        {
            public string RequestId { get; set; }
            public string RequestDate { get; set; }
            public string OrgCode { get; set; }
            public string Title { get; set; }
            public string Content { get; set; }
            public List<string> BritetorIds { get; set; }
        }

        public class BritetorOrderFuelNotify
        {
            public string requestId { get; set; }
            public string requestDate { get; set; }
            public string britetorId { get; set; }
            public string licensePlate { get; set; }
            public string phoneNumber { get; set; }
            public string orderCode { get; set; }
            public string storeCode { get; set; }
            public string storeName { get; set; }
            public string storeAddress { get; set; }
            public string productCode { get; set; }
            public string productName { get; set; }
            public decimal amount { get; set; }
            public double quantityBuy { get; set; }
            public string finishTime { get; set; }
            public short paymentType { get; set; }
            public long pointSave { get; set; }
            public string txnId { get; set; }
            public string billingLookupCode { get; set; }
        }
    }
}
