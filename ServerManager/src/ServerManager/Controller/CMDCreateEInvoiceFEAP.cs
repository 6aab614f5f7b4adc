/*
 * Turns a paid fuel transaction recorded in FeapLog into an electronic invoice and returns a JSON
 * result. The request's plate number and amount are first checked against the stored transaction
 * rows, and each grouped row becomes a PrEgas line. The buyer's details are then looked up by
 * plate in MD.FEAPCUST, and the invoice is created either through the direct e-invoice service or
 * through the helper in Utilities.Utils, as the server config decides. If the transaction has a
 * customer code, the amount record is then posted to the configured write-log endpoint. Finally
 * UpdateFeapLog stores the invoice identifiers and that endpoint's status.
 */
using ADODB;
using Common.Utilities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Text;
using System.Text.RegularExpressions;
using ServerManager.Models;
using System.Reflection;
using VNPTAPI.Model;
using VNPTAPI.Utilities;

namespace ServerManager.Controller
{
    /// <summary>
    /// Lớp Gửi hóa đơn cho Vnpt
    /// </summary>
    public class CMDCreateEInvoiceFEAP
    {
        /// <summary>
        /// Hàm Tạo Hóa đơn
        /// </summary>
        /// <param name="request">Dữ liệu yêu cầu cần gửi mã số</param>
        /// <returns>trả về đối tượng chứa thông tin</returns>
        public static JObject responseCreateEinvoiceFEAP(JObject request)
        {
            // Starts as null. Each path below assigns it: success, invoice failure, validation
            // failure, and a failure while converting the request or opening the first database.
            JObject jsonResponse = null;
            try
            {
                // Any failure in this conversion, or while opening the first connection, skips to
                // the outermost catch. That response carries no trans_id, because the request
                // could not be read.
                var jsonReq = request.ToObject<FEAPReq>();

                ADODB.Connection objConn = null;
                // Kept null until the customer lookup opens it, so the finally block below closes
                // it only if it was opened.
                Connection conSOICS = null;
                ADODB.Recordset rstSQL = new ADODB.Recordset();
                Common.Utilities.DBUtils.OpenDBAgas(ref objConn);
                rstSQL.ActiveConnection = objConn;

                // Stays a default object unless the transaction has a customer code. The
                // log-sending block below runs only when its txnid is positive.
                AmountRequest amount = new AmountRequest();

                try
                {
                    #region truy vấn dữ liệu ghi nhận FEAP

                    // Selects the FeapLog rows of this transaction that have no EINV value yet,
                    // joined to their UnitLog row with Flag 1 and to the product table. Amounts
                    // are summed per group, and the earliest AyDate becomes the payment dates.
                    // Many columns are constants or nulls that only fill the field names read into
                    // PrEgas below.
                    string sRESULT = string.Format(@"
                        SELECT P.I prdId, Uni.ProductCode prdC, P.N prdN, null posId, Uni.WsCode wshiftId, Fe.Price PayPrice, Uni.SalePrice, sum(Fe.Amount) amount, Fe.PayHash CardHolderName, 
                        Min(Fe.AyDate) PayResDate, 34 T, 0 cmdAmt, 0 cmdQty, 0 cmdTime, Uni.Amount retAmt, Uni.Volume retQty, 34 PumpTranType, Fe.Etag PAYRefNo, Fe.BritetorId CustCode, 
                        Fe.PlateNumber licenseid, 0 Point, 0 RemainingAmount, Fe.autopaytransid PAYRequestId, Min(Fe.AyDate) PAYReqDate, sum(Fe.Amount) CalAmt, Fe.sendBRITETORStatus, 
                        null AprovalCode, '00' PAYState, null PAYInfo, Fe.BankCode, Fe.PartnerCode EntryMode, null posworkperiod, null invoicenumber, null VoucherState, null VoucherPoint, 
                        null VoucherID, null MerchantId, null TerminalId, 1 PayType, null CardNumber, Uni.AYDate, COALESCE(Uni.StartTime, Uni.AyDate) StartTime, COALESCE(Uni.WsCode, '') WsCode, 
                        Uni.PumpIdEgas2, Uni.I LogId, null ManualStatus, null PLXIDType, null TaxNumber, null ClientId
                            FROM  FeapLog Fe 
                            Inner Join UnitLog Uni On Uni.I = Fe.agastransid And Uni.Flag = 1
                            Left Join P On P.C = Uni.ProductCode
                            Where Fe.agastransid =  {0} and Fe.EINV is null
	                        GROUP BY P.I, Uni.ProductCode, P.N, Uni.WsCode, Fe.Price, Uni.SalePrice, Fe.PayHash, Uni.Amount, Uni.Volume, Fe.Etag, Fe.BritetorId, Fe.PlateNumber, Fe.autopaytransid, 
	                        Fe.sendBRITETORStatus, Fe.BankCode, Fe.PartnerCode, Fe.PayType, Uni.AYDate, COALESCE(Uni.StartTime, Uni.AyDate), COALESCE(Uni.WsCode, ''), Uni.PumpIdEgas2, Uni.I"
                        , jsonReq.agasTransId);

                    #endregion

                    rstSQL.Open(sRESULT, Type.Missing, CursorTypeEnum.adOpenUnspecified, LockTypeEnum.adLockUnspecified, -1);

                    #region Query Variables Function
                    List<PrEgas> listPrEgas = new List<PrEgas>();
                    string WorkPeriod = "";
                    long LogTime = 0;
                    string transDate = "", payMethod = "";
                    // resultCode starts as "00" and changes to "02" only on a failed invoice
                    // response. codeBType is passed on both creation paths, while codeTransType is
                    // passed only to the direct service call.
                    string PayRefNo = "", buyerID = "", resultCode = "00", codeTransType = "T2011", codeBType = "416", plateNumber = "", INVCUST = "", InvoiceNumber = "", SeriesCode = "", InvoiceID = "";
                    // sendStatus stays "-1" unless the write-log response sets it, and that value
                    // is what UpdateFeapLog stores.
                    string wsErrMsg = "", strTAXCode = "", sendStatus = "-1", description = "";
                    #endregion

                    if (!rstSQL.EOF)
                    {
                        decimal PayPrice, cRetAmt;
                        cRetAmt = 0;
                        // These header values come from the first row only. The invoice call and
                        // the log record both use them for the whole transaction.
                        WorkPeriod = Utils.StrNull(rstSQL.Fields["wshiftId"].Value);
                        LogTime = Utils.CLngNull(rstSQL.Fields["StartTime"].Value);
                        PayRefNo = Utils.StrNull(rstSQL.Fields["PAYRefNo"].Value);
                        buyerID = Utils.StrNull(rstSQL.Fields["CustCode"].Value);
                        plateNumber = Utils.StrNull(rstSQL.Fields["licenseid"].Value);

                        // The start time is formatted with the "VI" setting, and its slashes are
                        // replaced with hyphens for the log record's transdate.
                        transDate = ValidationUtil.getDateTimeString(LogTime, "VI").Replace("/", "-");
                        if (String.IsNullOrEmpty(jsonReq.plateNumber))
                            throw new Exception("Biển số xe là bắt buộc!");

                        // Both plates drop spaces, commas and hyphens and are compared in upper
                        // case. For example, "51a-123 45" and "51A12345" match.
                        if ((Regex.Replace(plateNumber, @"[ ,\-]", "").ToUpper()) != (Regex.Replace(jsonReq.plateNumber, @"[ ,\-]", "").ToUpper()))
                            throw new Exception("Dữ liệu biển số xe không khớp thanh toán!");

                        // The requested amount must equal the first row's summed Amount, with a
                        // null sum counted as 0. A mismatch throws to the outer catch, so no
                        // invoice is created and nothing is logged.
                        if ((jsonReq.amount != (rstSQL.Fields["amount"].Value is DBNull ? 0 : decimal.Parse(rstSQL.Fields["amount"].Value.ToString()))))
                            throw new Exception("Số tiền viết hoá đơn không khớp thanh toán!");

                        if (!string.IsNullOrEmpty(buyerID))
                        {
                            // Built only when the transaction has a customer code. Quantity is
                            // rounded to 3 decimals, away from zero, so 10.1235 becomes 10.124.
                            amount = new AmountRequest()
                            {
                                txnid = jsonReq.agasTransId,
                                amount = jsonReq.amount,
                                cardno = Utils.StrNull(rstSQL.Fields["CardHolderName"].Value),
                                paytype = 1,
                                plxid = buyerID,
                                remainingamount = 0,
                                transdate = transDate,
                                trantype = Utils.StrNull(rstSQL.Fields["T"].Value),
                                licenseid = plateNumber,
                                refnumber = PayRefNo,
                                productcode = Utils.StrNull(rstSQL.Fields["prdC"].Value),
                                productname = Utils.StrNull(rstSQL.Fields["prdN"].Value),
                                quantity = Math.Round(Utils.DecimNull(rstSQL.Fields["retQty"].Value), 3, MidpointRounding.AwayFromZero),
                            };
                        }

                        // Each grouped row becomes one invoice line. The price, returned quantity
                        // and summed amount fall back to 0 when the column is null.
                        while (!rstSQL.EOF)
                        {
                            string sPRDID = Utils.StrNull(rstSQL.Fields["prdId"].Value);
                            PayPrice = (rstSQL.Fields["PayPrice"].Value is DBNull ? 0 : decimal.Parse(rstSQL.Fields["PayPrice"].Value.ToString()));
                            cRetAmt = (rstSQL.Fields["retQty"].Value is DBNull ? 0 : decimal.Parse(rstSQL.Fields["retQty"].Value.ToString()));

                            decimal cCalAmt = (rstSQL.Fields["amount"].Value is DBNull ? 0 : decimal.Parse(rstSQL.Fields["amount"].Value.ToString()));

                            string buyer = Utils.StrNull(rstSQL.Fields["CardHolderName"].Value);
                            payMethod = Utils.StrNull(rstSQL.Fields["T"].Value);

                            // RetTime, LogTime and EndTime all take AYDate, and StartTime takes
                            // the COALESCE of StartTime and AyDate. Columns the query sets to null
                            // or a constant pass through Utils' null helpers.
                            PrEgas brm = new PrEgas(sPRDID, PayPrice, cCalAmt, cRetAmt, buyer, payMethod, "", plateNumber)
                            {
                                LogID = Utils.StrNull(rstSQL.Fields["LogId"].Value),
                                SalePrice = Utils.DecimNull(rstSQL.Fields["SalePrice"].Value),
                                RetTime = Utils.CLngNull(rstSQL.Fields["AYDate"].Value),
                                CmdAmt = Utils.DecimNull(rstSQL.Fields["cmdAmt"].Value),
                                CmdQty = Utils.DecimNull(rstSQL.Fields["cmdQty"].Value),
                                CmdTime = Utils.CLngNull(rstSQL.Fields["cmdTime"].Value),
                                RetAmt = Utils.DecimNull(rstSQL.Fields["retAmt"].Value),
                                RetQty = Utils.DecimNull(rstSQL.Fields["retQty"].Value),
                                LogTime = Utils.CLngNull(rstSQL.Fields["AYDate"].Value),
                                StartTime = Utils.CLngNull(rstSQL.Fields["StartTime"].Value),
                                EndTime = Utils.CLngNull(rstSQL.Fields["AYDate"].Value),
                                LogType = 0,
                                PumpTranType = Utils.CLngNull(rstSQL.Fields["PumpTranType"].Value),
                                MerchantID = Utils.StrNull(rstSQL.Fields["MerchantId"].Value),
                                TerminalID = Utils.StrNull(rstSQL.Fields["TerminalId"].Value),
                                PayReqID = Utils.StrNull(rstSQL.Fields["PAYRequestId"].Value),
                                PayResTime = Utils.CLngNull(rstSQL.Fields["PayResDate"].Value),
                                PayRefNo = Utils.StrNull(rstSQL.Fields["PAYRefNo"].Value),
                                SendBRITETORAmt = Utils.DecimNull(rstSQL.Fields["amount"].Value),
                                PayMethod = Utils.CLngNull(rstSQL.Fields["T"].Value),
                                CustCardNo = Utils.StrNull(rstSQL.Fields["CardHolderName"].Value),
                                AprovalCode = Utils.StrNull(rstSQL.Fields["AprovalCode"].Value),
                                PayState = Utils.StrNull(rstSQL.Fields["PAYState"].Value),
                                PayInfo = Utils.StrNull(rstSQL.Fields["PAYInfo"].Value),
                                BankCode = Utils.StrNull(rstSQL.Fields["BankCode"].Value),
                                RemainingAmt = Utils.DecimNull(rstSQL.Fields["RemainingAmount"].Value),
                                PayType = Utils.CLngNull(rstSQL.Fields["PayType"].Value),
                                CustCardHash = Utils.StrNull(rstSQL.Fields["CardNumber"].Value),
                                PosEntryMode = Utils.StrNull(rstSQL.Fields["EntryMode"].Value),
                                PosWorkPeriod = Utils.StrNull(rstSQL.Fields["posworkperiod"].Value),
                                InvNo = Utils.StrNull(rstSQL.Fields["invoicenumber"].Value),
                                SendBritetorStatus = Utils.CLngNull(rstSQL.Fields["sendBRITETORStatus"].Value),
                                VoucherState = Utils.CLngNull(rstSQL.Fields["VoucherState"].Value),
                                VoucherPoint = Utils.DecimNull(rstSQL.Fields["VoucherPoint"].Value),
                                VoucherID = Utils.CLngNull(rstSQL.Fields["VoucherID"].Value),
                                PumpId = Utils.CLngNull(rstSQL.Fields["PumpIdEgas2"].Value),
                                ManualStatus = Utils.StrNull(rstSQL.Fields["ManualStatus"].Value),
                                TimeTran = Utils.CIntNull(rstSQL.Fields["ClientId"].Value),
                            };

                            listPrEgas.Add(brm);

                            rstSQL.MoveNext();
                        }
                    }
                    // The first recordset is closed before the second query. The state check
                    // avoids closing one that is already closed.
                    if (rstSQL.State != (int)ObjectStateEnum.adStateClosed)
                        rstSQL.Close();

                    // An empty list means no uninvoiced rows matched, so the else branch throws to
                    // the outer catch with result "02".
                    if (listPrEgas.Count > 0)
                    {
                        Recordset rstSOICS = new Recordset();
                        DBUtils.OpenDB(ref conSOICS);
                        rstSOICS.ActiveConnection = conSOICS;
                        Console.WriteLine(@"SELECT Top 1 * FROM [MD].[FEAPCUST] where CHARINDEX(',{0},', ',' +  REPLACE(REPLACE(BSX, ' ', ''), '-', '') + ',') > 0", Regex.Replace(plateNumber, @"[ ,\-]", ""));
                        // BSX may hold several plates separated by commas. Spaces and hyphens are
                        // removed from it, and it is wrapped in commas so that only a whole plate
                        // matches. For example, "51A-123, 30F 456" becomes ",51A123,30F456,",
                        // which contains ",30F456,". Single quotes in the plate are doubled before
                        // it is placed in the SQL text.
                        rstSOICS.Open(string.Format(@"SELECT MST, NAME, ADDRESS, EMAIL, BSX, BUYER, PLXID FROM [MD].[FEAPCUST] where CHARINDEX(',{0},', ',' +  REPLACE(REPLACE(BSX, ' ', ''), '-', '') + ',') > 0", Regex.Replace(plateNumber, @"[ ,\-]", "").Replace("'", "''")), Type.Missing,
                  CursorTypeEnum.adOpenUnspecified, LockTypeEnum.adLockUnspecified, -1);
                        if (!rstSOICS.EOF)
                        {
                            // The customer record overwrites the tax code, name, address, email
                            // and buyer that came in the request. britetorId is replaced only when
                            // PLXID is not empty.
                            jsonReq.taxCode = Utils.StrNull(rstSOICS.Fields["MST"].Value);
                            jsonReq.name = Utils.StrNull(rstSOICS.Fields["NAME"].Value);
                            jsonReq.address = Utils.StrNull(rstSOICS.Fields["ADDRESS"].Value);
                            jsonReq.email = Utils.StrNull(rstSOICS.Fields["EMAIL"].Value);
                            jsonReq.buyer = Utils.StrNull(rstSOICS.Fields["BUYER"].Value);
                            if (!String.IsNullOrEmpty(Utils.StrNull(rstSOICS.Fields["PLXID"].Value)))
                                jsonReq.britetorId = Utils.StrNull(rstSOICS.Fields["PLXID"].Value);
                        }
                        else
                        {
                            // With no customer row, the recordset is closed before the throw. The
                            // outer catch then answers "02", skipping invoice creation, log
                            // sending and UpdateFeapLog.
                            rstSOICS.Close();
                            throw new Exception("Thông tin khách FEAP không tồn tại (MD.FEAPCUST)!");
                        }
                        rstSOICS.Close();

                        try
                        {
                            if (listPrEgas.Count > 0)
                            {
                                //gọi đẩy vào CreateByList
                                StringBuilder errApi = new StringBuilder();
                                var reponseApi = "";
                                // The server config picks the path: direct creation through the
                                // e-invoice service call using the second connection, or the
                                // Utilities.Utils transaction helper. Either way errApi is filled
                                // by reference and copied into INVCUST.
                                if (SocketManager.serverConfig.createTransactionYourSelf)
                                {
                                    reponseApi = VNPTAPI.ServiceEINVVNPT.createAllVNPT(codeBType, codeTransType, listPrEgas, jsonReq.britetorId,
                                        jsonReq.taxCode, jsonReq.name, jsonReq.address,
                                        jsonReq.email, SocketManager.StationCode, WorkPeriod, conSOICS, ref errApi, decimal.Parse(jsonReq.agasTransId.ToString()), LogTime, payMethod,
                                        "2", 0, "2", "", null, true);
                                    INVCUST = errApi.ToString();
                                }
                                else
                                {
                                    reponseApi = Utilities.Utils.CallEgasCreateTransaction(true, WorkPeriod, LogTime, jsonReq.agasTransId, codeBType, 1, listPrEgas, buyerID, jsonReq.taxCode, jsonReq.name, jsonReq.address, jsonReq.email, payMethod, ref errApi, "2", "", null);
                                    INVCUST = errApi.ToString();
                                }

                                // The reply is pipe-separated, and its first field selects the
                                // case. On "OK" the invoice ID is at index 1, the series at 6 and
                                // the number at 9. On "ERRH" they sit at 1, 5 and 8. Both cases
                                // count as result "00" and differ only in the log text.
                                var responseSplit = reponseApi.Split('|');
                                if (responseSplit[0] == "OK")
                                {
                                    InvoiceID = responseSplit[1];
                                    InvoiceNumber = responseSplit[9];
                                    SeriesCode = responseSplit[6];
                                    resultCode = "00";

                                    SocketManager.threadWriteToFile.Enqueue(new EventLog("CMDCreateInvoice: ", "Tạo thành công 416 và EINV" + INVCUST + ""));
                                }
                                else if (responseSplit[0] == "ERRH")
                                {
                                    InvoiceNumber = responseSplit[8];
                                    SeriesCode = responseSplit[5];
                                    InvoiceID = responseSplit[1];
                                    resultCode = "00";

                                    SocketManager.threadWriteToFile.Enqueue(new EventLog("CMDCreateInvoice: ", "Tạo thành công 416" + INVCUST + ""));
                                }
                                else if (responseSplit[0] == "ERRC")
                                {
                                    // On "ERRC" or any other prefix, the series becomes "N/A" and
                                    // the result "02". The error text and errApi details are
                                    // collected, and the throw below turns them into the error
                                    // response.
                                    InvoiceID = "";
                                    SeriesCode = "N/A";
                                    resultCode = "02";
                                    wsErrMsg = wsErrMsg + resultCode + "|Lỗi tạo chứng từ 416: " + reponseApi;
                                    strTAXCode = strTAXCode + INVCUST;
                                }
                                else
                                {
                                    InvoiceID = "";
                                    SeriesCode = "N/A";
                                    resultCode = "02";
                                    wsErrMsg = wsErrMsg + resultCode + "|Lỗi khác (416): " + reponseApi;
                                    strTAXCode = strTAXCode + INVCUST;
                                }
                            }

                            // A non-empty message throws into the catch just below, so the reply
                            // keeps the codes gathered so far together with the error text.
                            if (!string.IsNullOrEmpty(wsErrMsg))
                                throw new Exception(wsErrMsg);

                            jsonResponse = JObject.FromObject(new
                            {
                                api_name = jsonReq.apiname,
                                trans_id = jsonReq.agasTransId,
                                send_time = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss"),
                                result = resultCode,
                                sInvoiceNumber = InvoiceNumber,
                                lkey = SeriesCode,
                                error_desc = ""
                            });

                        }
                        catch (Exception er)
                        {
                            // Reports whatever resultCode, InvoiceNumber and SeriesCode were
                            // reached before the failure, plus the exception message. The error
                            // log appends strTAXCode. Execution then continues to log sending and
                            // UpdateFeapLog.
                            jsonResponse = JObject.FromObject(new
                            {
                                api_name = jsonReq.apiname,
                                trans_id = jsonReq.agasTransId,
                                send_time = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss"),
                                result = resultCode,
                                sInvoiceNumber = InvoiceNumber,
                                lkey = SeriesCode,
                                error_desc = er.Message
                            });

                            SocketManager.threadWriteToFile.Enqueue(new EventLog("CMDCreateInvoice", "Create unsuccess: " + er.ToString() + strTAXCode));
                        }
                        finally
                        {
                            // Closes the customer connection as soon as invoice creation ends. The
                            // outer finally checks this connection again.
                            DBUtils.CloseDB(ref conSOICS);
                        }
                    }
                    else
                    {                        
                        throw new Exception("Không lấy được/ không có dữ liệu viết hóa đơn/ hoặc log bơm không hợp lệ!");
                    }

                    #region TransLog

                    // Runs after invoice creation whether it succeeded or failed, but only when a
                    // customer code produced a populated amount record.
                    if (amount.txnid > 0)
                    {
                        try
                        {
                            string URLAPI = "";
                            string szResponse = "";
                            string accessToken = "";
                            string szMessage = "";
                            // A configured timeout of 0 means the default of 3000 is used.
                            int timeOutCall = (SocketManager.ktmConfig.KTM_BRITETOR_TIMEOUT != 0 ? SocketManager.ktmConfig.KTM_BRITETOR_TIMEOUT : 3000);


                            // A token is requested only when both the token URL and the account
                            // are configured. Otherwise, or if the "data.accessToken" path cannot
                            // be read, the write-log call goes out with an empty token.
                            if (!string.IsNullOrEmpty(SocketManager.ktmConfig.KTM_BRITETOR_URL_GET_TOKEN) && SocketManager.ktmConfig.KTM_BRITETOR_ACCOUNT != null)
                            {
                                URLAPI = SocketManager.ktmConfig.KTM_BRITETOR_URL_GET_TOKEN;
                                SocketManager.threadWriteToFile.Enqueue(new EventLog("FEAP call BRITETOR Authen " + URLAPI, ""));
                                szResponse = AjaxCall.webRequest(URLAPI, JsonConvert.SerializeObject(SocketManager.ktmConfig.KTM_BRITETOR_ACCOUNT), "", "POST", "application/json", timeOutCall, ref szMessage);
                                SocketManager.threadWriteToFile.Enqueue(new EventLog("Response FEAP BRITETOR Authen result: " + URLAPI, ""));


                                if (szMessage == "")
                                {
                                    try { accessToken = JObject.Parse(szResponse)["data"].SelectToken("accessToken").ToString(); } catch { }

                                }
                                else
                                {
                                    SocketManager.threadWriteToFile.Enqueue(new ErrorLog("Response BRITETOR Authen szErrMsg: " + URLAPI, "API response error: " + szMessage));
                                    // Clears the authentication error, so it is not read as a
                                    // failure of the write-log call below, which reuses the same
                                    // variable.
                                    szMessage = "";
                                }
                            }
                            string szRequest = "";
                            URLAPI = SocketManager.ktmConfig.KTM_BRITETOR_URL_WRITELOG;
                            // The amount record is converted to the endpoint's JSON shape and
                            // passed through createChecksumBRITETOR before it is serialized.
                            szRequest = JsonConvert.SerializeObject(Utilities.Utils.createChecksumBRITETOR(amount.ToJObjectSendBRITETOR()));
                            SocketManager.threadWriteToFile.Enqueue(new EventLog("FEAP SendLogToBRITETOR " + URLAPI, szRequest));
                            szResponse = AjaxCall.webRequest(URLAPI, szRequest, accessToken, "POST", "application/json", timeOutCall, ref szMessage);
                            SocketManager.threadWriteToFile.Enqueue(new EventLog("Response SendLogToBRITETOR result: " + URLAPI, szResponse));

                            if (szMessage == "")
                            {
                                try
                                {
                                    // Reads the "data" array and skips entries whose txnId is
                                    // empty or "0". Status "1" sets sendStatus to "1". Status "-2"
                                    // or "-4" keeps that status, and any reason is cut to 250
                                    // characters, so a 300-character reason keeps its first 250.
                                    // Any other status leaves sendStatus unchanged, and later
                                    // entries overwrite earlier ones.
                                    foreach (JObject obj in JsonConvert.DeserializeObject<List<JObject>>(JObject.Parse(szResponse)["data"].ToString()))
                                    {
                                        if (!string.IsNullOrEmpty(obj["txnId"].ToString()) && obj["txnId"].ToString() != "0")
                                        {

                                            switch (obj["status"].ToString())
                                            {
                                                case "1":
                                                    sendStatus = "1";
                                                    break;
                                                case "-2":
                                                    sendStatus = obj["status"].ToString();
                                                    if (obj.ContainsKey("reason"))
                                                        description = (obj["reason"].ToString().Length <= 250) ? obj["reason"].ToString() : obj["reason"].ToString().Substring(0, 250);
                                                    break;
                                                case "-4":
                                                    sendStatus = obj["status"].ToString();
                                                    if (obj.ContainsKey("reason"))
                                                        description = (obj["reason"].ToString().Length <= 250) ? obj["reason"].ToString() : obj["reason"].ToString().Substring(0, 250);
                                                    break;
                                            }
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // A malformed reply is only logged, and sendStatus keeps
                                    // whatever value it had reached.
                                    SocketManager.threadWriteToFile.Enqueue(new ErrorLog("SendLogToBRITETOR", "Lỗi trong quá trình xử lý dữ liệu trả về! " + ex.ToString()));
                                }
                            }
                            else
                            {
                                SocketManager.threadWriteToFile.Enqueue(new ErrorLog("SendLogToBRITETOR", "API response error: " + szMessage));
                            }
                        }
                        catch { }
                    }

                    #endregion

                    try
                    {
                        // Stores the series and invoice ID ("N/A" and empty after a failed
                        // creation) together with sendStatus and description for this transaction.
                        // A failure here is only logged and does not change the response.
                        Utilities.Utils.UpdateFeapLog(SeriesCode, InvoiceID, jsonReq.agasTransId, sendStatus, description);
                    }
                    catch (Exception ex)
                    {
                        SocketManager.threadWriteToFile.Enqueue(new ErrorLog("CMDCreateInvoice", "UpdateFeapLog: " + ex.ToString()));
                    }

                }
                catch (Exception er)
                {
                    // Covers the validation and lookup failures thrown above. The response always
                    // reports "02" with empty invoice fields and the exception message.
                    jsonResponse = JObject.FromObject(new
                    {
                        api_name = jsonReq.apiname,
                        trans_id = jsonReq.agasTransId,
                        send_time = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss"),
                        result = "02",
                        sInvoiceNumber = "",
                        lkey = "",
                        error_desc = er.Message
                    });

                    SocketManager.threadWriteToFile.Enqueue(new ErrorLog("CMDCreateInvoice", er.ToString()));
                }
                finally
                {
                    // Both connections are released on every path that got this far. The second
                    // one is closed only if the customer lookup opened it.
                    DBUtils.CloseDB(ref objConn);
                    if (conSOICS != null) DBUtils.CloseDB(ref conSOICS);
                }
            }
            catch (Exception er)
            {
                jsonResponse = JObject.FromObject(new
                {
                    api_name = "egas_createinvoice",
                    send_time = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss"),
                    result = "02",
                    error_desc = "UNSUCCESS| Error JObject to AmountRequest or OpenDBAgas! " + er.ToString()
                });
                SocketManager.threadWriteToFile.Enqueue(new ErrorLog("CMDCreateInvoice", "Error JObject to AmountRequest or OpenDBAgas " + er.ToString()));
            }
            return jsonResponse;            
        }
    }
}
