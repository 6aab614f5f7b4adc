/*
 * Carries one sale or payment request: its pump, POS, product, price, quantity, amounts, payment,
 * card, customer and invoice fields. The long constructor fills almost every field that
 * ToJObjectSendBRITETOR reads. ToJObjectSendBRITETOR turns them into the {type, datetime, data[]}
 * sale log that Utils.SendLogToBRITETOR signs and posts. Fields the constructor leaves out, price
 * among them, must be set through their setters before the log is built.
 */
using System;
using System.Numerics;
using Newtonsoft.Json.Linq;

namespace ServerManager.Models
{
    public class AmountRequest
    {
        public string apiname { get; set; }
        public string requestid { get; set; }
        public string requestdate { get; set; }
        public string transdate { get; set; }
        /// <summary>
        /// BigInteger, the same type Utils.BigTxnId and genTxnIdByPosId return for transaction ids.
        /// </summary>
        public BigInteger txnid { get; set; }
        public string pumptrantype { get; set; }
        public string trantype { get; set; }
        public string pumpid { get; set; }
        public string posid { get; set; }
        public string storecode { get; set; }
        public string egasid { get; set; }
        public string workperiodid { get; set; }
        public string posworkperiod { get; set; }
        public string PosGrp { get; set; }
        public long productid { get; set; }
        public string productcode { get; set; }
        public string productname { get; set; }
        public decimal price { get; set; }
        public decimal quantity { get; set; }
        public decimal amount { get; set; }
        public decimal orderamount { get; set; }
        public decimal remainingamount { get; set; }
        public decimal point { get; set; }
        public int paytype { get; set; }
        public int resulttype { get; set; }
        public string statuscode { get; set; }
        public string refnumber { get; set; }
        public string invoicenumber { get; set; }
        public string bankcode { get; set; }
        public string cardtype { get; set; }
        public string cardno { get; set; }
        public string cardnumber { get; set; }
        public string entrymode { get; set; }
        public string plxid { get; set; }
        public string licenseid { get; set; }
        public string licensetype { get; set; }
        public string licensecolor { get; set; }
        public string subjecttype { get; set; }
        public string vehicletype { get; set; }
        public int drivetype { get; set; }
        public string name { get; set; }
        public string orgname { get; set; }
        public string taxnumber { get; set; }
        public string address { get; set; }
        public string emailaddress { get; set; }

        public AmountRequest()
        {
        }

        /// <summary>
        /// Sets every field ToJObjectSendBRITETOR reads except price. The last argument is stored
        /// in quantity, so it is sent as qty. If price is not set afterwards it stays 0, and
        /// remainQty comes out as 0.
        /// </summary>
        public AmountRequest(string requestid, string requestdate, BigInteger txnid, decimal amount, string cardno, int paytype, string plxid,
            decimal remainingamount, string transdate, string refnumber, string trantype, string licenseid, string cardtype, string cardnumber,
            string productcode, string productname, decimal dtienchietkhau)
        {
            this.requestid = requestid;
            this.requestdate = requestdate;
            this.txnid = txnid;
            this.amount = amount;
            this.cardno = cardno;
            this.paytype = paytype;
            this.plxid = plxid;
            this.remainingamount = remainingamount;
            this.transdate = transdate;
            this.refnumber = refnumber;
            this.trantype = trantype;
            this.licenseid = licenseid;
            this.cardtype = cardtype;
            this.cardnumber = cardnumber;
            this.productcode = productcode;
            this.productname = productname;
            this.quantity = dtienchietkhau;
        }

        // Sale log for BRITETOR (KTM_BRITETOR_URL_WRITELOG): the same record as the batch of CloseWorkPeriodJob
        public JObject ToJObjectSendBRITETOR()
        {
            // The log holds a one-element data array. datetime is the local time when the log is
            // built, not the sale time.
            return JObject.FromObject(new
            {
                type = requestid,
                datetime = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss"),
                data = new[]
                {
                    new
                    {
                        // Casting to long truncates the amounts: amount 150000.6 becomes totalAmt
                        // 150000, and pointSpent carries remainingamount in the same way.
                        // storeCode and storeName are null when dbConfig is null. bDateTime falls
                        // back to requestdate when transdate is empty. payMethod is cardtype, or
                        // "5" when only cardnumber is present, otherwise null. remainQty is
                        // remainingamount / price rounded to 3 places: 50000 / 23000 gives 2.174.
                        britetorId = txnid,
                        totalAmt = (long)amount,
                        sellType = 101,
                        buyerName = cardno,
                        payType = paytype,
                        customerId = plxid,
                        pointSpent = (long)remainingamount,
                        storeCode = SocketManager.dbConfig?.POSC,
                        bDateTime = string.IsNullOrEmpty(transdate) ? requestdate : transdate,
                        bTransType = trantype,
                        licenseId = licenseid,
                        refNumber = refnumber,
                        merchantId = "",
                        storeName = SocketManager.dbConfig?.POSNAME,
                        payMethod = cardtype ?? (string.IsNullOrEmpty(cardnumber) ? null : "5"),
                        hashCode = cardnumber,
                        itemId = productcode,
                        itemName = productname,
                        qty = Math.Round(quantity, 3, MidpointRounding.AwayFromZero),
                        remainQty = price > 0 ? Math.Round(remainingamount / price, 3, MidpointRounding.AwayFromZero) : 0
                    }
                }
            });
        }
    }
}
