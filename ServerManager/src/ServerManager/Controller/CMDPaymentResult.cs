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
                AmountRequest request2 = request.ToObject<AmountRequest>();
                try
                {
                    string transdate = request2.transdate.Replace("-", "/");
                    Int64 affectedRows = 1;

                    ADODB.Connection cnn = null;
                    ADODB.Recordset rs = new ADODB.Recordset();
                    DBUtils.OpenDBAgas(ref cnn);
                    rs.ActiveConnection = cnn;
                    try
                    {
                        if (VNPTAPI.Utilities.Utils.getSQLVal(rs, "Select txnid from UnitLog Where txnid = " + request2.txnid + " and flag = 1 and AydatePayReq is not null") == "-1")
                            throw new Exception("Không tìm thấy giao dịch " + request2.txnid + "!");
                    }
                    finally
                    {
                        if (rs.State != (int)ObjectStateEnum.adStateClosed)
                            rs.Close();
                        DBUtils.CloseDB(ref cnn);
                    }

                    string sql = "Insert into PayLog (TxnId, LogId, PayRefNo, PayResDate, PayAmt, WSId, CardHolderName, T, CustCode, AprovalCode, MerchantId, TerminalId, PayState, PumpTranType, SySD, BankCode, CardNumber, EntryMode) Values (" +
                                request2.txnid + ", " +
                                ValidationUtil.valOrNull(request2.requestid) + ", " +
                                ValidationUtil.valOrNull(request2.refnumber) + ", " +
                                BOSL.localsetting.DateTimeParse(ref transdate) + ", " +
                                request2.amount + ", " +
                                ValidationUtil.valOrNull(request2.workperiodid) + ", " +
                                ValidationUtil.valOrNull(request2.cardno) + ", " +
                                ValidationUtil.valOrNull(request2.trantype) + ", " +
                                ValidationUtil.valOrNull(request2.plxid) + ", " +
                                ValidationUtil.valOrNull(request2.invoicenumber) + ", " +
                                ValidationUtil.valOrNull(request2.storecode) + ", " +
                                ValidationUtil.valOrNull(request2.posid) + ", " +
                                ValidationUtil.valOrNull(request2.statuscode) + ", " +
                                ValidationUtil.valOrNull(request2.pumptrantype) + ", " +
                                BOSL.localsetting.SQLgetDate() + ", " +
                                ValidationUtil.valOrNull(request2.bankcode) + ", " +
                                ValidationUtil.valOrNull(request2.cardnumber) + ", " +
                                ValidationUtil.valOrNull(request2.entrymode) + ");";

                    if (DatabaseUtils.executeSQL("CMDPaymentResult", sql, "PayLog", ref affectedRows, "I", SocketManager.threadWriteToFile) != "SUCCESSFUL")
                        throw new Exception("Không lưu được PayLog!");

                    jObject = JObject.FromObject(new
                    {
                        tran_code = "egas_paymentresult",
                        request_id = request2.requestid,
                        timestamp = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss"),
                        errorcode = "00",
                        txnid = request2.txnid.ToString()
                    });
                }
                catch (Exception ex)
                {
                    jObject = JObject.FromObject(new
                    {
                        tran_code = "egas_paymentresult",
                        request_id = request2.requestid,
                        timestamp = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss"),
                        errorcode = "01",
                        txnid = request2.txnid.ToString(),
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
