using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Text;
using System.Threading;
using ADODB;
using BOSL;
using Newtonsoft.Json.Linq;
using ServerManager.Models;
using VNPTAPI.Model;

namespace ServerManager.Utilities
{
    public static class Utils
    {
        private static long txnSeq = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond % 100000;

        /// <summary>
        /// Signs a socket reply: adds "checksum" (SecurityUtility.GenerateChecksum, "|", by name) with KTM_HDB_SECRET_KEY.
        /// </summary>
        public static JObject createChecksum(JObject data)
        {
            return sign(data, SocketManager.ktmConfig?.KTM_HDB_SECRET_KEY);
        }

        /// <summary>
        /// Signs a BRITETOR payload: adds "checksum" (SecurityUtility.GenerateChecksum, "|", by name) with KTM_BRITETOR_SECRET_KEY.
        /// </summary>
        public static JObject createChecksumBRITETOR(JObject data)
        {
            return sign(data, SocketManager.ktmConfig?.KTM_BRITETOR_SECRET_KEY);
        }

        private static JObject sign(JObject data, string secretKey)
        {
            if (data == null)
                return null;
            string signName = "checksum";
            secretKey = secretKey ?? "";
            WebUtility.SecurityUtility.GenerateChecksum(ref data, ref signName, ref secretKey, "|", true);
            return data;
        }

        /// <summary>
        /// A DB txnid value as BigInteger (0 for NULL).
        /// </summary>
        public static BigInteger BigTxnId(object value)
        {
            return value == null || value is DBNull ? BigInteger.Zero : BigInteger.Parse(Convert.ToString(value, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// New transaction id: BOS date (tranDate, or now when 0) * 10^9 + last 4 digits of posId * 10^5 + a 5-digit running number.
        /// </summary>
        public static BigInteger genTxnIdByPosId(string posId, long tranDate = 0, int p3 = 0)
        {
            long time = tranDate > 0 ? tranDate : localsetting.SQLgetDate();
            string digits = new string((posId ?? "").Where(char.IsDigit).ToArray());
            long pos = digits.Length == 0 ? 0 : long.Parse(digits.Substring(Math.Max(0, digits.Length - 4)));
            long seq = Interlocked.Increment(ref txnSeq) % 100000;
            return new BigInteger(time) * 1000000000 + pos * 100000 + seq;
        }

        public static Hashtable calculateAmountRequest(string pumpTranType, decimal amount, decimal quantity, decimal priceKTM, decimal priceTM, decimal retAmt, long productId, long requestDate, string bankCode, string cardType, string tranType, string plxid, string posGrp)
        {
            throw new NotImplementedException();
        }

        public static Hashtable calculateAmountRequestHasDiscount(string pumpTranType, decimal payAmt, decimal p3, decimal cmdAmt, decimal retAmt, decimal retQty, decimal salePrice, decimal payPrice, decimal p9)
        {
            throw new NotImplementedException();
        }

        public static string CallEgasCreateTransaction(bool isInvoice, string wsCode, long transDate, BigInteger txnId, string bType, int p6, List<PrEgas> listPrEgas, string custCode, string taxCode, string name, string address, string email, string payMethod, ref StringBuilder log, string plxidType, string customerId, VehicleInfo vehicleInfo = null)
        {
            throw new NotImplementedException();
        }

        public static void UpdateVocherToPayLog(string einv, string egasRef, BigInteger txnId, List<PrEgas> listPrEgas = null, long p5 = 0, bool p6 = false, bool p7 = false, string p8 = "-1", string p9 = "")
        {
            throw new NotImplementedException();
        }

        public static void UpdateSaleLogPrepare(Recordset rs, List<PrEgas> listPrEgas, BigInteger txnId, string storeId, string posId, string wsId, string britetorId, string trType, long tranKind, string name, string taxNumber, string address, string customerId)
        {
            throw new NotImplementedException();
        }

        public static void UpdateFeapLog(string seriesCode, string invoiceId, BigInteger agasTransId, string sendStatus, string description)
        {
            throw new NotImplementedException();
        }

        public static bool SendLogToBRITETOR(JObject data, ref string errorCode, bool p3)
        {
            throw new NotImplementedException();
        }

        public static void SendEReceipt(JObject data, ref string response)
        {
            throw new NotImplementedException();
        }

        public static BRITETORIdResponse getPLXIDNew(BRITETORIdRequest request, string type)
        {
            throw new NotImplementedException();
        }

        public static string EncryptRSASHA(string data, string publicKey)
        {
            throw new NotImplementedException();
        }
    }
}
