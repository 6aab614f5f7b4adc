/*
 * Returns the PayLog transactions whose PAYResDate falls between the request's fromdate and
 * todate. Both dates are parsed with BOSL.localsetting.DateTimeParse, and the rows are read
 * through an ADODB recordset on the connection from DBUtils.OpenDBAgas. Each row becomes an object
 * in the data array and the reply carries responsecode 200. Any failure inside the try gives
 * responsecode 500 and queues an ErrorLog instead.
 */
using Common.Utilities;
using Newtonsoft.Json.Linq;
using ServerManager.Models;
using System;
using System.Collections.Generic;

namespace ServerManager.Controller
{
    public class CMDGetData
    {
        public static JObject responseGetData(JObject request)
        {
            JObject jObject = null;
            ADODB.Connection cnn = null;
            ADODB.Recordset rs = new ADODB.Recordset();
            // The connection is opened before the try, so an exception here reaches the caller
            // instead of producing a 500 reply.
            DBUtils.OpenDBAgas(ref cnn);
            rs.ActiveConnection = cnn;
            try
            {
                // Each '-' is replaced with '/' before the text is parsed.
                string fromdate = request["fromdate"].ToString().Replace("-", "/");
                string todate = request["todate"].ToString().Replace("-", "/");
                long fromD = BOSL.localsetting.DateTimeParse(ref fromdate);
                long toD = BOSL.localsetting.DateTimeParse(ref todate);

                // The column aliases are the field names read below, and BETWEEN includes both end
                // values.
                string sql = "Select POSId, TxnId, PAYRefNo invoiceNumber, PAYResDate valueDate, PayAmt tranAmount, WSId workPeriodID, " +
                    "T tranType, MerchantId, TerminalId from PayLog Where PAYResDate between " + fromD + " and " + toD;

                rs.Open(sql, Type.Missing, ADODB.CursorTypeEnum.adOpenUnspecified, ADODB.LockTypeEnum.adLockUnspecified, -1);
                List<object> listTransStatus = new List<object>();
                while (!rs.EOF)
                {
                    // Every column is turned into a string, and MerchantId and TerminalId are
                    // renamed bankId and bankSubId in the reply.
                    listTransStatus.Add(new
                    {
                        egasid = rs.Fields["POSId"].Value.ToString(),
                        transactionid = rs.Fields["TxnId"].Value.ToString(),
                        invoiceNumber = rs.Fields["invoiceNumber"].Value.ToString(),
                        valueDate = rs.Fields["valueDate"].Value.ToString(),
                        tranAmount = rs.Fields["tranAmount"].Value.ToString(),
                        workPeriodID = rs.Fields["workPeriodID"].Value.ToString(),
                        tranType = rs.Fields["tranType"].Value.ToString(),
                        bankId = rs.Fields["MerchantId"].Value.ToString(),
                        bankSubId = rs.Fields["TerminalId"].Value.ToString(),
                    });
                    rs.MoveNext();
                }

                // apiname is echoed from the request, but requestid is not included in either
                // reply.
                jObject = JObject.FromObject(new
                {
                    apiname = request["apiname"].ToString(),
                    responsetime = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss"),
                    responsecode = "200",
                    data = listTransStatus
                });
            }
            catch (Exception ex)
            {
                jObject = JObject.FromObject(new
                {
                    apiname = request["apiname"].ToString(),
                    responsetime = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss"),
                    responsecode = "500"
                });
                SocketManager.threadWriteToFile.Enqueue(new ErrorLog("CMDGetData",
                    "Lỗi trong quá trình lấy dữ liệu " + ex.ToString()));
            }
            finally
            {
                if (rs.State != (int)ADODB.ObjectStateEnum.adStateClosed) rs.Close();
                // CloseDB runs whether the query succeeded or failed.
                DBUtils.CloseDB(ref cnn);
            }
            return jObject;
        }
    }
}
