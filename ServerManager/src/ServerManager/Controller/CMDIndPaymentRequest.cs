/*
 * Records a payment request as a new PayLog row and answers with a generated transaction id. The
 * request is converted to AmountRequest, and Utils.genTxnIdByPosId builds a txnId from posid, or
 * from productcode when posid is null. The INSERT goes through DatabaseUtils.executeSQL, and a
 * successful insert answers status 00. An insert failure answers status 01 from the inner catch,
 * while conversion or connection failures answer status 01 from the outer catch.
 */
using Common.Utilities;
using Newtonsoft.Json.Linq;
using ServerManager.Models;
using ServerManager.Utilities;
using System;
using System.Numerics;

namespace ServerManager.Controller
{
    public class CMDIndPaymentRequest
    {
        public static JObject responseIndPaymentRequest(JObject request)
        {
            JObject jObject = null;
            try
            {
                AmountRequest requestdata = request.ToObject<AmountRequest>();
                // The connection is opened inside the outer try, so a failure here is reported
                // with the conversion error message.
                ADODB.Connection cnn = null;
                ADODB.Recordset rs = new ADODB.Recordset();
                DBUtils.OpenDBAgas(ref cnn);
                rs.ActiveConnection = cnn;

                try
                {
                    string apiname = requestdata.apiname;
                    string requestid = requestdata.requestid;
                    string storecode = requestdata.storecode;
                    string posid = requestdata.posid;

                    // posno is used only as the fallback key for the transaction id when posid is
                    // null.
                    string posno = requestdata.productcode;
                    string workPeriodID = requestdata.workperiodid;
                    string egasId = requestdata.egasid;
                    BigInteger txnId=0;
                    

                    txnId = Utils.genTxnIdByPosId(posid == null? posno:posid, 0, 0);

                    try
                    {
                        // lưu vào bảng PayLog
                        BigInteger logId;
                        // LogId holds requestid when it parses as an integer, so "12345" gives
                        // 12345 and "abc" gives null. PumpTranType is always 3, and SySD comes
                        // from BOSL.localsetting.SQLgetDate.
                        string SQLPayLog = "Insert into PayLog (TxnId, PayAmt, LogId, MerchantId, TerminalId, WSId, EgasRef, PumpTranType, SySD) " +
                                    "Values ("
                                    + txnId
                                    + ", " + requestdata.amount
                                    + ", " + (BigInteger.TryParse(requestdata.requestid, out logId) ? logId.ToString() : "null")
                                    + ", " + ValidationUtil.valOrNull(storecode)
                                    + ", " + ValidationUtil.valOrNull(posid)
                                    + ", " + ValidationUtil.valOrNull(workPeriodID)
                                    + ", " + ValidationUtil.valOrNull(egasId)
                                    + ", 3 "
                                    + ", " + BOSL.localsetting.SQLgetDate()
                                    + ");";
                        

                        long RecCount = 1;
                        // Only the exact result SUCCESSFUL counts as a stored row.
                        string payLog = DatabaseUtils.executeSQL("CMDIndPaymentRequest", SQLPayLog, "PayLog", ref RecCount, "I", SocketManager.threadWriteToFile);
                        if (payLog == "SUCCESSFUL")
                        {
                            // egasid in the reply carries posid, not the request's egasid. amount
                            // is reparsed from its text as a long, so an amount whose text is not
                            // an integer throws here after the row is stored, and the inner catch
                            // answers status 01.
                            jObject = JObject.FromObject(new
                            {
                                apiname,
                                requestid,
                                responsetime = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss"),
                                status = "00",
                                egasid = posid,
                                transactionid = txnId,
                                amount = long.Parse(requestdata.amount.ToString())
                            });
                        }
                        else
                        {
                            // Throwing sends a failed insert through the same catch that builds
                            // the 01 reply and logs the error.
                            throw new Exception("Không lưu được PayLog!");
                        }
                    }
                    catch (Exception ex)
                    {
                        jObject = JObject.FromObject(new
                        {
                            apiname = requestdata.apiname,
                            requestid = requestdata.requestid,
                            responsetime = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss"),
                            status = "01",
                            message = "UNSUCCESS| Xảy ra lỗi! " + ex.ToString()
                        });
                        SocketManager.threadWriteToFile.Enqueue(new ErrorLog("CMDIndPaymentRequest",
                            "Xảy ra lỗi khi tính toán: " + ex.ToString()));
                    }
                }
                finally
                {
                    // Runs after either reply is built, so the connection is closed on both the
                    // success and the failure path.
                    if (rs.State != (int)ADODB.ObjectStateEnum.adStateClosed) rs.Close();
                    DBUtils.CloseDB(ref cnn);
                }
            }
            catch (Exception ex)
            {
                // apiname is fixed because requestdata may be null here; the error is queued under
                // the CMDAmountRequest tag.
                jObject = JObject.FromObject(new
                {
                    apiname = "pos_indpaymentrequest",
                    responsetime = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss"),
                    status = "01",
                    message = "UNSUCCESS| Error JObject to AmountRequest! " + ex.ToString()
                });
                SocketManager.threadWriteToFile.Enqueue(new ErrorLog("CMDAmountRequest",
                    "Error JObject to AmountRequest " + ex.ToString()));
            }
            return jObject;
        }
    }
}
