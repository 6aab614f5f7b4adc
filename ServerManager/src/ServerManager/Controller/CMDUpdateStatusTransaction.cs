/*
 * Updates a portal voucher for a transaction and answers with a JSON result. It looks up a voucher
 * id cached in SocketManager.CCDPLXID under plxid plus licenseid. When the request qualifies, it
 * updates the voucher through WebUtility.ESC, then drops the cache entry and replies with
 * szErrCode "00". A rejected update or any exception ends in the outer catch as an "01" response.
 */
using Newtonsoft.Json.Linq;
using ServerManager.Models;
using System;

namespace ServerManager.Controller
{
    public class CMDUpdateStatusTransaction
    {
        public static JObject responseCMDUpdateStatusTransaction(JObject request)
        {
            JObject result = new JObject();

            try
            {
                string voucherid = "0";
                // The key is plxid followed directly by licenseid; voucherid stays "0" when
                // nothing is cached under it.
                if (SocketManager.CCDPLXID.ContainsKey(request.Property("plxid").Value.ToString() + request.Property("licenseid").Value.ToString()))
                {
                    BRITETORIdResponse ccd;
                    if (SocketManager.CCDPLXID.TryGetValue(request.Property("plxid").Value.ToString() + request.Property("licenseid").Value.ToString(), out ccd))
                        voucherid = ccd.voucherid;
                }

                bool isRejected = false;
                string szRejectCode = "";
                string szRejectMessage = "";
                string rptInfo = "";
                // Only plxidtype "2" or a cached voucher triggers the portal update; otherwise
                // isRejected stays false and the call succeeds with voucherid "0".
                if ((request.ContainsKey("plxidtype") && request.Property("plxidtype").Value.ToString() == "2") || (!string.IsNullOrEmpty(voucherid) && voucherid != "0"))
                {
                    ADODB.Connection conn = null;
                    ADODB.Recordset rsData = new ADODB.Recordset();
                    try
                    {
                        Common.Utilities.DBUtils.OpenDB(ref conn);
                        rsData.ActiveConnection = conn;

                        // Sets isRejected, the reject code and message, and rptInfo by ref; a
                        // non-numeric txnid makes long.Parse throw and the request fails with
                        // "01".
                        WebUtility.ESC.UpdatePortalVoucherWithAuthen(ref rsData
                            , ref isRejected
                            , ref szRejectCode
                            , ref szRejectMessage
                            , 1
                            , voucherid
                            , 0
                            , long.Parse(request.Property("txnid").Value.ToString())
                            , ref rptInfo
                            , SocketManager.dbConfig.COMCODE
                            , SocketManager.dbConfig.POSC
                            , SocketManager.dbConfig.POSID
                            , request.Property("plxid").Value.ToString()
                            , request.Property("licenseid").Value.ToString()
                            , false);

                        SocketManager.threadWriteToFile.Enqueue(new Common.Utilities.EventLog("CMDUpdateStatusTransaction", "UPDATE PORTAL VOUCHER: " + (isRejected ? "ERR" : "OK")));
                        SocketManager.threadWriteToFile.Enqueue(new Common.Utilities.EventLog("CMDUpdateStatusTransaction", "UPDATE PORTAL VOUCHER LOG: " + (!string.IsNullOrEmpty(rptInfo) ? rptInfo.Replace("<textarea>", "\n\r").Replace("</textarea>", "") : szRejectMessage)));

                    }
                    catch (Exception ex)
                    {
                        // Using ex.ToString() keeps the inner stack trace inside the message that
                        // the outer catch sends back.
                        throw new Exception(ex.ToString());
                    }
                    finally
                    {
                        // Closes the connection whether the update succeeded or threw, before the
                        // outer catch builds any response.
                        Common.Utilities.DBUtils.CloseDB(ref conn);
                    }
                }
                if (!isRejected)
                {
                    BRITETORIdResponse ccd;
                    // The entry is removed only on success, so after a rejection the cached
                    // voucher is still there for a retry.
                    SocketManager.CCDPLXID.TryRemove(request.Property("plxid").Value.ToString() + request.Property("licenseid").Value.ToString(), out ccd);
                    result = JObject.FromObject(new
                    {
                        apiname = request.Property("apiname").Value,
                        requestid = request.Property("requestid").Value,
                        respdatetime = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss.fff"),
                        szErrCode = "00",
                        szErrMsg = voucherid
                    });
                }
                else
                {
                    // A rejection is answered like any other error, with the reject message inside
                    // szErrMsg.
                    throw new Exception(szRejectMessage);
                }


            }
            catch (Exception ex)
            {
                // The error reply uses a fixed apiname and the full exception text rather than the
                // request's apiname.
                result = JObject.FromObject(new
                {
                    apiname = "egas_updatestatustransactionlog",
                    requestid = request.Property("requestid").Value,
                    respdatetime = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss.fff"),
                    szErrCode = "01",
                    szErrMsg = ex.ToString()
                });
                SocketManager.threadWriteToFile.Enqueue(new Common.Utilities.ErrorLog("CMDGetOTPRequest", "Lỗi xử lý: " + ex.ToString()));
            }
            return result;
        }
    }
}
