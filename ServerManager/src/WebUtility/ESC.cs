/*
 * Sends signed JSON requests to a portal and maps its replies onto the caller's output parameters.
 * The portal's base URL, public key and compressed shared key come from chxd.Sysparams, read
 * through the caller's Recordset. Most public methods build a body and pass it to PortalRequest,
 * which adds a signature over chosen fields; portalPost then sends the body and parses the reply.
 * A reply counts as success only when its "code" is "00", and its "message" is handed back.
 * CheckCreditNew also copies the contract and per-product quota ids into QHM and PProduct objects,
 * and PutESC first reads the voucher lines from T2011 with the same Recordset.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using ADODB;
using Newtonsoft.Json.Linq;

namespace WebUtility
{
    public class ESC
    {
        /// <summary>
        /// The station's sysparam (chxd.Sysparams, not MD.sysparams) of that code, "" when absent.
        /// </summary>
        public static string readSysparamNotMdef(ref Recordset rs, string code)
        {
            // Doubling single quotes keeps the code inside the SQL literal: O'K is sent as 'O''K'.
            return VNPTAPI.Utilities.Utils.getSQLValDefault(rs, string.Format("Select sysvalue from chxd.Sysparams where C = '{0}'", code.Replace("'", "''")));
        }

        /// <summary>
        /// Asks the portal to check a PIN (request already signed by the caller): result = the portal's code, outMsg its message, errMsg the log.
        /// </summary>
        public static void VerifyPIN(ref Recordset rs, ref JObject request, ref string result, ref string outMsg, ref string errMsg)
        {
            try
            {
                // A connection error or a reply that is not JSON throws and lands in the catch
                // below, which leaves result unchanged.
                JObject answer = portalPost(ref rs, "/portal/pin", request);
                result = (string)answer["code"];
                outMsg = (string)answer["message"];
                // errMsg receives the whole compact answer, not only the message.
                errMsg = answer.ToString(Newtonsoft.Json.Formatting.None);
            }
            catch (Exception ex)
            {
                outMsg = "Không kết nối Portal!";
                errMsg = ex.Message;
            }
        }

        /// <summary>
        /// Posts the body to the portal (sysparam KTM_PORTAL_URL + path) with "signature" = EncryptRSASHA("v1|...|vn|sckey", KTM_PORTAL_PUBLKEY)
        /// over the values of the named fields (sckey = sysparam KTM_PORTAL_SCKEY, AyCompress'ed); returns the portal's answer {code, message, ...}.
        /// </summary>
        internal static JObject PortalRequest(ref Recordset rs, string path, JObject body, params string[] signedFields)
        {
            string sckey = readSysparamNotMdef(ref rs, "KTM_PORTAL_SCKEY");
            // The shared key is stored compressed and is expanded before it goes into the signed
            // text.
            sckey = BosBase.BUtils.AyDeCompress(ref sckey);
            string publicKey = readSysparamNotMdef(ref rs, "KTM_PORTAL_PUBLKEY");
            List<string> values = new List<string>();
            // Values are joined in the order the caller lists the fields, and the key is added
            // last. For fields requestid=abc and posid (absent) with key K, the signed text is
            // "abc||K".
            foreach (string field in signedFields)
                values.Add((string)body[field] ?? "");
            values.Add(sckey);
            // The signed text is built before "signature" is written, so the signature never
            // covers itself; any existing signature property is overwritten.
            body["signature"] = ServerManager.Utilities.Utils.EncryptRSASHA(string.Join("|", values), publicKey);
            return portalPost(ref rs, path, body);
        }

        private static JObject portalPost(ref Recordset rs, string path, JObject body)
        {
            // TrimEnd avoids a doubled slash: a base ending in "api/" plus "/portal/pin" gives
            // "api/portal/pin".
            string url = readSysparamNotMdef(ref rs, "KTM_PORTAL_URL").TrimEnd('/') + path;
            string errMsg = "";
            string response = Common.Utilities.AjaxCall.webRequest(url, body.ToString(Newtonsoft.Json.Formatting.None), "", "POST", "application/json", 30000, ref errMsg);
            // A non-empty errMsg is the only failure signal checked, and the URL is put into the
            // exception text shown to callers.
            if (errMsg != "")
                throw new Exception("Không kết nối Portal " + url + ": " + errMsg);
            // Parse throws on a body that is not JSON, which the callers' catch blocks report as a
            // connection failure.
            return JObject.Parse(response);
        }

        /// <summary>
        /// contractNo, quota and the pProduct entries are written only after the portal answers
        /// "00". An early return for a missing product still leaves contractNo, quota and the
        /// entries already written. creditArea and tranDate are only read.
        /// </summary>
        public static string CheckCreditNew(ref Recordset rs, ref string creditArea, ref long tranDate, ref Dictionary<string, PProduct> pProduct, ref QHM quota,
            ref string contractNo, ref string checkCreditLog, string comCode, string posC, string licenseId, string extra,
            List<PProduct> pProducts, List<EProduct> eProducts, string britetorId, bool isCreditCust, bool flag)
        {
            // Hỏi Portal hạn mức hợp đồng của khách (path /portal/credit): "" = trong hạn mức, ngược lại "PortalErrCode=<code>|<message>"
            try
            {
                // eProducts is serialized as given, with its quantity, price and amount strings
                // unchanged.
                JObject body = JObject.FromObject(new
                {
                    requestid = Guid.NewGuid().ToString("N"),
                    requestdate = DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss"),
                    plxid = britetorId,
                    licenseid = licenseId,
                    storecode = comCode,
                    posid = posC,
                    creditarea = creditArea,
                    trandate = BOSL.localsetting.DateTimeStrVN(tranDate),
                    creditcust = isCreditCust ? "1" : "0",
                    extra = extra,
                    products = eProducts
                });
                // The request is logged before PortalRequest adds the signature, so the logged
                // body has none.
                checkCreditLog += "<textarea>" + body.ToString(Newtonsoft.Json.Formatting.None) + "</textarea>";
                // Only the listed scalar fields are signed; extra and products travel unsigned.
                JObject answer = PortalRequest(ref rs, "/portal/credit", body, "requestid", "requestdate", "plxid", "licenseid", "storecode", "posid", "creditarea", "trandate", "creditcust");
                checkCreditLog += "<textarea>" + answer.ToString(Newtonsoft.Json.Formatting.None) + "</textarea>";
                // A reply without a code also fails this test, giving "PortalErrCode=|" followed
                // by the message.
                if ((string)answer["code"] != "00")
                    return "PortalErrCode=" + (string)answer["code"] + "|" + (string)answer["message"];

                contractNo = (string)answer["contractno"];
                // Ids the portal leaves out become 0 through ?? 0, and a missing plxidofpointcust
                // stays null.
                quota = new QHM
                {
                    creditCustId = (long?)answer["creditcustid"] ?? 0,
                    ivCustId = (long?)answer["ivcustid"] ?? 0,
                    pointCustId = (long?)answer["pointcustid"] ?? 0,
                    britetorIdOfPointCust = (string)answer["plxidofpointcust"],
                    toCustId = (long?)answer["tocustid"] ?? 0,
                    custQuotaId = (long?)answer["custquotaid"] ?? 0
                };
                // Every requested product needs a matching portal line. If several lines share a
                // product code, the last one wins because the inner loop keeps overwriting q.
                foreach (PProduct p in pProducts)
                {
                    JObject q = null;
                    foreach (JObject line in (answer["products"] as JArray) ?? new JArray())
                        if ((string)line["productcode"] == p.productCode)
                            q = line;
                    if (q == null)
                        return "PortalErrCode=|Portal không trả hạn mức cho sản phẩm " + p.productCode;
                    // Quantity, price and amount come from the caller's product; the name, quota
                    // ids and vehicle type come from the portal. Any entry already stored under
                    // the same code is replaced.
                    pProduct[p.productCode] = new PProduct(p.productCode, (string)q["productname"], p.quantity, p.price, p.amount, (long?)q["quotaid"] ?? 0, (long?)q["custquotaid"] ?? 0)
                    {
                        vehicleType = (long?)q["vehicletype"] ?? 0
                    };
                }
                return "";
            }
            catch (Exception ex)
            {
                // The log keeps only the exception text; the request logged earlier stays in
                // checkCreditLog.
                checkCreditLog += ex.Message;
                return "Không kết nối Portal! " + ex.Message;
            }
        }

        /// <summary>
        /// Puts an EGAS voucher (T2011 lines of B = egasId) on the portal's ESC (path /portal/esc); error unless the portal answers "00".
        /// </summary>
        public static void PutESC(ref Recordset rs, string posId, string comCode, ref bool error, ref string errorNumber, ref string errorDesc,
            bool isPrint, string tranType, long egasId, bool flag)
        {
            try
            {
                JArray lines = new JArray();
                // Only ET = 1 rows of voucher B = egasId are read. The left join leaves prdC null
                // for rows with no matching product, and StrNull handles that.
                rs.Open("Select P.C prdC, TR.i5 contractNo, TR.i6 qty, TR.i7 price, TR.DispAmt amount From T2011 TR Left Join v_P P On P.I = TR.waterID Where TR.ET = 1 And TR.B = " + egasId);
                for (; !rs.EOF; rs.MoveNext())
                    lines.Add(JObject.FromObject(new { productcode = VNPTAPI.Utilities.Utils.StrNull(rs.Fields["prdC"].Value), contractno = VNPTAPI.Utilities.Utils.StrNull(rs.Fields["contractNo"].Value),
                        quantity = VNPTAPI.Utilities.Utils.DecimNull(rs.Fields["qty"].Value), price = VNPTAPI.Utilities.Utils.DecimNull(rs.Fields["price"].Value), amount = VNPTAPI.Utilities.Utils.DecimNull(rs.Fields["amount"].Value) }));
                // The Recordset is closed before PortalRequest because the sysparam reads reuse
                // the same Recordset.
                rs.Close();
                // print and lines are sent but are not among the signed fields.
                JObject body = JObject.FromObject(new { requestid = Guid.NewGuid().ToString("N"), requestdate = DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss"), posid = posId, storecode = comCode,
                    trantype = tranType, egasid = egasId.ToString(), print = isPrint, lines });
                JObject answer = PortalRequest(ref rs, "/portal/esc", body, "requestid", "requestdate", "posid", "storecode", "trantype", "egasid");
                errorNumber = (string)answer["code"];
                errorDesc = (string)answer["message"];
                error = errorNumber != "00";
            }
            catch (Exception ex)
            {
                // If the query failed while the Recordset was open, closing it keeps the Recordset
                // usable for the caller; errorNumber keeps its previous value.
                if (rs.State != (int)ObjectStateEnum.adStateClosed) rs.Close();
                error = true;
                errorDesc = ex.Message;
            }
        }

        /// <summary>
        /// Puts a voucher on the portal against the customer's contract (signed, path /portal/put); error unless the portal answers "00";
        /// log gets the request and the answer.
        /// </summary>
        public static void PutPortalWithAuthen(ref Recordset rs, ref bool error, ref string errorNumber, ref string errorDesc, string contractNo, string voucherNo,
            long egasId, BigInteger txnId, bool flag, ref long tranDate, ref List<PProduct> products, ref string log, string plxid, string comCode,
            string posC, string posName, string customerInfo, string licenseId, string extra, bool flag2)
        {
            try
            {
                // The products list is serialized with all its PProduct properties, including the
                // quota ids and vehicle type filled in by CheckCreditNew.
                JObject body = JObject.FromObject(new { requestid = Guid.NewGuid().ToString("N"), requestdate = DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss"), contractno = contractNo,
                    voucherno = voucherNo, egasid = egasId.ToString(), txnid = txnId.ToString(), trandate = BOSL.localsetting.DateTimeStrVN(tranDate), storecode = comCode, posid = posC,
                    posname = posName, plxid, customerinfo = customerInfo, licenseid = licenseId, products });
                log += "<textarea>" + body.ToString(Newtonsoft.Json.Formatting.None) + "</textarea>";
                JObject answer = PortalRequest(ref rs, "/portal/put", body, "requestid", "requestdate", "contractno", "voucherno", "egasid", "txnid", "storecode", "posid");
                log += "<textarea>" + answer.ToString(Newtonsoft.Json.Formatting.None) + "</textarea>";
                errorNumber = (string)answer["code"];
                errorDesc = (string)answer["message"];
                error = errorNumber != "00";
            }
            catch (Exception ex)
            {
                // On an exception, errorNumber and log keep whatever they held before the failure.
                error = true;
                errorDesc = ex.Message;
            }
        }

        /// <summary>
        /// Signs all ten body fields and reports a rejection unless the code is "00". There is no
        /// catch here, so connection and parse errors propagate to the caller. rptInfo is
        /// overwritten, not appended to.
        /// </summary>
        public static void UpdatePortalVoucherWithAuthen(ref Recordset rs, ref bool isRejected, ref string rejectCode, ref string rejectMessage, int type,
            string voucherId, decimal remainingAmount, BigInteger txnId, ref string rptInfo, string comCode, string posC, string posId, string plxid,
            string licenseId, bool flag)
        {
            // The invariant culture keeps the decimal point fixed, so 1234.5 is always sent as
            // "1234.5" and the signed text does not depend on the station's locale.
            JObject body = JObject.FromObject(new
            {
                requestid = Guid.NewGuid().ToString("N"),
                requestdate = DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss"),
                type = type.ToString(),
                voucherid = voucherId,
                remainingamount = remainingAmount.ToString(System.Globalization.CultureInfo.InvariantCulture),
                txnid = txnId.ToString(),
                storecode = comCode,
                posid = posC,
                plxid = plxid,
                licenseid = licenseId
            });
            JObject answer = PortalRequest(ref rs, "/portal/voucher", body, "requestid", "requestdate", "type", "voucherid", "remainingamount", "txnid", "storecode", "posid", "plxid", "licenseid");
            rejectCode = (string)answer["code"];
            rejectMessage = (string)answer["message"];
            isRejected = rejectCode != "00";
            rptInfo = "Portal voucher " + voucherId + " (" + posId + "): <textarea>" + answer.ToString(Newtonsoft.Json.Formatting.None) + "</textarea>";
        }

        /// <summary>
        /// Holds one product line. The seven-argument constructor chains to the four-argument one
        /// for the amounts, and vehicleType is set only through an initializer, as CheckCreditNew
        /// does.
        /// </summary>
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

        /// <summary>
        /// Holds all values as strings, so the credit request carries them exactly as the caller
        /// formatted them.
        /// </summary>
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

        /// <summary>
        /// Filled by CheckCreditNew from the credit answer; each numeric id is 0 when the portal
        /// omits it.
        /// </summary>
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
