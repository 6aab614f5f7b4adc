/*
 * Handles a JSON confirm-product request and turns a pending pump log into a voucher. It converts
 * the request to an AmountRequest and reads the pump rows for the txnid from the Agas database. It
 * may forward a points log to BRITETOR, then creates the voucher on a second database connection,
 * either in-process through EGASTT or through Utils.CallEgasCreateTransaction. On an "OKC" result
 * it updates the pay log and, for customers whose credit area scope is "1", pushes the voucher to
 * ESC and the portal. Every outcome is returned as a JObject whose responsecode is "00" for
 * success, "01" for a failed or unneeded creation, "02" for a processing error and "31" for an
 * outer failure.
 */
using ADODB;
using BOSL;
using Common.Utilities;
using Newtonsoft.Json.Linq;
using ServerManager.Models;
using ServerManager.Utilities;
using System;
using System.Text;
using WebUtility;
using VNPTAPI;
using System.Collections.Generic;
using VNPTAPI.Model;

namespace ServerManager.Controller
{
    public class CMDConfirmProductRequest
    {
        public static JObject responseConfirmProductRequest(JObject request)
        {
            JObject jobCreateTransaction = null;
            AmountRequest am;
            try
            {
                // If the request cannot be converted, control jumps to the outer catch with code
                // "31". That happens before am is assigned, so the inner handlers that read am are
                // never reached.
                am = request.ToObject<AmountRequest>();


                // The second connection and its recordset start as null so the finally block can
                // tell whether they were ever opened. They are opened only when pump rows exist.
                ADODB.Connection _odbcconn_agas = null;
                ADODB.Recordset _rs = new Recordset();
                ADODB.Connection _odbcconn = null;
                ADODB.Recordset _rs_create_transaction = null;
                Common.Utilities.DBUtils.OpenDBAgas(ref _odbcconn_agas);
                _rs.ActiveConnection = _odbcconn_agas;
                try
                {
                    // trType is passed by ref below, so the helper may replace this default. trTab
                    // stays fixed.
                    string trTab = "T2011";
                    string trType = "412";
                    decimal actualAmount = 0;
                    decimal orderAmount = 0;
                    decimal actualQuantity = 0;
                    string wsCode = "";
                    string strPLXID = "";
                    string tranType = "";
                    string cardNumber = "";
                    string productCode = "";
                    string productName = "";
                    string strbillCode;
                    // Dashes become slashes, so a value in dd-MM-yyyy form becomes dd/MM/yyyy. It
                    // is used only as a fallback when the pump log supplies no transaction date.
                    string sDate = am.requestdate.Replace("-", "/");
                    long transDate = 0;
                    bool isSendBRITETOR;
                    bool isSendBRITETORSuccess = false;
                    string licenseId = "";
                    string plxidOfPointCust = "";

                    // The helper runs its queries through this same recordset, so it must be
                    // closed first.
                    if (_rs.State != (int)ObjectStateEnum.adStateClosed)
                    {
                        _rs.Close();
                    }
                    // An empty list means there is no pump log to voucher, or that a voucher
                    // already exists. strbillCode tells these two cases apart further down.
                    List<PrEgas> listpregas = CMDPumpCompleteRequest.getListPrEgasToCreateVoucher(am.txnid, _rs, _odbcconn_agas, ref trType, ref wsCode, ref strPLXID, ref orderAmount, ref actualAmount, ref actualQuantity, out strbillCode, ref licenseId, ref cardNumber, ref tranType, ref productCode, ref productName, out isSendBRITETOR, out transDate, ref plxidOfPointCust);

                    if (transDate <= 0)
                    {
                        // Falls back to the request date only when the helper returned zero or a
                        // negative value.
                        transDate = localsetting.DateTimeParse(ref sDate);
                    }
                    if (listpregas.Count > 0)
                    {
                        PLXIDInfo britetorComProduct;
                        string balanceStatus = "";
                        // balanceStatus stays "" when there is no PLXID or it is not in the cached
                        // map. The empty value still permits the send below.
                        if (!string.IsNullOrEmpty(strPLXID) && SocketManager.CCD_PLXID_INFO.ContainsKey(strPLXID))
                        {
                            SocketManager.CCD_PLXID_INFO.TryGetValue(strPLXID, out britetorComProduct);
                            balanceStatus = britetorComProduct.balanceStatus;
                        }

                        if (isSendBRITETOR)
                        {
                            if (!string.IsNullOrEmpty(strPLXID) || !string.IsNullOrEmpty(cardNumber))
                            {
                                // Only statuses "", "01" and "11" send. Any other status skips the
                                // send and leaves isSendBRITETORSuccess false.
                                if (balanceStatus == "" || balanceStatus == "01" || balanceStatus == "11")
                                {
                                    AmountRequest amsg = new AmountRequest(am.requestid, am.requestdate, am.txnid, actualAmount, "", 1, strPLXID, decimal.Zero, "", "", tranType, licenseId, null, cardNumber, productCode, productName, dtienchietkhau: actualQuantity);
                                    string mess = "";


                                    // The send result only changes the wording of rcode. Voucher
                                    // creation goes ahead either way.
                                    isSendBRITETORSuccess = Utils.SendLogToBRITETOR(amsg.ToJObjectSendBRITETOR(), ref mess, false);
                                }
                            }
                        }

                        _odbcconn = null;

                        // This connection is used for voucher creation and later for the credit
                        // area query and the ESC/portal calls through _rs_create_transaction.
                        Common.Utilities.DBUtils.OpenDB(ref _odbcconn);

                        _rs_create_transaction = new ADODB.Recordset();
                        _rs_create_transaction.ActiveConnection = _odbcconn;


                        StringBuilder sMessage = new StringBuilder();

                        string creatertransaction = "";
                        // The config flag chooses local creation through EGASTT or the remote
                        // call. The result is split below as a pipe-delimited string.
                        if (SocketManager.serverConfig.createTransactionYourSelf)
                        {
                            creatertransaction = new EGASTT(SocketManager.StationCode, wsCode, _odbcconn, transDate, decimal.Parse(am.txnid.ToString())).createEgasTransaction(trType, 1, trTab, listpregas, strPLXID, strPLXID, "", "", "", sMessage, am.trantype, "2", 0, "2", "", null, true);
                        }
                        else
                        {
                            creatertransaction = Utils.CallEgasCreateTransaction(false, wsCode, transDate, am.txnid, trType, 1, listpregas, strPLXID, strPLXID, "", "", "", am.trantype, ref sMessage, "2", "", null);
                        }

                        // On success the fields are status|transno|pagi|rcode. For example,
                        // "OKC|123|AB.45|R1" gives transno "123", pagi "AB.45" and rcode "R1". Any
                        // other first field counts as failure.
                        string[] arr = creatertransaction.Split(new char[] { '|' });
                        string strresult = arr[0];
                        string strTransno = "";
                        string strPagi = "";
                        string strRCode = "";
                        Console.WriteLine(creatertransaction);
                        if (strresult == "OKC")
                        {
                            strTransno = arr[1];
                            strPagi = arr[2];
                            strRCode = arr[3];
                            // The rcode text ends with one of three notes: PLXID sent, PLXID send
                            // failed, or BRITETOR was already sent earlier when no send was
                            // required.
                            jobCreateTransaction = JObject.FromObject(new { apiname = am.apiname, requestid = am.requestid, responsedate = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss"), responsecode = "00", txnid = am.txnid, transno = strTransno, pagi = strPagi, rcode = $"Tạo thành công chứng từ {strPagi}. {(isSendBRITETOR ? (isSendBRITETORSuccess ? "Gửi PLXID thành công!" : "Gửi PLXID thất bại!") : "Đã gửi BRITETOR tích điểm trước đó!")}" });
                            SocketManager.threadWriteToFile.Enqueue(new EventLog("CMDConfirmProductRequest - TTDL", $"Create success: {sMessage.ToString()}"));

                            // Records the new voucher number against the txnid and its pump rows
                            // in the pay log.
                            Utils.UpdateVocherToPayLog(null, strTransno, am.txnid, listpregas, transDate, false, false, "-1", "");

                            // ESC and portal failures are caught here, so the "00" response
                            // already built for the voucher is kept.
                            try
                            {
                                string custid = "";
                                List<ESC.PProduct> lstproduct = new List<ESC.PProduct>();
                                foreach (PrEgas pProduct in listpregas)
                                {
                                    // custid ends up holding the ContractNo of the last row.
                                    custid = pProduct.ContractNo;
                                    // Quantity is the amount divided by the unit price, rounded to
                                    // 3 places away from zero. For example, 100000 / 23450 gives
                                    // 4.26439… and rounds to 4.264. A non-numeric QuotaId makes
                                    // long.Parse throw, which is caught below.
                                    lstproduct.Add(new ESC.PProduct(pProduct.productC, pProduct.productN, Math.Round(pProduct.dispamt / pProduct.donGia, 3, MidpointRounding.AwayFromZero), pProduct.donGia, pProduct.dispamt, long.Parse(pProduct.QuotaId), pProduct.custQuotaId));
                                }
                                //chi gui khach hang tin chap
                                long custIdValue;
                                // An empty or non-numeric contract number skips ESC and the
                                // portal.
                                if (!string.IsNullOrEmpty(custid) && long.TryParse(custid, out custIdValue))
                                {
                                    // Only customers whose credit area AreaScope equals "1" are
                                    // pushed. The interpolated id is the parsed long.
                                    if (VNPTAPI.Utilities.Utils.getSQLVal(_rs_create_transaction, $"SELECT CA.AreaScope FROM MD.CreditArea CA INNER JOIN V_CUST2POS C2P On CA.I = C2P.ROLE WHERE C2P.I = {custIdValue}").CompareTo("1") == 0)
                                    {
                                        bool errorPutESC = false;
                                        string transNo = "";
                                        string errorMesage = "";
                                        bool errorPutPortal = false;
                                        string portalStatus = "";
                                        string errorPortalMsg = "";
                                        string logPortalMsg = "";
                                        // ESC receives the part of pagi before the first '.', and
                                        // the voucher number parsed as a long.
                                        ESC.PutESC(ref _rs_create_transaction, SocketManager.dbConfig.POSID, SocketManager.dbConfig.COMCODE, ref errorPutESC, ref transNo, ref errorMesage, false, strPagi.Split(new char[] { '.' })[0], long.Parse(strTransno), false);

                                        // Only success or failure is logged here. The ESC error
                                        // text is included only when errorPutESC is set.
                                        SocketManager.threadWriteToFile.Enqueue(new EventLog("CMDConfirmProductRequest - TTDL", $"PUT ESC: {(errorPutESC ? $"ERR - {errorMesage}" : $"OK")}"));

                                        // The portal call sends the product list built above,
                                        // along with the station's POS configuration.
                                        ESC.PutPortalWithAuthen(ref _rs_create_transaction, ref errorPutPortal, ref portalStatus, ref errorPortalMsg, custid, strPagi, long.Parse(strTransno), am.txnid, false, ref transDate, ref lstproduct, ref logPortalMsg, strPLXID, SocketManager.dbConfig.COMCODE, SocketManager.dbConfig.POSC, SocketManager.dbConfig.POSNAME, strRCode, licenseId, "", false);

                                        SocketManager.threadWriteToFile.Enqueue(new EventLog("CMDConfirmProductRequest - TTDL", $"PUT PORTAL: {(errorPutPortal ? "ERR" : "OK")}"));
                                        // The textarea tags in the portal log are replaced with
                                        // line breaks to make the log file readable.
                                        SocketManager.threadWriteToFile.Enqueue(new EventLog("CMDConfirmProductRequest - TTDL", $"PUT PORTAL LOG: {logPortalMsg.Replace("<textarea>", "\n\r").Replace("</textarea>", "")}"));

                                        if (errorPutPortal)
                                        {
                                            // The detailed portal error message is logged only
                                            // when the portal call reported an error.
                                            SocketManager.threadWriteToFile.Enqueue(new EventLog("CMDConfirmProductRequest - TTDL", $"PUT PORTAL MSG: {errorPortalMsg}"));
                                        }
                                    }

                                }
                            }
                            catch (Exception ex)
                            {
                                SocketManager.threadWriteToFile.Enqueue(new ErrorLog("CMDConfirmProductRequest - TTDL", $"Lỗi xử lý ESC hoặc Portal: {ex.ToString()}"));
                            }
                        }
                        else
                        {
                            // The failure response carries the raw creation result in rcode and,
                            // unlike the success response, has no txnid.
                            jobCreateTransaction = JObject.FromObject(new { apiname = am.apiname, requestid = am.requestid, responsedate = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss"), responsecode = "01", transno = "", rcode = $"{creatertransaction}{(isSendBRITETOR ? (isSendBRITETORSuccess ? "Gửi PLXID thành công!" : "Gửi PLXID thất bại!") : "Đã gửi BRITETOR tích điểm trước đó!")}" });


                            SocketManager.threadWriteToFile.Enqueue(new EventLog("CMDConfirmProductRequest - TTDL", $"Create unsuccess: {sMessage.ToString()}"));
                        }
                    }
                    else
                    {
                        string error = "Chưa có log bơm!";
                        // A bill code that is neither empty nor "-1" means a voucher already
                        // exists. Otherwise the reply reports that there is no pump log.
                        if (strbillCode != "" && strbillCode != "-1")
                        {
                            error = $"Tạo chứng từ không thành công! Chứng từ đã được tạo trước đó ({strbillCode})";
                        }
                        // rcode carries the bill code itself here, and the description goes in
                        // rdesc.
                        jobCreateTransaction = JObject.FromObject(new { apiname = am.apiname, requestid = am.requestid, responsedate = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss"), responsecode = "01", txnid = am.txnid, rcode = strbillCode, rdesc = error });

                        SocketManager.threadWriteToFile.Enqueue(new EventLog("CMDConfirmProductRequest - TTDL", $"Chưa có log bơm hoặc đã được tạo chứng từ thành công!"));
                    }

                }
                catch (Exception ex)
                {
                    // Any exception after the request is converted is reported as "02", with the
                    // full exception text in rcode.
                    jobCreateTransaction = JObject.FromObject(new { apiname = am.apiname, requestid = am.requestid, responsedate = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss"), responsecode = "02", rcode = $"Xay ra loi khi tinh toan! {ex.ToString()}" });
                    SocketManager.threadWriteToFile.Enqueue(new ErrorLog("CMDConfirmProductRequest", $"Lỗi chung: {ex.ToString()}"));
                }
                finally
                {
                    // Cleanup runs on every path. The second recordset and connection are closed
                    // only if they were created.
                    if (_rs.State != (int)ObjectStateEnum.adStateClosed)
                    {
                        _rs.Close();
                    }
                    Common.Utilities.DBUtils.CloseDB(ref _odbcconn_agas);
                    if (_rs_create_transaction != null && _rs_create_transaction.State != (int)ObjectStateEnum.adStateClosed)
                    {
                        _rs_create_transaction.Close();
                    }
                    if (_odbcconn != null)
                        Common.Utilities.DBUtils.CloseDB(ref _odbcconn);
                }

            }
            catch (Exception ex)
            {
                // am may be unassigned here, so this response omits apiname and requestid.
                // Exceptions thrown inside the finally block also land here.
                jobCreateTransaction = JObject.FromObject(new { responsecode = "31", responsedate = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss"), rdesc = ex.ToString() });
                SocketManager.threadWriteToFile.Enqueue(new ErrorLog("CMDConfirmProductRequest", $"JObject to AmountRequest {ex.ToString()}"));
            }

            // Each catch and each branch of the main flow assigns the response before reaching
            // this return.
            return jobCreateTransaction;

        }

    }
}
