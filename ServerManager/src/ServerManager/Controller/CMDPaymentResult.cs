/*
 * Records the payment result of a pump transaction. The request is read as AmountRequest, the
 * transaction must exist in UnitLog with flag 1 and a payment-request date, and one PayLog row is
 * then inserted from the request's fields. The connection used for the existence check is closed
 * before the insert, which runs separately through DatabaseUtils.executeSQL. Success answers
 * errorcode "00" with the txnid. A missing transaction, a failed insert or an unparsable date
 * answers "01" with a message, and a request that does not convert gives "01" without request_id
 * or txnid.
 */
using System;
using ADODB;
using Common.Utilities;
using Newtonsoft.Json.Linq;
using ServerManager.Models;
using ServerManager.Utilities;

namespace ServerManager.Controller
{
    public class CMDPaymentResult
    {
        /// <summary>
        /// Ghi nhận kết quả thanh toán của giao dịch bơm (txnid đã trả về qua egas_paymentrequest) vào PayLog.
        /// </summary>
        public static JObject responsePaymentResult(JObject request)
        {
            JObject jObject = null;
            try
            {
                AmountRequest amountRequest = request.ToObject<AmountRequest>();
                try
                {
                    // Dashes become slashes so that day-first text with dashes matches the slash
                    // formats in DateTimeParse, which throws on anything else into the inner
                    // catch.
                    string transdate = amountRequest.transdate.Replace("-", "/");
                    Int64 affectedRows = 1;

                    ADODB.Connection cnn = null;
                    ADODB.Recordset rs = new ADODB.Recordset();
                    DBUtils.OpenDBAgas(ref cnn);
                    rs.ActiveConnection = cnn;
                    try
                    {
                        // A "-1" result from getSQLVal is taken as no matching row, which stops
                        // the request before any insert.
                        if (VNPTAPI.Utilities.Utils.getSQLVal(rs, "Select txnid from UnitLog Where txnid = " + amountRequest.txnid + " and flag = 1 and AydatePayReq is not null") == "-1")
                            throw new Exception("Không tìm thấy giao dịch " + amountRequest.txnid + "!");
                    }
                    finally
                    {
                        // The recordset and connection are closed even when the lookup throws, and
                        // before the insert, which does not use this connection.
                        if (rs.State != (int)ObjectStateEnum.adStateClosed)
                            rs.Close();
                        DBUtils.CloseDB(ref cnn);
                    }

                    // Text fields go through ValidationUtil.valOrNull; PayResDate and SySD are
                    // stored as BOS date longs, from the request's transdate and from SQLgetDate's
                    // current time.
                    string sql = "Insert into PayLog (TxnId, LogId, PayRefNo, PayResDate, PayAmt, WSId, CardHolderName, T, CustCode, AprovalCode, MerchantId, TerminalId, PayState, PumpTranType, SySD, BankCode, CardNumber, EntryMode) Values (" +
                                amountRequest.txnid + ", " +
                                ValidationUtil.valOrNull(amountRequest.requestid) + ", " +
                                ValidationUtil.valOrNull(amountRequest.refnumber) + ", " +
                                BOSL.localsetting.DateTimeParse(ref transdate) + ", " +
                                amountRequest.amount + ", " +
                                ValidationUtil.valOrNull(amountRequest.workperiodid) + ", " +
                                ValidationUtil.valOrNull(amountRequest.cardno) + ", " +
                                ValidationUtil.valOrNull(amountRequest.trantype) + ", " +
                                ValidationUtil.valOrNull(amountRequest.plxid) + ", " +
                                ValidationUtil.valOrNull(amountRequest.invoicenumber) + ", " +
                                ValidationUtil.valOrNull(amountRequest.storecode) + ", " +
                                ValidationUtil.valOrNull(amountRequest.posid) + ", " +
                                ValidationUtil.valOrNull(amountRequest.statuscode) + ", " +
                                ValidationUtil.valOrNull(amountRequest.pumptrantype) + ", " +
                                BOSL.localsetting.SQLgetDate() + ", " +
                                ValidationUtil.valOrNull(amountRequest.bankcode) + ", " +
                                ValidationUtil.valOrNull(amountRequest.cardnumber) + ", " +
                                ValidationUtil.valOrNull(amountRequest.entrymode) + ");";

                    // Any result other than "SUCCESSFUL" is turned into an exception, so the
                    // caller gets errorcode "01".
                    if (DatabaseUtils.executeSQL("CMDPaymentResult", sql, "PayLog", ref affectedRows, "I", SocketManager.threadWriteToFile) != "SUCCESSFUL")
                        throw new Exception("Không lưu được PayLog!");

                    jObject = JObject.FromObject(new
                    {
                        tran_code = "egas_paymentresult",
                        request_id = amountRequest.requestid,
                        timestamp = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss"),
                        errorcode = "00",
                        txnid = amountRequest.txnid.ToString()
                    });
                }
                catch (Exception ex)
                {
                    // The request is already parsed here, so the error answer keeps request_id and
                    // txnid, and the full exception goes to the error log.
                    jObject = JObject.FromObject(new
                    {
                        tran_code = "egas_paymentresult",
                        request_id = amountRequest.requestid,
                        timestamp = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss"),
                        errorcode = "01",
                        txnid = amountRequest.txnid.ToString(),
                        message = "Cập nhật thông tin giao dịch không thành công! " + ex.Message
                    });
                    SocketManager.threadWriteToFile.Enqueue(new ErrorLog("CMDPaymentResult", "Cập nhật thông tin giao dịch không thành công! " + ex.ToString()));
                }
            }
            catch (Exception ex)
            {
                jObject = JObject.FromObject(new
                {
                    tran_code = "egas_paymentresult",
                    timestamp = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss"),
                    errorcode = "01",
                    message = "Error JObject to AmountRequest " + ex.Message
                });
                SocketManager.threadWriteToFile.Enqueue(new ErrorLog("CMDPaymentResult", "Error JObject to AmountRequest " + ex.ToString()));
            }

            return jObject;
        }
    }
}
