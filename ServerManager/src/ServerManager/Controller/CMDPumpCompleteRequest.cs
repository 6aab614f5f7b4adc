/*
 * Answers a pump-complete request by turning the incoming JObject into an AmountRequest, opening
 * the agas connection and building a JSON reply whose resultcode reports the outcome. A
 * pumptrantype of "2" reads one joined PumpLOG/PayLog row and derives the reply amounts through
 * Utils.calculateAmountRequestHasDiscount. Types "3" and "4" collect the pump lines with
 * getListPrEgasToCreateVoucher and open a second connection to create vouchers through create411,
 * createTT2, createTT3, create701 or createE422, then notify outside services. Customers whose
 * transType is not "5" go through payment, voucher, points and app-notify steps; the rest get a
 * 411 or E422 voucher, an ESC/portal upload and a background send. Replies use "00" for success,
 * "01" when no data is found, "02" for an error inside the inner try and "31" for an error outside
 * it, and both connections are closed in the inner finally block.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading;
using ServerManager.Utilities;
using ServerManager.Models;
using ADODB;
using Common.Utilities;
using Newtonsoft.Json.Linq;
using System.Numerics;
using System.Collections.Concurrent;
using System.Dynamic;

namespace ServerManager.Controller
{
    public partial class CMDPumpCompleteRequest // (egas_pumpcompleterequest)
    {
        /// <summary>
        /// sendEReceiptNow only matters for pumptrantype "3" or "4" when pump lines were found; it
        /// gates the background e-receipt thread near the end.
        /// </summary>
        public static JObject responsePumpCompleteRequest(JObject request, bool sendEReceiptNow = true)
        {
            // Stays null when pumptrantype is not "2", "3" or "4", because no branch assigns it,
            // so callers can get a null reply.
            JObject jsonTran = null;
            try
            {
                // A request that cannot be mapped onto AmountRequest throws here and lands in the
                // outer catch, which replies with resultcode "31".
                AmountRequest ar = request.ToObject<AmountRequest>();

                // dbConn stays null unless the type "3"/"4" path finds pump lines; the finally
                // block checks for null before closing it.
                Connection agasConn = null;
                ADODB.Connection dbConn = null;
                Recordset rs = new ADODB.Recordset();

                // The agas connection is passed by ref and bound to rs; a failure to open it
                // escapes to the outer catch, not the inner one.
                Common.Utilities.DBUtils.OpenDBAgas(ref agasConn);
                rs.ActiveConnection = agasConn;

                // Stays 0 unless a start time was recorded for this txnid, and only a positive
                // value is written back to Paylog.
                long elapsedSeconds = 0;
                try
                {
                    if (ar.pumptrantype == "2")
                    {
                        // Product code falls back from PayLog.ProductId to PumpLOG.ProductI, and
                        // the left join to P supplies its name (may be null); only the first
                        // returned row is read.
                        string strSQL = "Select PayAmt, PayPrice, T, cmdAmt, cmdQty, retAmt, retQty, SalePrice, CardHolderName, PayType, CustCode, RemainingAmount,  MerchantId, PAYResDate, licenseid, PAYRefNo, CardNumber, COALESCE(PayLog.ProductId, PumpLOG.ProductI) prdC, P.N prdN  From PumpLOG inner join PayLog on pumpLog.I = PayLog.TxnId " +
                                        " Left join P On P.C = COALESCE(PayLog.ProductId, PumpLOG.ProductI) " +
                                        " Where TxnID = " + ar.txnid;

                        rs.Open(strSQL);
                        if (!rs.EOF)
                        {
                            // Each field is read through ToString and decimal.Parse, so a database
                            // NULL becomes an empty string and fails parsing, which the inner
                            // catch turns into resultcode "02". The literal zeros fill the third
                            // and last arguments; the returned Hashtable supplies the amtKTM,
                            // actualamount and refund keys read below.
                            Hashtable dicToATES = Utils.calculateAmountRequestHasDiscount(ar.pumptrantype, decimal.Parse(rs.Fields["PayAmt"].Value.ToString()), 0, decimal.Parse(rs.Fields["cmdAmt"].Value.ToString())
                                , decimal.Parse(rs.Fields["retAmt"].Value.ToString()), decimal.Parse(rs.Fields["retQty"].Value.ToString()), decimal.Parse(rs.Fields["SalePrice"].Value.ToString())
                                , decimal.Parse(rs.Fields["PayPrice"].Value.ToString()), 0);

                            // Money values are cut to whole numbers by the long cast, so 12345.67
                            // becomes 12345. volumRet rounds to three places away from zero, so
                            // 1.2345 becomes 1.235. bonusPoint is paid only when refund is
                            // strictly above MinRevert: a refund of 500 with MinRevert 500 gives
                            // 0.
                            jsonTran = JObject.FromObject(new
                            {
                                apiname = ar.apiname,
                                requestid = ar.requestid,
                                requestdate = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss"),
                                resultcode = "00",
                                txnid = ar.txnid,
                                amtKTM = (long)decimal.Parse(dicToATES["amtKTM"].ToString()),
                                actualamount = (long)decimal.Parse(dicToATES["actualamount"].ToString()),
                                volumRet = Math.Round(decimal.Parse(rs.Fields["retQty"].Value.ToString()), 3, MidpointRounding.AwayFromZero),
                                bonusPoint = decimal.Parse(dicToATES["refund"].ToString()) > SocketManager.ktmConfig.MinRevert ? (long)decimal.Parse(dicToATES["refund"].ToString())
                                : 0
                            });
                        }
                        else
                        {
                            // No matching PumpLOG/PayLog row yields resultcode "01" with every
                            // amount set to zero.
                            jsonTran = JObject.FromObject(new
                            {
                                apiname = ar.apiname,
                                requestid = ar.requestid,
                                requestdate = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss"),
                                resultcode = "01",
                                txnid = ar.txnid,
                                amtKTM = 0,
                                actualamount = 0,
                                volumRet = 0,
                                bonusPoint = 0
                            });
                        }
                        // Closing here lets the finally block skip rs, since it closes only when
                        // the state is not already closed.
                        if (rs.State != (int)ObjectStateEnum.adStateClosed) rs.Close();

                    }else if (ar.pumptrantype == "3" || ar.pumptrantype == "4")
                    {
                        // trType starts as "412" but getListPrEgasToCreateVoucher may overwrite it
                        // by ref; for customers with transType "5" it picks between create411 and
                        // createE422.
                        string tableName = "T2011";
                        string trType = "412";
                        decimal amt411 = 0;
                        decimal amt412 = 0;
                        decimal qtySales = 0;
                        string workPeriodCode = "";
                        string britetorId = "";
                        string physicalCard = "";
                        string phoneNumber = "";
                        string transType = "";
                        string productCode = "";
                        string productName = "";
                        string britetorId2 = "";
                        string licensePlate = "";
                        string egasRef;
                        // Dashes become slashes only for the fallback parse of tempDT below; the
                        // original ar.requestdate is kept for the background send.
                        string requestDateStr = ar.requestdate.Replace("-", "/");
                        long tempDT = 0;
                        try
                        {
                            // TryRemove consumes the recorded start time so a later request for
                            // the same txnid is not timed again; the elapsed time is cut to whole
                            // seconds.
                            if (SocketManager.CCD_TXNID_STARTTIME.ContainsKey(ar.txnid.ToString()))
                            {
                                SocketManager.CCD_TXNID_STARTTIME.TryRemove(ar.txnid.ToString(), out DateTime startTime);
                                elapsedSeconds = (int)(DateTime.Now - startTime).TotalSeconds;
                            }                            
                            // The elapsed seconds are stored in Paylog.ClientId; this whole block
                            // sits in an empty catch so a timing or update failure never stops the
                            // completion.
                            if (elapsedSeconds > 0)
                            {
                                rs.Open($"Update Paylog Set ClientId = {elapsedSeconds} Where txnid = {ar.txnid};");
                                if (rs.State != (int)ObjectStateEnum.adStateClosed) rs.Close();
                            }                            
                        }
                        catch { }
                        // The helper returns the pump lines and fills the amounts, work period,
                        // ids, card, phone, transType, product and tempDT through ref/out;
                        // haveListPrEgas later gates the background send for customers with
                        // transType "5".
                        bool haveListPrEgas;
                        var arrPr = getListPrEgasToCreateVoucher(ar.txnid, rs, agasConn, ref trType, ref workPeriodCode, ref britetorId, ref amt412, ref amt411
                            , ref qtySales, out egasRef, ref physicalCard, ref phoneNumber, ref transType, ref productCode, ref productName, out haveListPrEgas, out tempDT
                            , ref britetorId2);
                        // Derived from physicalCard and reused in the app notify, background send
                        // and e-receipt.
                        licensePlate = CleanLicensePlate(physicalCard);
                        // A positive tempDT from the helper wins; otherwise the slash-formatted
                        // request date is parsed.
                        if (tempDT <= 0 )
                            tempDT = BOSL.localsetting.DateTimeParse(ref requestDateStr);
                        // With no pump lines, nothing is created and the reply falls to the "01"
                        // branch at the end of this block.
                        if (arrPr.Count > 0)
                        {
                            // Return amounts are written to Paylog before any voucher is created.
                            UpdateRetAmtToPaylog(arrPr, agasConn);

                            // Any transType other than "5" takes the member path; "5" takes the
                            // path that creates only a 411 or E422 voucher.
                            var isBritetorCustomer = transType != "5"; // KH thanh vien Britetor
                            
                            // Thông tin KH từ phát sinh từ BritetorId
                            PLXIDInfo britetorIDInfo;
                            // These stay empty when britetorId is empty or missing from
                            // CCD_PLXID_INFO, which the e-receipt and the balStatus check below
                            // both rely on.
                            var balStatus = "";
                            var emailAddress = "";
                            var phone = "";
                            var customerNameBRITETOR = "";
                            if (!string.IsNullOrEmpty(britetorId) && SocketManager.CCD_PLXID_INFO.ContainsKey(britetorId))
                            {
                                SocketManager.CCD_PLXID_INFO.TryGetValue(britetorId, out britetorIDInfo);
                                balStatus = britetorIDInfo.balanceStatus;
                                emailAddress = britetorIDInfo.emailAddress;
                                phone = britetorIDInfo.phone;
                                customerNameBRITETOR = britetorIDInfo.customerName;
                            }

                            // balStatus is appended to "-1" only when it parses as an int: "11"
                            // gives "-111", while "" or "AB" gives "-1".
                            string bonusStatus = "-1" +  (int.TryParse(balStatus, out int vt) ? balStatus : "");
                            // The voucher steps run on this second connection and dbRs; it is
                            // closed after the reply is built and again guarded in finally.
                            Common.Utilities.DBUtils.OpenDB(ref dbConn);
                            ADODB.Recordset dbRs = new ADODB.Recordset();
                            dbRs.ActiveConnection = dbConn;
                            // One StringBuilder is shared by every step as a log buffer: each step
                            // writes into it, its text is queued to threadWriteToFile, and it is
                            // cleared before the next step.
                            StringBuilder sbf = new StringBuilder();
                            var strI = "";
                            bool is411 = false, is711 = false;
                            // These are filled by ref by the create steps and read by later ones:
                            // tempT2011OID feeds the TT3 lookup and ESC upload, invoiceCode and
                            // confirmationCode go into the reply.
                            string tempT2011OID = "", tempT2011ID = "", customerInfo = "", invoiceCode = "", invoiceCodes = "", confirmationCode = "";

                            if (isBritetorCustomer)   // nếu là KH thành viên
                            {
                                // Lines of type "1" or "19" create a 411 directly without any
                                // external payment call.
                                var lst411NotEgasVoucher = arrPr.Where(x => x.tranType == "1" || x.tranType == "19").ToList();
                                // The test wraps the type in commas and looks it up in ",1,9,9,":
                                // "9" gives ",9," and is excluded, "1" is excluded, while "19"
                                // gives ",19," and is kept, as is an empty type. This list is used
                                // only when the first list is empty.
                                var lst411ToCreateBritetorId = arrPr.Where(x => !",1,9,9,".Contains("," + x.tranType + ",")).ToList(); // danh sách line sale cho tạo phiếu BritetorId
                                // Type "9" lines carry spent points and are handled by the bonus
                                // step below.
                                var lst411ToCreateBonus = arrPr.Where(x => x.tranType == "9").ToList(); // danh sách line cho tặng
                                var isPaid = false;
                                // arrPr is known to be non-empty here, so index 0 exists; payment
                                // info, tax number and type all come from the first line.
                                var payInfo = arrPr?[0].PayInfo;
                                var britetorIdTaxCode = arrPr?[0].TaxNumber;
                                var britetorIdCusType = arrPr?[0].BritetorIdType;
                                string tranType = "";
                                long pointSpent = 0;
                                decimal orderAmt = 0;
                                // Stays true only when neither branch below runs, which happens
                                // exactly when every line has type "9"; it then drives both the
                                // points record and the app notify.
                                bool createMainBonus = true;
                                string orderCode = arrPr[0].OrderCode;
                                // Here the order counts as paid at once; orderAmt and tranType
                                // come from the first qualifying line only.
                                if (lst411NotEgasVoucher.Count > 0)  // Nếu có danh sách tạo 411 có tran type 1 (Sales) và 19 (BritetorExchangePoint) thì call tạo 411
                                {
                                    isPaid = true;
                                    createMainBonus = false;
                                    tranType = lst411NotEgasVoucher[0].tranType;
                                    orderAmt = lst411NotEgasVoucher[0].dispamt;

                                    // create411 reports success through is411 and fills the T2011
                                    // ids and codes; the confirmation code is appended to
                                    // invoiceCodes, which later becomes the billing lookup code.
                                    create411("411", tableName, lst411NotEgasVoucher, britetorId, workPeriodCode, dbRs, dbConn, ar.txnid, tranType, tempDT, bonusStatus, payInfo, britetorIdTaxCode, britetorIdCusType
                                        , physicalCard, ref is411, ref tempT2011OID, ref tempT2011ID, ref invoiceCode, ref confirmationCode, ref customerInfo, ref sbf);
                                    SocketManager.threadWriteToFile.Enqueue(new EventLog("CMDPumpCompleteRequest - 411", sbf.ToString()));
                                    invoiceCodes += confirmationCode;

                                    // TT2 runs only after a 411 was created. confirmationCode is
                                    // cleared first, so the reply shows a confirmation code only
                                    // when a later 701/416 step sets one.
                                    if (is411)
                                    {
                                        confirmationCode = "";
                                        sbf.Clear();
                                        createTT2(lst411NotEgasVoucher, britetorId, workPeriodCode, dbConn, ar.txnid, tranType, tempDT, ref is711, ref tempT2011OID, ref tempT2011ID, ref sbf);
                                        SocketManager.threadWriteToFile.Enqueue(new EventLog("CMDPumpCompleteRequest - TT2", sbf.ToString()));
                                    }
                                }
                                else if (lst411ToCreateBritetorId.Count > 0)  // Nếu có danh sách tạo 411 khác với 1, 9 thì call thanh toán sau đó phiếu 411
                                {
                                    // This branch must get a successful external payment from
                                    // InitPayment before any 411 is created.
                                    createMainBonus = false;
                                    ServerManager.Models.BritetorPayment britetorPayment;
                                    ServerManager.Models.BritetorPaymentResponse britetorPaymentResponse = null;
                                    var prDetail = lst411ToCreateBritetorId[0];
                                    tranType = prDetail.tranType;
                                    orderAmt = prDetail.dispamt;
                                    // PayInfo is split on '^': with "A^B^C" the customer name is
                                    // "A" and the phone is "C"; with fewer than three parts the
                                    // phone is empty.
                                    var idfDetailSplit = prDetail.PayInfo?.Split('^');
                                    var reqTimeBritetor = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss");

                                    // Call tạo phiếu theo tran đầu tiên
                                    List<Models.Product> products = new List<Models.Product>()
                                    {
                                        new Models.Product()
                                        {
                                            // Quantity is amount over unit price rounded to three
                                            // places: 100000 / 23456 gives 4.263. A donGia of zero
                                            // throws DivideByZeroException, which the inner catch
                                            // turns into "02".
                                            ProductId = prDetail.productC,
                                            ProductName = prDetail.productN,
                                            ProductQuantity = Math.Round(prDetail.dispamt / prDetail.donGia, 3, MidpointRounding.AwayFromZero)
                                        }
                                    };
                                    // A fresh Guid identifies each payment request; MoneyAmount
                                    // drops the fractional part of dispamt.
                                    britetorPayment = new BritetorPayment()
                                    {
                                        RequestId = Guid.NewGuid().ToString(),
                                        RequestDate = reqTimeBritetor,
                                        CusName = idfDetailSplit != null ? idfDetailSplit[0] : null,
                                        PhoneNumber = idfDetailSplit != null && idfDetailSplit.Length > 2 ? idfDetailSplit[2] : "",
                                        IdNumber = prDetail.TaxNumber,
                                        BritetorId = britetorId,
                                        TxnId = ar.txnid.ToString(),
                                        StoreCode = SocketManager.dbConfig.POSC,
                                        OrderId = prDetail.OrderCode,
                                        BankCode = prDetail.BankCode,
                                        MoneyAmount = (long)prDetail.dispamt,
                                        Products = products
                                    };
                                    // Returns whether payment succeeded and outputs the response
                                    // whose Data.DestAcc is later copied onto each line for TT3.
                                    isPaid = ServerManager.Services.BritetorIdService.InitPayment(britetorPayment, out britetorPaymentResponse, tranType); // Xử lý tạo phiếu
                                    // Gửi Text notice cho khách hàng
                                    var title = "THANH TOÁN KHÔNG THÀNH CÔNG";
                                    // The failure text is the default and is replaced only on
                                    // success; N0 with vi-VN groups thousands with dots, so 150000
                                    // shows as 150.000.
                                    var msG = $"Đơn hàng {prDetail.OrderCode} thanh toán không thành công số tiền {prDetail.dispamt.ToString("N0", new System.Globalization.CultureInfo("vi-VN"))} tại {SocketManager.dbConfig.POSC} vào {reqTimeBritetor}";
                                    if (isPaid)
                                    {
                                        title = "THANH TOÁN THÀNH CÔNG";
                                        msG = $"Đơn hàng {prDetail.OrderCode} thanh toán thành công số tiền {prDetail.dispamt.ToString("N0", new System.Globalization.CultureInfo("vi-VN"))} tại {SocketManager.dbConfig.POSC} vào {reqTimeBritetor}";
                                    }
                                    // This notice goes out whether or not payment succeeded.
                                    // Leading zeros are trimmed from the id, so "00123" becomes
                                    // "123", and the id list is null when britetorId is empty.
                                    WebUtility.APP_BRITETOR.PaymentNotify paymentNotify = new WebUtility.APP_BRITETOR.PaymentNotify()
                                    {
                                        RequestId = Guid.NewGuid().ToString(),
                                        RequestDate = reqTimeBritetor,
                                        OrgCode = SocketManager.dbConfig.COMCODE,
                                        Title = title,
                                        Content = msG,
                                        BritetorIds = !string.IsNullOrEmpty(britetorId) ? new List<string>() { britetorId.TrimStart(new char[] { '0'}) } : null
                                    };
                                    sbf.Clear();
                                    string requestSendPaymentNotifyForApp = "", responseSendPaymentNotifyForApp = "";
                                    WebUtility.APP_BRITETOR.SendPaymentNotify(ref dbRs, paymentNotify, ref requestSendPaymentNotifyForApp, ref responseSendPaymentNotifyForApp, ref sbf);
                                    SocketManager.threadWriteToFile.Enqueue(new EventLog("SendPaymentNotify", sbf.ToString()));
                                    
                                    // Thanh toán thành công call tạo 411
                                    if (isPaid)
                                    {
                                        // The 411 uses the first line's tranType, the same one
                                        // sent with the payment.
                                        sbf.Clear();
                                        create411("411", tableName, lst411ToCreateBritetorId, britetorId, workPeriodCode, dbRs, dbConn, ar.txnid, lst411ToCreateBritetorId[0].tranType, tempDT
                                            , bonusStatus, payInfo, britetorIdTaxCode, britetorIdCusType, physicalCard, ref is411, ref tempT2011OID, ref tempT2011ID, ref invoiceCode, ref confirmationCode, ref customerInfo, ref sbf);
                                        SocketManager.threadWriteToFile.Enqueue(new EventLog("CMDPumpCompleteRequest - 411", sbf.ToString()));
                                        invoiceCodes += confirmationCode;

                                        if (is411)
                                        {
                                            confirmationCode = "";
                                            sbf.Clear();
                                            long refI = long.Parse(VNPTAPI.Utilities.Utils.getSQLValDefault(dbRs, $"Select Top 1 I from T2011 Where ET = 1 And B = {tempT2011OID}"));
                                            lst411ToCreateBritetorId.ForEach(item => { item.EgasRefI = refI; item.DestAcc = britetorPaymentResponse?.Data?.DestAcc; });
                                            createTT3(lst411ToCreateBritetorId, britetorId, workPeriodCode, dbConn, ar.txnid, lst411ToCreateBritetorId[0].tranType, tempDT, ref is711, ref tempT2011OID, ref tempT2011ID, ref sbf);
                                            SocketManager.threadWriteToFile.Enqueue(new EventLog("CMDPumpCompleteRequest - TT3", sbf.ToString()));
                                        }
                                    }
                                }

                                // The non-short-circuit | gives the same result as || here: the
                                // points record is sent after a successful 411 or when every line
                                // is type "9".
                                if (is411 | createMainBonus)
                                {
                                    var is09 = lst411ToCreateBonus.Count > 0;

                                    // tranType is still empty only when no branch above ran, so it
                                    // takes the bonus lines' type.
                                    if (string.IsNullOrEmpty(tranType) & is09)
                                        tranType = lst411ToCreateBonus[0].tranType;

                                    // Points spent come from the first bonus line's amount, cut to
                                    // a whole number.
                                    if (is09)
                                        pointSpent = (long)lst411ToCreateBonus[0].dispamt;

                                    // TransType defaults to 1 when tranType is empty or not
                                    // numeric; PayType is 5 when points were spent, otherwise 1.
                                    // Leading zeros are trimmed from the id as in the payment
                                    // notice.
                                    BritetorTransRecord britetorTransRecord = new Models.BritetorTransRecord()
                                    {
                                        BritetorId = britetorId.TrimStart(new char[] { '0' }),
                                        TransType = short.TryParse(tranType, out short transTypeValue) ? transTypeValue : (short)1,
                                        PayType = pointSpent > 0 ? 5 : 1,
                                        ProductId = productCode,
                                        ProductUnit = "lít",
                                        ProductQuantity = (double)qtySales,
                                        Amount = (long)orderAmt,
                                        RemainingAmount = 0,
                                        PointEarned = 0,
                                        PointSpent = pointSpent,
                                        AppId = "EGAS",
                                        TxnId = ar.txnid.ToString(),
                                        StoreName = SocketManager.dbConfig.POSNAME,
                                        StoreCode = SocketManager.dbConfig.POSC,
                                        Note = "Khách thanh toán bằng app",
                                        PartnerId = null,
                                        InvoiceCode = invoiceCodes,
                                        TransDate = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss"),
                                        OrderType = 4,
                                        HoldId = orderCode
                                    };
                                    // Returns whether the record was handled and splits the bonus
                                    // lines into prd09EGas and prdOther, which choose the voucher
                                    // code used below.
                                    bool taiMa09 = ServerManager.Services.BritetorIdService.SendSingleBritetorTransAndHandel(britetorTransRecord, lst411ToCreateBonus, out List<VNPTAPI.Model.PrEgas> prd09EGas, out List<VNPTAPI.Model.PrEgas> prdOther);
                                    if (is09)
                                    {
                                        if (taiMa09)
                                        {
                                            // prdOther lines get a voucher with code "701" and
                                            // prd09EGas lines one with code "416"; each
                                            // confirmation code is added to invoiceCodes after a
                                            // comma only when its step succeeded.
                                            if (prdOther != null && prdOther.Count > 0)
                                            {
                                                sbf.Clear();
                                                bool is701 = false;
                                                create701("701", tableName, prdOther, britetorId, workPeriodCode, dbRs, dbConn, ar.txnid, prdOther[0].tranType, tempDT, payInfo, britetorIdTaxCode, britetorIdCusType, physicalCard
                                                    , ref is701, ref tempT2011OID, ref tempT2011ID, ref invoiceCode, ref confirmationCode, ref customerInfo, ref sbf, 4);
                                                SocketManager.threadWriteToFile.Enqueue(new EventLog("CMDPumpCompleteRequest - 701", sbf.ToString()));
                                                if (is701) invoiceCodes += "," + confirmationCode;
                                            }
                                            if (prd09EGas != null && prd09EGas.Count > 0)
                                            {
                                                sbf.Clear();
                                                bool is416 = false;
                                                create701("416", tableName, prd09EGas, britetorId, workPeriodCode, dbRs, dbConn, ar.txnid, prd09EGas[0].tranType, tempDT, payInfo, britetorIdTaxCode, britetorIdCusType, physicalCard
                                                    , ref is416, ref tempT2011OID, ref tempT2011ID, ref invoiceCode, ref confirmationCode, ref customerInfo, ref sbf, 4);
                                                SocketManager.threadWriteToFile.Enqueue(new EventLog("CMDPumpCompleteRequest - 416", sbf.ToString()));
                                                if (is416) invoiceCodes += "," + confirmationCode;
                                            }
                                        }
                                        else
                                        {
                                            // When the points record fails, the bonus lines are
                                            // marked in the sale log with code "701" instead of
                                            // getting vouchers.
                                            MarkToSaleLogPrePare(dbConn, dbRs, lst411ToCreateBonus, ar.txnid, workPeriodCode, britetorId
                                                , "701", 4);
                                        }
                                    }
                                }

                                // The app order notify is sent only when payment succeeded or
                                // every line is type "9"; its phone comes from the third '^' part
                                // of payInfo.
                                if (isPaid | createMainBonus)
                                {
                                    string[] arrCardNumber = payInfo.Split('^');
                                    string appErrorCode = "", appErrorDesc = "";
                                    WebUtility.APP_BRITETOR.BritetorOrderFuelNotify britetorOrderFuelNotify = new WebUtility.APP_BRITETOR.BritetorOrderFuelNotify()
                                    {
                                        requestId = Guid.NewGuid().ToString(),
                                        requestDate = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss"),
                                        britetorId = britetorId.TrimStart(new char[] { '0' }),
                                        licensePlate = licensePlate,
                                        phoneNumber = arrCardNumber.Length > 2 ? arrCardNumber[2] : "",
                                        orderCode = orderCode,
                                        storeCode = SocketManager.dbConfig.POSC,
                                        storeName = SocketManager.dbConfig.POSNAME,
                                        storeAddress = SocketManager.dbConfig.POSADD,
                                        productCode = productCode,
                                        productName = productName,
                                        amount = orderAmt,
                                        quantityBuy = (double)qtySales,
                                        finishTime = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss"),
                                        paymentType = short.TryParse(tranType, out short ts) ? ts : (short)1,
                                        pointSave = pointSpent,
                                        txnId = ar.txnid.ToString(),
                                        billingLookupCode = invoiceCodes.Trim(',')
                                    };
                                    // invoiceCodes.Trim(',') removes stray commas at the ends, so
                                    // ",ABC,DEF" becomes "ABC,DEF", as happens when no 411 code
                                    // was added first.
                                    sbf.Clear();
                                    // On success Paylog records "1" as the send state; on failure
                                    // it records the app's error code instead.
                                    if (WebUtility.APP_BRITETOR.SendOrderFuelNotify(ref dbRs, britetorOrderFuelNotify, ref appErrorCode, ref appErrorDesc, ref sbf))
                                        ServerManager.Repositories.PaylogRepository.UpdateSendAppNotifyState("1", ar.txnid.ToString());
                                    else
                                        ServerManager.Repositories.PaylogRepository.UpdateSendAppNotifyState(appErrorCode, ar.txnid.ToString());
                                    SocketManager.threadWriteToFile.Enqueue(new EventLog("SendOrderFuelNotify", sbf.ToString()));
                                }

                            }

                            else  // KH vãng lai chỉ tạo phiếu 411 hoặc E422
                            {
                                // For customers with transType "5" the trType returned by the
                                // helper picks the voucher: "411" calls create411 with empty
                                // payment fields, anything else calls createE422, and both report
                                // success through is411.
                                if (trType == "411")
                                    create411(trType, tableName, arrPr, britetorId, workPeriodCode, dbRs, dbConn, ar.txnid, transType, tempDT, bonusStatus, "", "", "", physicalCard
                                        , ref is411, ref tempT2011OID, ref tempT2011ID, ref invoiceCode, ref confirmationCode, ref customerInfo, ref sbf);
                                else
                                    createE422(trType, tableName, arrPr, britetorId, workPeriodCode, dbRs, dbConn, ar.txnid, transType, tempDT, bonusStatus
                                                        , ref is411, ref tempT2011OID, ref tempT2011ID, ref customerInfo, ref sbf);
                                SocketManager.threadWriteToFile.Enqueue(new EventLog("CMDPumpCompleteRequest - TTDL", sbf.ToString()));

                                if (is411)
                                {
                                    try
                                    {
                                        string CustCode = "";
                                        List<WebUtility.ESC.PProduct> PrList = new List<WebUtility.ESC.PProduct>();
                                        // CustCode is overwritten on each pass, so the last line's
                                        // ContractNo is used. Quantity uses RetQty when it is
                                        // positive, otherwise amount over unit price rounded to
                                        // three places; a non-numeric QuotaId throws into the
                                        // local catch.
                                        foreach (VNPTAPI.Model.PrEgas prEgas in arrPr)
                                        {
                                            CustCode = prEgas.ContractNo;
                                            PrList.Add(new WebUtility.ESC.PProduct(prEgas.productC, prEgas.productN
                                                , Math.Round(prEgas.RetQty > 0 ? prEgas.RetQty : prEgas.dispamt / prEgas.donGia, 3, MidpointRounding.AwayFromZero), prEgas.donGia
                                                , prEgas.dispamt, long.Parse(prEgas.QuotaId), prEgas.custQuotaId));
                                        }

                                        if (!string.IsNullOrEmpty(CustCode))
                                        {
                                            // ESC and portal uploads run only when the customer's
                                            // credit area scope equals "1"; an empty CustCode
                                            // skips the lookup entirely.
                                            string scope = VNPTAPI.Utilities.Utils.getSQLVal(dbRs, $"SELECT CA.AreaScope FROM MD.CreditArea CA INNER JOIN V_CUST2POS C2P On CA.I = C2P.ROLE WHERE C2P.I = {CustCode}");
                                            if (scope.CompareTo("1") == 0)
                                            {
                                                bool Error = false;
                                                string ErrorNumber = "";
                                                string ErrorDesc = "";
                                                bool portalError = false;
                                                string portalErrorNumber = "";
                                                string portalErrorDesc = "";
                                                string messageresult = "";

                                                // Only the part of tempT2011ID before its first dot
                                                // is sent to ESC, and tempT2011OID must parse as a
                                                // long.
                                                WebUtility.ESC.PutESC(ref dbRs, SocketManager.dbConfig.POSID, SocketManager.dbConfig.COMCODE
                                                                        , ref Error, ref ErrorNumber, ref ErrorDesc, false, tempT2011ID.Split('.')[0], long.Parse(tempT2011OID), false);
                                                SocketManager.threadWriteToFile.Enqueue(new EventLog("CMDPumpCompleteRequest - TTDL", "PUT ESC: " + (Error ? "ERR - " + ErrorDesc : "OK")));

                                                WebUtility.ESC.PutPortalWithAuthen(ref dbRs, ref portalError, ref portalErrorNumber, ref portalErrorDesc, CustCode, tempT2011ID, long.Parse(tempT2011OID)
                                                    , ar.txnid, false, ref tempDT, ref PrList, ref messageresult, britetorId, SocketManager.dbConfig.COMCODE, SocketManager.dbConfig.POSC, SocketManager.dbConfig.POSNAME
                                                     , customerInfo, physicalCard, "", false);
                                                SocketManager.threadWriteToFile.Enqueue(new EventLog("CMDPumpCompleteRequest - TTDL", "PUT PORTAL: " + (portalError ? "ERR" : "OK")));
                                                // The textarea tags in the portal message are
                                                // swapped for line breaks so the log stays readable.
                                                SocketManager.threadWriteToFile.Enqueue(new EventLog("CMDPumpCompleteRequest - TTDL", "PUT PORTAL LOG: " + messageresult.Replace("<textarea>", "\n\r").Replace("</textarea>", "")));

                                                if (portalError) SocketManager.threadWriteToFile.Enqueue(new EventLog("CMDPumpCompleteRequest - TTDL", "PUT PORTAL MSG: " + portalErrorDesc));
                                            }
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        // ESC or portal failures are only logged; the reply built
                                        // below still carries resultcode "00".
                                        SocketManager.threadWriteToFile.Enqueue(new ErrorLog("CMDPumpCompleteRequest - TTDL", "Lỗi xử lý ESC hoặc Portal: " + ex.ToString()));
                                    }
                                }
                            }
                            Console.WriteLine(strI);

                            // The reply reports "00" whenever pump lines existed, whatever the
                            // voucher steps returned; amtKTM and actualamount come from amt412 and
                            // amt411 cut to whole numbers.
                            jsonTran = JObject.FromObject(new
                            {
                                apiname = ar.apiname,
                                requestid = ar.requestid,
                                requestdate = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss"),
                                resultcode = "00",
                                txnid = ar.txnid,
                                amtKTM = (long)amt412,
                                actualamount = (long)amt411,
                                volumRet = Math.Round(qtySales, 3, MidpointRounding.AwayFromZero),
                                bonusPoint = 0,
                                invoiceCode = invoiceCode,
                                confirmationCode = confirmationCode
                            });
                            // The voucher connection is closed as soon as the reply exists; the
                            // finally block tries again only when dbConn is not null.
                            if (dbRs.State != (int)ObjectStateEnum.adStateClosed) dbRs.Close();
                            Common.Utilities.DBUtils.CloseDB(ref dbConn);

                            // Gửi BritetorID nếu là KH vãng lai
                            if (haveListPrEgas && !isBritetorCustomer)
                            {
                                // The background send needs either an id or a phone number; it
                                // runs only for customers with transType "5" when the helper
                                // reported pump lines.
                                if (!string.IsNullOrEmpty(britetorId) || !string.IsNullOrEmpty(phoneNumber))
                                {
                                    // When britetorId2 is empty or equal to britetorId, the send
                                    // uses britetorId and requires a balance status of "", "01" or
                                    // "11". A different britetorId2 is sent without that check.
                                    if (string.IsNullOrEmpty(britetorId2) || britetorId == britetorId2)
                                    {
                                        if (balStatus == "" || balStatus == "01" || balStatus == "11")
                                        {
                                            AmountRequest tranSendBRITETOR = new AmountRequest(ar.requestid, ar.requestdate, ar.txnid, amt411, "", 1, britetorId, 0, "", "", transType, licensePlate, null, phoneNumber, productCode, productName, qtySales);
                                            // The thread is started and not joined, so the reply
                                            // does not wait for it and the returned errorCode is
                                            // discarded.
                                            new Thread(() =>
                                            {
                                                string errorCode = "";
                                                Utils.SendLogToBRITETOR(tranSendBRITETOR.ToJObjectSendBRITETOR(), ref errorCode, false);
                                            }).Start();
                                        }
                                    }
                                    else
                                    {
                                        AmountRequest tranSendBRITETOR2 = new AmountRequest(ar.requestid, ar.requestdate, ar.txnid, amt411, "", 1, britetorId2, 0, "", "", transType, licensePlate, null, phoneNumber, productCode, productName, qtySales);
                                        new Thread(() =>
                                        {
                                            string errorCode = "";
                                            Utils.SendLogToBRITETOR(tranSendBRITETOR2.ToJObjectSendBRITETOR(), ref errorCode, false);
                                        }).Start();
                                    }
                                }
                            }

                            // Terminal, merchant and unit price come from the first pump line;
                            // every amount field is amt411 and the bonus and revert fields are
                            // zero.
                            if (sendEReceiptNow)
                            {
                                EReceiptTran eReTRan = new ServerManager.Models.EReceiptTran()
                                {
                                    paymentProcess = ar.pumptrantype,
                                    tranType = transType,
                                    terminalId = arrPr[0].TerminalID,
                                    merchantId = arrPr[0].MerchantID,
                                    txnId = ar.txnid.ToString(),
                                    britetorId = britetorId,
                                    licensePlate = licensePlate,
                                    tranDate = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss"),
                                    workPeriodId = workPeriodCode,
                                    product = productName,
                                    trace = ar.txnid.ToString(),
                                    customerName = customerNameBRITETOR,
                                    identityId = null,
                                    emailAddress = emailAddress,
                                    foneNumber = phone,
                                    dataSignature = "",
                                    totalAmount = amt411,
                                    totalQuantity = qtySales,
                                    retailUnitPrice = arrPr[0].SalePrice,
                                    bonusQuantity = 0,
                                    bonusAmount = 0,
                                    quantity = qtySales,
                                    unitPrice = arrPr[0].SalePrice,
                                    revertAmount = 0,
                                    revertType = null,
                                    amount = amt411
                                };


                                // This catch only covers starting the thread; an exception inside
                                // the thread body is not caught here.
                                try
                                {
                                    (new Thread(() =>
                                    {
                                        string _strSMResponse = "";
                                        Utils.SendEReceipt(eReTRan.ToJObjectRequest(), ref _strSMResponse);
                                    })).Start();
                                }
                                catch
                                {
                                }
                            }
                        }
                        else
                        {
                            // Pump lines were not found, so the reply is "01" with zero amounts
                            // and no bonusPoint field, and an error log records the txnid.
                            jsonTran = JObject.FromObject(new
                            {
                                apiname = ar.apiname,
                                requestid = ar.requestid,
                                requestdate = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss"),
                                resultcode = "01",
                                txnid = ar.txnid,
                                amtKTM = 0,
                                actualamount = 0,
                                volumRet = 0,
                            });
                            SocketManager.threadWriteToFile.Enqueue(new ErrorLog("CMDPumpCompleteRequest - TTDL", "Chưa có log bơm txnid = " + ar.txnid + " (Trường hợp có rồi thì check resulttype)"));
                        }


                    }
                }
                catch (Exception ex)
                {
                    // Any failure inside the inner try replies "02" with the exception text in
                    // resultdesc.
                    jsonTran = JObject.FromObject(new
                    {
                        apiname = ar.apiname,
                        requestid = ar.requestid,
                        requestdate = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss"),
                        resultcode = "02",
                        resultdesc = "Xay ra loi khi tinh toan! " + ex.ToString()
                    });
                    SocketManager.threadWriteToFile.Enqueue(new ErrorLog("CMDPumpCompleteRequest", "Lỗi chung: " + ex.ToString()));

                }
                finally
                {
                    // Runs after every inner outcome so the recordset and both connections are
                    // released before the reply is returned.
                    if (rs.State != (int)ObjectStateEnum.adStateClosed) rs.Close();
                    Common.Utilities.DBUtils.CloseDB(ref agasConn);
                    if (dbConn != null) Common.Utilities.DBUtils.CloseDB(ref dbConn);
                }


            }
            catch (Exception ex)
            {
                // The apiname is fixed because ar may not exist when this catch runs.
                jsonTran = JObject.FromObject(new
                {
                    apiname = "egas_pumpcompleterequest",
                    resultcode = "31",
                    requestdate = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss"),
                    resultdesc = ex.ToString()
                });
                SocketManager.threadWriteToFile.Enqueue(new ErrorLog("CMDPumpCompleteRequest", "JObject to AmountRequest " + ex.ToString()));
            }
            // Null when pumptrantype matched none of the handled values.
            return jsonTran;
        }
    }
}
