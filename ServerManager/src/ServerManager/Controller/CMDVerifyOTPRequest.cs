/*
 * Verifies an OTP and answers with a JSON object carrying szErrCode and szMsg. For plxidtype "1"
 * with a pumptrantype other than "4", it fetches an access token from the configured
 * authentication URL and posts the OTP to the configured verify URL. That service's statusCode is
 * then mapped to a local code. Every other request is checked against the database: a pipe-joined
 * field string ending in a decoded key is signed with a stored public key and passed with the
 * request fields to WebUtility.ESC.VerifyPIN. Processing errors become code "09", and a request
 * that cannot be read into OTPReq becomes code "01".
 */
using Newtonsoft.Json.Linq;
using ServerManager.Models;
using ServerManager.Utilities;
using System;
using System.Net;

namespace ServerManager.Controller
{
    public class CMDVerifyOTPRequest
    {
        /// <summary>
        /// Only the database path opens a connection; the remote path returns early with conn still
        /// null, so the finally leaves it alone.
        /// </summary>
        public static JObject responseCMDVerifyOTPRequest(JObject request)
        {
            JObject result = new JObject();
            OTPReq otpReq = null;
            string response = "";
            try
            {
                otpReq = request.ToObject<OTPReq>();
                response = "00";
                ADODB.Connection conn = null;
                try
                {
                    //Check thiet bị PLXID
                    if (otpReq.plxidtype == "1")//PLXID
                    {
                        // pumptrantype "4" falls through to the database path even for plxidtype
                        // "1"; a null pumptrantype throws here and is answered with "09".
                        if (otpReq.pumptrantype.ToString() != "4")
                        {
                            string responseRQPLX = "";
                            string token = "";
                            string szErrMsg = "";
                            string url = SocketManager.ktmConfig.KTM_BRITETOR_URL_GET_TOKEN;
                            // A configured timeout of 0 or less falls back to 3000.
                            int timeout = SocketManager.ktmConfig.KTM_BRITETOR_TIMEOUT > 0 ? SocketManager.ktmConfig.KTM_BRITETOR_TIMEOUT : 3000;

                            // Without both a URL and an account no token is requested, and the
                            // verify call goes out with an empty token.
                            if (!string.IsNullOrEmpty(url) && SocketManager.ktmConfig.KTM_BRITETOR_ACCOUNT != null)
                            {
                                SocketManager.threadWriteToFile.Enqueue(new Common.Utilities.EventLog("Call BRITETOR Authen " + url, "***"));
                                responseRQPLX = Common.Utilities.AjaxCall.webRequest(url, Newtonsoft.Json.JsonConvert.SerializeObject(SocketManager.ktmConfig.KTM_BRITETOR_ACCOUNT), "", "POST", "application/json", timeout, ref szErrMsg);
                                SocketManager.threadWriteToFile.Enqueue(new Common.Utilities.EventLog("Response BRITETOR Authen result: " + url, "***"));
                                if (szErrMsg == "")
                                {
                                    try
                                    {
                                        // A body without data.accessToken throws here; the empty
                                        // catch leaves token empty and the verify call still goes
                                        // ahead.
                                        token = ((JObject)(JObject.Parse(responseRQPLX))["data"]).SelectToken("accessToken").ToString();
                                    }
                                    catch
                                    {
                                    }
                                }
                                else
                                {
                                    SocketManager.threadWriteToFile.Enqueue(new Common.Utilities.ErrorLog("Response BRITETOR Authen szErrMsg: " + url, "API response error: " + szErrMsg));
                                    // Cleared because szErrMsg is passed again to the verify call,
                                    // whose outcome is judged by szErrMsg being empty.
                                    szErrMsg = "";
                                }
                            }

                            url = SocketManager.ktmConfig.KTM_BRITETOR_URL_VERIFY_OTP;
                            var plxreq = Newtonsoft.Json.JsonConvert.SerializeObject(otpReq.ToObjectVerifyOTPPLX());

                            SocketManager.threadWriteToFile.Enqueue(new Common.Utilities.EventLog("CALL BRITETOR VERIFY OTP: " + url, plxreq));
                            responseRQPLX = Common.Utilities.AjaxCall.webRequest(url, plxreq, token, "POST", "application/json", timeout, ref szErrMsg);
                            if (szErrMsg == "")
                            {
                                SocketManager.threadWriteToFile.Enqueue(new Common.Utilities.EventLog("RESPONSE BRITETOR VERIFY OTP: " + url, responseRQPLX));
                                OTPResBRITETOR britetorRS = Newtonsoft.Json.JsonConvert.DeserializeObject<OTPResBRITETOR>(responseRQPLX);
                                // Maps the service status to local codes: "1" becomes "00", "0"
                                // becomes "01", and any other value, e.g. "5", is passed through
                                // unchanged.
                                switch (britetorRS.statusCode)
                                {
                                    case "0":
                                        response = "01";
                                        break;
                                    case "1":
                                        response = "00";
                                        break;
                                    default:
                                        response = britetorRS.statusCode;
                                        break;
                                }
                                // A missing message falls back to a fixed success text even when
                                // the mapped code is not "00".
                                result = JObject.FromObject(new
                                {
                                    apiname = otpReq.apiname,
                                    requestid = otpReq.requestid,
                                    respdatetime = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss.fff"),
                                    szMsg = (britetorRS.message ?? "Thành công!"),
                                    szErrCode = response
                                });
                            }
                            else
                            {//Loi ket noi BRITETOR
                                SocketManager.threadWriteToFile.Enqueue(new Common.Utilities.EventLog("RESPONSE BRITETOR VERIFY OTP: " + url, "API response error: " + szErrMsg));
                                // A transport failure on the verify URL is reported with code "06"
                                // and a fixed message.
                                result = JObject.FromObject(new
                                {
                                    apiname = otpReq.apiname,
                                    requestid = otpReq.requestid,
                                    respdatetime = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss.fff"),
                                    szMsg = "Không kết nối PLXID!",
                                    szErrCode = "06"
                                });
                            }
                            return result;
                        }
                    }

                    // From here the OTP is checked against the database; resultEgas keeps its
                    // starting value "02" unless VerifyPIN sets it.
                    Common.Utilities.DBUtils.OpenDB(ref conn);
                    ADODB.Recordset rsData = new ADODB.Recordset();
                    rsData.ActiveConnection = conn;

                    //Set default response eGas
                    string resultEgas = "02";
                    string szOutMsg = "";
                    string szVerifyErrMsg = "";

                    // The stored key is decoded with BosBase.BUtils.AyDeCompress; if decoding
                    // throws, an empty key is used and signing still proceeds.
                    string sckey = WebUtility.ESC.readSysparamNotMdef(ref rsData, "KTM_PORTAL_SCKEY");
                    try
                    {
                        sckey = BosBase.BUtils.AyDeCompress(ref sckey);
                    }
                    catch
                    {
                        sckey = "";
                    }
                    string publicKey = WebUtility.ESC.readSysparamNotMdef(ref rsData, "KTM_PORTAL_PUBLKEY");

                    // The eleven fields are joined with "|" in this fixed order, so reordering or
                    // adding one changes the signed text; the key is the last part and is signed
                    // but never sent.
                    string signimgstr = string.Format("{0}|{1}|{2}|{3}|{4}|{5}|{6}|{7}|{8}|{9}|{10}"
                        , otpReq.requestid
                        , otpReq.requestdate
                        , otpReq.plxid
                        , otpReq.licenseID
                        , otpReq.pointtype
                        , SocketManager.dbConfig.POSC
                        , SocketManager.dbConfig.COMCODE
                        , otpReq.tid
                        , otpReq.txnid.ToString()
                        , otpReq.otpvalue
                        , sckey
                        );

                    // posid carries POSC and storecode carries COMCODE from dbConfig; txnid is
                    // sent as a string, matching its form in the signed text.
                    JObject request2 = JObject.FromObject(new
                    {
                        requestid = otpReq.requestid,
                        requestdate = otpReq.requestdate,
                        plxid = otpReq.plxid,
                        licenseID = otpReq.licenseID,
                        pointtype = otpReq.pointtype,
                        posid = SocketManager.dbConfig.POSC,
                        storecode = SocketManager.dbConfig.COMCODE,
                        tid = otpReq.tid,
                        txnid = otpReq.txnid.ToString(),
                        otpvalue = otpReq.otpvalue,
                        pumptrantype = otpReq.pumptrantype,
                        signature = Utils.EncryptRSASHA(signimgstr, publicKey)
                    });

                    // VerifyPIN fills resultEgas, szOutMsg and szVerifyErrMsg by ref; only
                    // szVerifyErrMsg is logged, while the reply carries resultEgas and szOutMsg.
                    WebUtility.ESC.VerifyPIN(ref rsData, ref request2, ref resultEgas, ref szOutMsg, ref szVerifyErrMsg);
                    SocketManager.threadWriteToFile.Enqueue(new Common.Utilities.EventLog("RESPONSE BRITETOR VERIFY PIN: ", szVerifyErrMsg));
                    result = JObject.FromObject(new
                    {
                        apiname = otpReq.apiname,
                        requestid = otpReq.requestid,
                        respdatetime = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss.fff"),
                        szMsg = (szOutMsg),
                        szErrCode = resultEgas
                    });
                }
                catch (Exception exx)
                {
                    // Any failure inside the inner try, including opening the database, is
                    // answered with code "09" and the exception message.
                    result = JObject.FromObject(new
                    {
                        apiname = otpReq.apiname,
                        requestid = otpReq.requestid,
                        respdatetime = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss.fff"),
                        szErrCode = "09",
                        szErrMsg = "Lỗi hệ thống: " + exx.Message
                    });
                    SocketManager.threadWriteToFile.Enqueue(new Common.Utilities.ErrorLog("Lỗi hệ thống (CMDVerifyOTPRequest)", "Lỗi xử lý: " + exx.ToString()));
                }
                finally
                {
                    // The null check covers the remote path and a failure before OpenDB assigned
                    // the connection.
                    if (conn != null)
                        Common.Utilities.DBUtils.CloseDB(ref conn);
                }
            }
            catch (Exception ex)
            {
                // Reached when the request cannot be converted to OTPReq, so the reply uses a
                // fixed apiname and requestid "N/A".
                result = JObject.FromObject(new
                {
                    apiname = "britetor_getotprequest",
                    requestid = "N/A",
                    respdatetime = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss.fff"),
                    szErrCode = "01",
                    szErrMsg = "Lỗi hệ thống: " + ex.Message
                });
                SocketManager.threadWriteToFile.Enqueue(new Common.Utilities.ErrorLog("Lỗi hệ thống (CMDVerifyOTPRequest)", "Lỗi xử lý: " + ex.ToString()));
            }
            return result;
        }
    }
}
