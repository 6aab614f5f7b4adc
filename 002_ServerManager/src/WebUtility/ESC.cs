using System;
using System.Collections.Generic;
using System.Numerics;
using ADODB;
using Newtonsoft.Json.Linq;

namespace WebUtility
{
    public class ESC
    {
        public static string readSysparamNotMdef(ref Recordset rs, string code)
        {
            throw new NotImplementedException();
        }

        public static void VerifyPIN(ref Recordset rs, ref JObject request, ref string result, ref string outMsg, ref string errMsg)
        {
            throw new NotImplementedException();
        }

        public static string CheckCreditNew(ref Recordset rs, ref string creditArea, ref long tranDate, ref Dictionary<string, PProduct> pProduct, ref QHM quota,
            ref string custMsg, ref string checkCreditLog, string comCode, string posC, string licenseId, string extra,
            List<PProduct> pProducts, List<EProduct> eProducts, string britetorId, bool isCreditCust, bool flag)
        {
            throw new NotImplementedException();
        }

        public static void PutESC(ref Recordset rs, string posId, string comCode, ref bool error, ref string errorNumber, ref string errorDesc,
            bool isPrint, string tranType, long egasId, bool flag)
        {
            throw new NotImplementedException();
        }

        public static void PutPortalWithAuthen(ref Recordset rs, ref bool error, ref string errorNumber, ref string errorDesc, string contractNo, string voucherNo,
            long egasId, BigInteger txnId, bool flag, ref long tranDate, ref List<PProduct> products, ref string log, string plxid, string comCode,
            string posC, string posName, string customerInfo, string licenseId, string extra, bool flag2)
        {
            throw new NotImplementedException();
        }

        public static void UpdatePortalVoucherWithAuthen(ref Recordset rs, ref bool isRejected, ref string rejectCode, ref string rejectMessage, int type,
            string voucherId, decimal remainingAmount, BigInteger txnId, ref string rptInfo, string comCode, string posC, string posId, string plxid,
            string licenseId, bool flag)
        {
            throw new NotImplementedException();
        }

        public class PProduct
        {
            public string productCode { get; set; }
            public string productName { get; set; }
            public decimal quantity { get; set; }
            public decimal price { get; set; }
            public decimal amount { get; set; }
            public long quotaId { get; set; }
            public long custQuotaId { get; set; }
            public long vehicleType { get; set; }

            public PProduct()
            {
            }

            public PProduct(string productCode, decimal quantity, decimal price, decimal amount)
            {
                this.productCode = productCode;
                this.quantity = quantity;
                this.price = price;
                this.amount = amount;
            }

            public PProduct(string productCode, string productName, decimal quantity, decimal price, decimal amount, long quotaId, long custQuotaId)
                : this(productCode, quantity, price, amount)
            {
                this.productName = productName;
                this.quotaId = quotaId;
                this.custQuotaId = custQuotaId;
            }
        }

        public class EProduct
        {
            public string productCode { get; set; }
            public string quantity { get; set; }
            public string price { get; set; }
            public string amount { get; set; }

            public EProduct(string productCode, string quantity, string price, string amount)
            {
                this.productCode = productCode;
                this.quantity = quantity;
                this.price = price;
                this.amount = amount;
            }
        }

        public class QHM
        {
            public long creditCustId { get; set; }
            public long ivCustId { get; set; }
            public long pointCustId { get; set; }
            public string britetorIdOfPointCust { get; set; }
            public long toCustId { get; set; }
            public long custQuotaId { get; set; }
        }
    }
}
