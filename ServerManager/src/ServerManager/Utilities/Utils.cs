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
        /// <summary>
        /// Seeded from the clock's milliseconds (0 to 99999), so running numbers after a restart
        /// start at a different point instead of at 0.
        /// </summary>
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

        /// <summary>
        /// A null data gives null back. A null key becomes "" because GenerateChecksum takes it by
        /// ref. The caller gets whatever object GenerateChecksum leaves in data.
        /// </summary>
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
            // Parsed from invariant text so a numeric column wider than long is read whole. The
            // text must be an integer, or Parse throws.
            return value == null || value is DBNull ? BigInteger.Zero : BigInteger.Parse(Convert.ToString(value, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// New transaction id: BOS date (tranDate, or now when 0) * 10^9 + last 4 digits of posId * 10^5 + a 5-digit running number.
        /// </summary>
        public static BigInteger genTxnIdByPosId(string posId, long tranDate = 0, int p3 = 0)
        {
            // A tranDate of 0 or less takes the date from the database.
            long time = tranDate > 0 ? tranDate : localsetting.SQLgetDate();
            string digits = new string((posId ?? "").Where(char.IsDigit).ToArray());
            // Only digits count and only the last four: "POS-12345" gives 2345, and a posId with
            // no digits gives 0.
            long pos = digits.Length == 0 ? 0 : long.Parse(digits.Substring(Math.Max(0, digits.Length - 4)));
            // Interlocked gives concurrent callers distinct numbers. The % 100000 wraps, so ids
            // for the same time and pos repeat after 100000 calls.
            long seq = Interlocked.Increment(ref txnSeq) % 100000;
            // Example: time 7, pos 2345, seq 42 gives 7,234,500,042. BigInteger because a time of
            // ten or more digits times 10^9 can pass long.MaxValue.
            return new BigInteger(time) * 1000000000 + pos * 100000 + seq;
        }

        /// <summary>
        /// Prices a sale and splits it into the non-cash part (KTM: priceKTM, amtKTM, qtyKTM) and the cash part (TM: priceTM, amtTM, qtyTM);
        /// "amount" = amtKTM + amtTM. A price not given (0) is the EGAS retail price (TPrice PC1/PC3) of the product at requestDate for the
        /// POS group, else the other price. Retail paid before pumping ("2"): the order (amount, else quantity at priceKTM) is paid non-cash.
        /// Paid after pumping: of the pumped amount retAmt, amount (else quantity at priceKTM, else all) is non-cash, the rest cash.
        /// </summary>
        public static Hashtable calculateAmountRequest(string pumpTranType, decimal amount, decimal quantity, decimal priceKTM, decimal priceTM, decimal retAmt, long productId, long requestDate, string bankCode, string cardType, string tranType, string plxid, string posGrp)
        {
            // The price table is read only when a price is missing. Two given prices are used as
            // they are.
            if (priceKTM <= 0 || priceTM <= 0)
            {
                decimal listPrice = 0;
                Connection conn = null;
                Common.Utilities.DBUtils.OpenDB(ref conn);
                try
                {
                    Recordset rs = new Recordset();
                    rs.ActiveConnection = conn;
                    // A numeric posGrp is used directly. Otherwise a subquery finds the group of
                    // this station, with apostrophes doubled.
                    string dst = long.TryParse(posGrp, out long grp) ? grp.ToString() : "(Select Grp From POS Where C = N'" + (SocketManager.StationCode ?? "").Replace("'", "''") + "')";
                    // A price for the exact group sorts before the all-groups row (dstID -1), then
                    // the newest D wins. With no row, or unparseable text, TryParse leaves
                    // listPrice 0.
                    decimal.TryParse(VNPTAPI.Utilities.Utils.getSQLValDefault(rs, "Select Top 1 i7 From TPrice Where T In ('PC1','PC3') And Fin = 1 And srcClass = 13110 And dstClass = 101015 And waterClass = 51111"
                        + " And srcID = -1 And waterID = " + productId + " And D <= " + requestDate + " And (i10 Is Null Or i10 >= " + requestDate + ") And (dstID = -1 Or dstID = " + dst + ")"
                        + " Order By Case When dstID = -1 Then 1 Else 0 End, D Desc"), NumberStyles.Number, CultureInfo.InvariantCulture, out listPrice);
                }
                finally
                {
                    Common.Utilities.DBUtils.CloseDB(ref conn);
                }
                // Order matters: priceTM is filled first, so a missing priceKTM can take the
                // just-filled priceTM. With no list price and both prices 0, both stay 0.
                if (priceTM <= 0) priceTM = listPrice > 0 ? listPrice : priceKTM;
                if (priceKTM <= 0) priceKTM = listPrice > 0 ? listPrice : priceTM;
            }
            // Quantities are rounded to 3 decimals. A zero price gives quantity 0 rather than
            // dividing by zero.
            Func<decimal, decimal, decimal> qty = (amt, price) => price > 0 ? Math.Round(amt / price, 3, MidpointRounding.AwayFromZero) : 0;
            // The amount is rounded to whole units, e.g. 2.5 at 19,990 gives 49,975.
            decimal amtKTM = amount > 0 ? amount : Math.Round(quantity * priceKTM, 0, MidpointRounding.AwayFromZero);
            // A prepaid order that states a quantity keeps it instead of deriving it from the
            // amount.
            decimal qtyKTM = pumpTranType == "2" && quantity > 0 ? quantity : qty(amtKTM, priceKTM);
            decimal amtTM = 0;
            if (pumpTranType != "2")
            {
                // The non-cash part is capped at what was pumped. With amount 50,000 and retAmt
                // 80,000, KTM is 50,000 and TM 30,000. With amount 0, all 80,000 is KTM.
                amtKTM = amtKTM > 0 ? Math.Min(amtKTM, retAmt) : retAmt;
                qtyKTM = qty(amtKTM, priceKTM);
                amtTM = retAmt - amtKTM;
            }
            Hashtable result = new Hashtable();
            result["priceKTM"] = priceKTM;
            result["priceTM"] = priceTM;
            result["amtKTM"] = amtKTM;
            result["amtTM"] = amtTM;
            result["qtyKTM"] = qtyKTM;
            result["qtyTM"] = qty(amtTM, priceTM);
            result["amount"] = amtKTM + amtTM;
            return result;
        }

        /// <summary>
        /// Settles a prepaid sale after pumping: amtKTM = what was paid, actualamount = what was pumped at the paid price
        /// (all of it when the pump delivered the order, the pump's amount when the price did not change), refund = the rest.
        /// </summary>
        public static Hashtable calculateAmountRequestHasDiscount(string pumpTranType, decimal payAmt, decimal p3, decimal cmdAmt, decimal retAmt, decimal retQty, decimal salePrice, decimal payPrice, decimal p9)
        {
            // Example: paid 100,000 for an order of 100,000, pumped 60,000 with retQty 3, payPrice
            // 19,000, salePrice 20,000. Actual is 57,000 and refund is 43,000.
            decimal actual = retAmt >= cmdAmt ? payAmt : payPrice == salePrice ? retAmt : Math.Round(retQty * payPrice, MidpointRounding.AwayFromZero);
            // The cap keeps refund at 0 or above.
            actual = Math.Min(actual, payAmt);
            Hashtable result = new Hashtable();
            result["amtKTM"] = payAmt;
            result["actualamount"] = actual;
            result["refund"] = payAmt - actual;
            return result;
        }

        /// <summary>
        /// Creates the voucher (isInvoice: and its e-invoice) through the EGAS create-transaction service: a token from KTM_EGAS_SERVICE_URL_AUTH
        /// for KTM_EGAS_SERVICE_ACCOUNT, then the sale to KTM_EGAS_SERVICE_URL_SENDLOG. Answers as the service does: "OKC|transno|pagi|rcode",
        /// with isInvoice createAllVNPT's "OK|transno|00|pagi|type|issueDate|fkey|series|rcode|invoiceNo|message"; "ERRC|reason" on failure.
        /// </summary>
        public static string CallEgasCreateTransaction(bool isInvoice, string wsCode, long transDate, BigInteger txnId, string bType, int tranKind, List<PrEgas> listPrEgas, string custCode, string taxCode, string name, string address, string email, string payMethod, ref StringBuilder log, string plxidType, string customerId, VehicleInfo vehicleInfo = null)
        {
            Common.Model.KTMConfig config = SocketManager.ktmConfig;
            // A timeout of 0 or less falls back to 30000 ms.
            int timeout = config.KTM_EGAS_SERVICE_TIMEOUT > 0 ? config.KTM_EGAS_SERVICE_TIMEOUT : 30000;
            string errMsg = "", token = "";
            string auth = Common.Utilities.AjaxCall.webRequest(config.KTM_EGAS_SERVICE_URL_AUTH, config.KTM_EGAS_SERVICE_ACCOUNT, "", "POST", "application/json", timeout, ref errMsg);
            // An answer that is not JSON or has no data.accessToken counts as an authentication
            // failure. The raw answer is then logged.
            try { token = (string)JObject.Parse(auth).SelectToken("data.accessToken"); } catch { }
            if (string.IsNullOrEmpty(token))
            {
                log.Append("EgasService Authen: " + errMsg + auth + ". ");
                return "ERRC|Không xác thực được EgasService! " + errMsg;
            }
            JObject sale = JObject.FromObject(new
            {
                einvoice = isInvoice, stationCode = SocketManager.StationCode, wsCode, transDate, txnId = txnId.ToString(), trType = bType, tranKind,
                custCode, taxCode, name, address, email, payMethod, plxidType, customerId, vehicle = vehicleInfo, items = listPrEgas
            });
            string result = Common.Utilities.AjaxCall.webRequest(config.KTM_EGAS_SERVICE_URL_SENDLOG, sale.ToString(Newtonsoft.Json.Formatting.None), token, "POST", "application/json", timeout, ref errMsg);
            log.Append("EgasService SendLog " + bType + " txnid " + txnId + ": " + (errMsg == "" ? result : errMsg) + ". ");
            // Only a transport error turns into "ERRC"; an answer from the service is returned as
            // it is.
            return errMsg == "" ? result : "ERRC|" + errMsg;
        }

        /// <summary>
        /// Writes the created voucher back to AGAS PayLog for the txnid: EgasRef (T2011.B) and, when given, EINV. Only the PayLog rows of
        /// listPrEgas (PaylogId) when given, else the point lines (T = 9) for a point voucher (isPoint, 701) or the other lines.
        /// </summary>
        public static void UpdateVocherToPayLog(string einv, string egasRef, BigInteger txnId, List<PrEgas> listPrEgas = null, long transDate = 0, bool isPoint = false, bool p7 = false, string p8 = "-1", string p9 = "")
        {
            // Lines with PaylogId 0 or less never narrow the update.
            List<long> ids = (listPrEgas ?? new List<PrEgas>()).Where(p => p.PaylogId > 0).Select(p => p.PaylogId).ToList();
            // A non-numeric egasRef writes EgasRef null. A null einv leaves EINV as it is, while
            // "" sets it to empty.
            string sql = "Update PayLog set EgasRef = " + (long.TryParse(egasRef, out long refB) ? refB.ToString() : "null")
                + (einv != null ? ", EINV = N'" + einv.Replace("'", "''") + "'" : "") + " Where TxnId = " + txnId
                + (ids.Count > 0 ? " And I In (" + string.Join(",", ids) + ")" : isPoint ? " And T = 9" : " And COALESCE(T, 0) <> 9");
            long rows = 1;
            DatabaseUtils.executeSQL("UpdateVocherToPayLog", sql, "PayLog", ref rows, "U", SocketManager.threadWriteToFile);
        }

        /// <summary>
        /// Queues the sale lines in EGAS CHXD.SaleLog_Prepare (one row a line) so that the voucher can be created later.
        /// </summary>
        public static void UpdateSaleLogPrepare(Recordset rs, List<PrEgas> listPrEgas, BigInteger txnId, string storeId, string posId, string wsId, string britetorId, string trType, long tranKind, string name, string taxNumber, string address, string customerId)
        {
            // Text goes as N'...' with apostrophes doubled, and null becomes SQL null. num accepts
            // integers only; anything else becomes null.
            Func<string, string> txt = s => s == null ? "null" : "N'" + s.Replace("'", "''") + "'";
            Func<string, string> num = s => long.TryParse(s, out long v) ? v.ToString() : "null";
            // A null or empty list inserts nothing.
            foreach (PrEgas pr in listPrEgas ?? new List<PrEgas>())
            {
                // The invariant culture keeps '.' as the decimal point in Qty, Price and Amount,
                // whatever the machine's culture.
                rs.Open(string.Format(CultureInfo.InvariantCulture, "Insert into CHXD.SaleLog_Prepare (txnid, WShift, Store, POS, CustCode, TrType, TranKind, ProductId, Qty, Price, Amount, PayMethod, Name, TaxNumber, Address, CustomerId) " +
                    "Values ({0}, {1}, {2}, {3}, {4}, {5}, {6}, {7}, {8}, {9}, {10}, {11}, {12}, {13}, {14}, {15})",
                    txnId, num(wsId), txt(storeId), num(posId), txt(britetorId), txt(trType), tranKind, txt(pr.productId), pr.soluong, pr.donGia, pr.dispamt, txt(pr.tranType),
                    txt(name), txt(taxNumber), txt(address), txt(customerId)));
                // Closed after each insert so the next Open can reuse the recordset.
                if (rs.State != (int)ObjectStateEnum.adStateClosed) rs.Close();
            }
        }

        /// <summary>
        /// Records a FEAP transaction's outcome in AGAS FeapLog: the BRITETOR log status and reason and, once the invoice is made,
        /// its key (EINV) and EGAS voucher (EgasRef). A failed invoice (SeriesCode "N/A") leaves EINV null so it can be tried again.
        /// </summary>
        public static void UpdateFeapLog(string seriesCode, string invoiceId, BigInteger agasTransId, string sendStatus, string description)
        {
            // A non-numeric status is stored as -1.
            string sql = "Update FeapLog Set sendBRITETORStatus = " + (int.TryParse(sendStatus, out int status) ? status : -1)
                + ", sendBRITETORMsg = N'" + (description ?? "").Replace("'", "''") + "'";
            // When set, invoiceId must be an integer, or long.Parse throws before any update.
            if (!string.IsNullOrEmpty(invoiceId) && seriesCode != "N/A")
                sql += ", EINV = N'" + seriesCode.Replace("'", "''") + "', EgasRef = " + long.Parse(invoiceId);
            Connection conn = null;
            Common.Utilities.DBUtils.OpenDBAgas(ref conn);
            try
            {
                // "EINV is null" means a row that already has its invoice is never changed again,
                // including its status and message.
                conn.Execute(sql + " Where agastransid = " + agasTransId + " And EINV is null", out object rows);
            }
            finally
            {
                Common.Utilities.DBUtils.CloseDB(ref conn);
            }
        }

        /// <summary>
        /// Sends a sale log ({type, datetime, data[]}) to BRITETOR (KTM_BRITETOR_URL_WRITELOG, signed, with a token) and writes each
        /// record's answer (status, reason) into AGAS PayLog.sendBRITETORStatus/Msg. True when every record was accepted (status "1").
        /// </summary>
        public static bool SendLogToBRITETOR(JObject data, ref string errorCode, bool p3)
        {
            string url = SocketManager.ktmConfig.KTM_BRITETOR_URL_WRITELOG;
            try
            {
                string token, szErrMsg = "";
                if (!ServerManager.Services.BritetorIdService.AuthBritetorService(out token))
                {
                    errorCode = "Không lấy được token BRITETOR!";
                    return false;
                }
                // Only 0 falls back to 3000 ms; any other value is passed as given.
                int timeout = SocketManager.ktmConfig.KTM_BRITETOR_TIMEOUT != 0 ? SocketManager.ktmConfig.KTM_BRITETOR_TIMEOUT : 3000;
                // Signing adds "checksum" to data before it is serialized and logged.
                string body = Newtonsoft.Json.JsonConvert.SerializeObject(createChecksumBRITETOR(data));
                SocketManager.threadWriteToFile.Enqueue(new Common.Utilities.EventLog("SendLogToBRITETOR " + url, body));
                string response = Common.Utilities.AjaxCall.webRequest(url, body, token, "POST", "application/json", timeout, ref szErrMsg);
                SocketManager.threadWriteToFile.Enqueue(new Common.Utilities.EventLog("Response SendLogToBRITETOR: " + url, response));
                if (szErrMsg != "")
                {
                    errorCode = szErrMsg;
                    return false;
                }
                bool allSent = true;
                // An answer without a "data" array throws here and ends in the catch with false.
                // An empty array gives true.
                foreach (JObject record in (JArray)JObject.Parse(response)["data"])
                {
                    string txnId = (string)record["txnId"], status = (string)record["status"], reason = (string)record["reason"] ?? "";
                    // Records without a txnId do not count toward the result.
                    if (string.IsNullOrEmpty(txnId) || txnId == "0")
                        continue;
                    // The reason is cut to 250 characters.
                    Repositories.PaylogRepository.UpdateSendBritetorState(status, reason.Length <= 250 ? reason : reason.Substring(0, 250), txnId);
                    if (status != "1")
                    {
                        allSent = false;
                        // With several failures, errorCode keeps the status of the last one.
                        errorCode = status;
                    }
                }
                return allSent;
            }
            catch (Exception ex)
            {
                errorCode = ex.Message;
                SocketManager.threadWriteToFile.Enqueue(new Common.Utilities.ErrorLog("SendLogToBRITETOR", "Lỗi gửi log BRITETOR: " + ex));
                return false;
            }
        }

        /// <summary>
        /// Sends an e-receipt to the bank (KTM_HDB_E_RECEIPT_URL): HDBank token, dataSignature by SecurityUtility.GenerateChecksum
        /// with KTM_HDB_E_RECEIPT_SECRET_KEY; the bank's answer (or the error) comes back in response.
        /// </summary>
        public static void SendEReceipt(JObject data, ref string response)
        {
            string url = SocketManager.ktmConfig.KTM_HDB_E_RECEIPT_URL;
            try
            {
                // A timeout of 0 or less falls back to 3000 ms.
                int timeout = SocketManager.ktmConfig.KTM_HDB_TIMEOUT > 0 ? SocketManager.ktmConfig.KTM_HDB_TIMEOUT : 3000;
                string tokenResult = WebUtility.WebServiceUtility.WebServiceRequest(WebUtility.WebServiceUtility.WebRequestMethods.POST, SocketManager.ktmConfig.KTM_HDB_URL_GET_TOKEN,
                    SocketManager.ktmConfig.KTM_HDB_ACCOUNT, WebUtility.WebServiceUtility.AuthenticationSchemes.AnonymousAuthentication, "", "", timeout);
                // A token answer without accessToken throws, and its message becomes the response.
                string token = JObject.Parse(tokenResult).SelectToken("accessToken").ToString();
                string signName = "dataSignature", secretKey = SocketManager.ktmConfig.KTM_HDB_E_RECEIPT_SECRET_KEY ?? "";
                // The signature is added to data itself, so it must run before the body is
                // serialized.
                WebUtility.SecurityUtility.GenerateChecksum(ref data, ref signName, ref secretKey, "|", true);
                string body = Newtonsoft.Json.JsonConvert.SerializeObject(data), szErrMsg = "";
                SocketManager.threadWriteToFile.Enqueue(new Common.Utilities.EventLog("SendEReceipt " + url, body));
                response = Common.Utilities.AjaxCall.webRequest(url, body, token, "POST", "application/json", timeout, ref szErrMsg);
                SocketManager.threadWriteToFile.Enqueue(new Common.Utilities.EventLog("Response SendEReceipt: " + url, szErrMsg == "" ? response : szErrMsg));
                if (szErrMsg != "")
                    response = szErrMsg;
            }
            catch (Exception ex)
            {
                response = ex.Message;
                SocketManager.threadWriteToFile.Enqueue(new Common.Utilities.ErrorLog("SendEReceipt", "Lỗi gửi e-receipt: " + ex));
            }
        }

        /// <summary>
        /// Looks a customer up at KTM_BRITETOR_URL_GET_PLXID (token of KTM_BRITETOR_ACCOUNT) by request.type ("1" tax number,
        /// "2" licence plate, else PLXID) and request.value; maps the answer's data and statusCode ("00" found) into BRITETORIdResponse.
        /// type is the caller's mode ("getplx", "gettax"), for the log.
        /// </summary>
        public static BRITETORIdResponse getPLXIDNew(BRITETORIdRequest request, string type)
        {
            string token;
            ServerManager.Services.BritetorIdService.AuthBritetorService(out token);
            string url = SocketManager.ktmConfig.KTM_BRITETOR_URL_GET_PLXID;
            int timeout = SocketManager.ktmConfig.KTM_BRITETOR_TIMEOUT > 0 ? SocketManager.ktmConfig.KTM_BRITETOR_TIMEOUT : 3000;
            string body = Newtonsoft.Json.JsonConvert.SerializeObject(new
            {
                requestid = request.requestid,
                requestdate = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss"),
                licenseid = request.licenseid,
                type = request.type,
                value = request.value
            });
            string errMsg = "";
            SocketManager.threadWriteToFile.Enqueue(new Common.Utilities.EventLog("CALL BRITETOR " + type + ": " + url, body));
            string result = Common.Utilities.AjaxCall.webRequest(url, body, token, "POST", "application/json", timeout, ref errMsg);
            SocketManager.threadWriteToFile.Enqueue(new Common.Utilities.EventLog("RESPONSE BRITETOR " + type + ": " + url, errMsg == "" ? result : "API response error: " + errMsg));
            // A transport error is thrown, so callers must catch it.
            if (errMsg != "")
                throw new Exception("Không kết nối PLXID: " + errMsg);

            JObject answer = JObject.Parse(result);
            // A missing or non-object "data" gives an empty response carrying only the fields set
            // below.
            BRITETORIdResponse response = (answer["data"] as JObject)?.ToObject<BRITETORIdResponse>() ?? new BRITETORIdResponse();
            response.apiname = request.apiname;
            response.responseid = request.requestid;
            response.responsedate = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss.fff");
            response.statuscode = (string)answer["statusCode"];
            // reason is filled only when the status is not "00".
            if (response.statuscode != "00")
                response.reason = (string)answer["message"];
            return response;
        }

        /// <summary>
        /// The portal's signature: the lower-case hex SHA-256 of the UTF-8 data, RSA-encrypted (PKCS#1) with the PEM public key, Base64.
        /// </summary>
        public static string EncryptRSASHA(string data, string publicKey)
        {
            // A null data is hashed as "". What gets encrypted is the 64-character lower-case hex
            // text, not the 32 raw bytes.
            string hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(data ?? ""))).ToLower();
            using (System.Security.Cryptography.RSA rsa = System.Security.Cryptography.RSA.Create())
            {
                rsa.ImportFromPem(publicKey);
                // PKCS#1 encryption padding is random, so the same data gives a different result
                // each call. The receiver has to decrypt and compare.
                return Convert.ToBase64String(rsa.Encrypt(Encoding.UTF8.GetBytes(hash), System.Security.Cryptography.RSAEncryptionPadding.Pkcs1));
            }
        }
    }
}
