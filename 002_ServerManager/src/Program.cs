using Newtonsoft.Json.Linq;
using ServerManager.Models;
using ServerManager.Utilities;
using System;
using System.Net;

namespace ServerManager.Controller
{
    public class CMDVerifyOTPRequest
    {
        public static JObject responseCMDVerifyOTPRequest(JObject request)
        {
            JObject result = new JObject();
            OTPReq x = null;
            string response = "";
            try
            {
                x = request.ToObject<OTPReq>();
                response = "00";
                ADODB.Connection conn = null;
                try
                {
                    //Check thiet bị PLXID
                    if (x.plxidtype == "1")//PLXID
                    {
                        if (x.pumptrantype.ToString() != "4")
                        {
                            string responseRQPLX = "";
                            string token = "";
                            string szErrMsg = "";
                            string url = SocketManager.ktmConfig.KTM_BRITETOR_URL_GET_TOKEN;
                            int timeout = SocketManager.ktmConfig.KTM_BRITETOR_TIMEOUT > 0 ? SocketManager.ktmConfig.KTM_BRITETOR_TIMEOUT : 3000;

                            if (!string.IsNullOrEmpty(url) && SocketManager.ktmConfig.KTM_BRITETOR_ACCOUNT != null)
                            {
                                SocketManager.threadWriteToFile.Enqueue(new Common.Utilities.EventLog("Call BRITETOR Authen " + url, "***"));
                                responseRQPLX = Common.Utilities.AjaxCall.webRequest(url, Newtonsoft.Json.JsonConvert.SerializeObject(SocketManager.ktmConfig.KTM_BRITETOR_ACCOUNT), "", "POST", "application/json", timeout, ref szErrMsg);
                                SocketManager.threadWriteToFile.Enqueue(new Common.Utilities.EventLog("Response BRITETOR Authen result: " + url, "***"));
                                if (szErrMsg == "")
                                {
                                    try
                                    {
                                        token = ((JObject)(JObject.Parse(responseRQPLX))["data"]).SelectToken("accessToken").ToString();
                                    }
                                    catch
                                    {
                                    }
                                }
                                else
                                {
                                    SocketManager.threadWriteToFile.Enqueue(new Common.Utilities.ErrorLog("Response BRITETOR Authen szErrMsg: " + url, "API response error: " + szErrMsg));
                                    szErrMsg = "";
                                }
                            }

                            url = SocketManager.ktmConfig.KTM_BRITETOR_URL_VERIFY_OTP;
                            var plxreq = Newtonsoft.Json.JsonConvert.SerializeObject(x.ToObjectVerifyOTPPLX());

                            SocketManager.threadWriteToFile.Enqueue(new Common.Utilities.EventLog("CALL BRITETOR VERIFY OTP: " + url, plxreq));
                            responseRQPLX = Common.Utilities.AjaxCall.webRequest(url, plxreq, token, "POST", "application/json", timeout, ref szErrMsg);
                            if (szErrMsg == "")
                            {
                                SocketManager.threadWriteToFile.Enqueue(new Common.Utilities.EventLog("RESPONSE BRITETOR VERIFY OTP: " + url, responseRQPLX));
                                OTPResBRITETOR britetorRS = Newtonsoft.Json.JsonConvert.DeserializeObject<OTPResBRITETOR>(responseRQPLX);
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
                                result = JObject.FromObject(new
                                {
                                    apiname = x.apiname,
                                    requestid = x.requestid,
                                    respdatetime = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss.fff"),
                                    szMsg = (britetorRS.message ?? "Thành công!"),
                                    szErrCode = response
                                });
                            }
                            else
                            {//Loi ket noi BRITETOR
                                SocketManager.threadWriteToFile.Enqueue(new Common.Utilities.EventLog("RESPONSE BRITETOR VERIFY OTP: " + url, "API response error: " + szErrMsg));
                                result = JObject.FromObject(new
                                {
                                    apiname = x.apiname,
                                    requestid = x.requestid,
                                    respdatetime = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss.fff"),
                                    szMsg = "Không kết nối PLXID!",
                                    szErrCode = "06"
                                });
                            }
                            return result;
                        }
                    }

                    Common.Utilities.DBUtils.OpenDB(ref conn);
                    ADODB.Recordset rsData = new ADODB.Recordset();
                    rsData.ActiveConnection = conn;

                    //Set default response eGas
                    string resultEgas = "02";
                    string szOutMsg = "";
                    string szVerifyErrMsg = "";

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

                    string signimgstr = string.Format("{0}|{1}|{2}|{3}|{4}|{5}|{6}|{7}|{8}|{9}|{10}"
                        , x.requestid
                        , x.requestdate
                        , x.plxid
                        , x.licenseID
                        , x.pointtype
                        , SocketManager.dbConfig.POSC
                        , SocketManager.dbConfig.COMCODE
                        , x.tid
                        , x.txnid.ToString()
                        , x.otpvalue
                        , sckey
                        );

                    JObject request2 = JObject.FromObject(new
                    {
                        requestid = x.requestid,
                        requestdate = x.requestdate,
                        plxid = x.plxid,
                        licenseID = x.licenseID,
                        pointtype = x.pointtype,
                        posid = SocketManager.dbConfig.POSC,
                        storecode = SocketManager.dbConfig.COMCODE,
                        tid = x.tid,
                        txnid = x.txnid.ToString(),
                        otpvalue = x.otpvalue,
                        pumptrantype = x.pumptrantype,
                        signature = Utils.EncryptRSASHA(signimgstr, publicKey)
                    });

                    WebUtility.ESC.VerifyPIN(ref rsData, ref request2, ref resultEgas, ref szOutMsg, ref szVerifyErrMsg);
                    SocketManager.threadWriteToFile.Enqueue(new Common.Utilities.EventLog("RESPONSE BRITETOR VERIFY PIN: ", szVerifyErrMsg));
                    result = JObject.FromObject(new
                    {
                        apiname = x.apiname,
                        requestid = x.requestid,
                        respdatetime = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss.fff"),
                        szMsg = (szOutMsg),
                        szErrCode = resultEgas
                    });
                }
                catch (Exception exx)
                {
                    result = JObject.FromObject(new
                    {
                        apiname = x.apiname,
                        requestid = x.requestid,
                        respdatetime = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss.fff"),
                        szErrCode = "09",
                        szErrMsg = "Lỗi hệ thống: " + exx.Message
                    });
                    SocketManager.threadWriteToFile.Enqueue(new Common.Utilities.ErrorLog("Lỗi hệ thống (CMDVerifyOTPRequest)", "Lỗi xử lý: " + exx.ToString()));
                }
                finally
                {
                    if (conn != null)
                        Common.Utilities.DBUtils.CloseDB(ref conn);
                }
            }
            catch (Exception ex)
            {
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

    public class CMDUpdateStatusTransaction
    {
        public static JObject responseCMDUpdateStatusTransaction(JObject request)
        {
            JObject result = new JObject();

            try
            {
                string voucherid = "0";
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
                if ((request.ContainsKey("plxidtype") && request.Property("plxidtype").Value.ToString() == "2") || (!string.IsNullOrEmpty(voucherid) && voucherid != "0"))
                {
                    ADODB.Connection conn = null;
                    ADODB.Recordset rsData = new ADODB.Recordset();
                    try
                    {
                        Common.Utilities.DBUtils.OpenDB(ref conn);
                        rsData.ActiveConnection = conn;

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
                        throw new Exception(ex.ToString());
                    }
                    finally
                    {
                        Common.Utilities.DBUtils.CloseDB(ref conn);
                    }
                }
                if (!isRejected)
                {
                    BRITETORIdResponse ccd;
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
                    throw new Exception(szRejectMessage);
                }


            }
            catch (Exception ex)
            {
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


    public class CMDGetOTPRequest
    {
        public static JObject responseCMDGetOTPRequest(JObject request)
        {
            JObject result = new JObject();
            try
            {
                OTPReq x = request.ToObject<OTPReq>();
                try
                {
                    //CHECK PLXID
                    if (x.plxidtype == "1")
                    {
                        string responseRQPLX = "";
                        string token = "";
                        string szErrMsg = "";
                        string url = SocketManager.ktmConfig.KTM_BRITETOR_URL_GET_TOKEN;
                        int timeout = SocketManager.ktmConfig.KTM_BRITETOR_TIMEOUT > 0 ? SocketManager.ktmConfig.KTM_BRITETOR_TIMEOUT : 3000;

                        if (!string.IsNullOrEmpty(url) && SocketManager.ktmConfig.KTM_BRITETOR_ACCOUNT != null)
                        {
                            SocketManager.threadWriteToFile.Enqueue(new Common.Utilities.EventLog("Call BRITETOR Authen " + url, "***"));
                            responseRQPLX = Common.Utilities.AjaxCall.webRequest(url, Newtonsoft.Json.JsonConvert.SerializeObject(SocketManager.ktmConfig.KTM_BRITETOR_ACCOUNT), "", "POST", "application/json", timeout, ref szErrMsg);
                            SocketManager.threadWriteToFile.Enqueue(new Common.Utilities.EventLog("Response BRITETOR Authen result: " + url, "***"));
                            if (szErrMsg == "")
                            {
                                try
                                {
                                    token = ((JObject)(JObject.Parse(responseRQPLX))["data"]).SelectToken("accessToken").ToString();
                                }
                                catch
                                {
                                }
                            }
                            else
                            {
                                SocketManager.threadWriteToFile.Enqueue(new Common.Utilities.ErrorLog("Response BRITETOR Authen szErrMsg: " + url, "API response error: " + szErrMsg));
                                szErrMsg = "";
                            }
                        }

                        url = SocketManager.ktmConfig.KTM_BRITETOR_URL_GET_OTP;
                        var plxreq = Newtonsoft.Json.JsonConvert.SerializeObject(x.ToObjectGetOTPPLX());

                        SocketManager.threadWriteToFile.Enqueue(new Common.Utilities.EventLog("CALL BRITETOR SEND OTP: " + url, plxreq));
                        responseRQPLX = Common.Utilities.AjaxCall.webRequest(url, plxreq, token, "POST", "application/json", timeout, ref szErrMsg);
                        if (szErrMsg == "")
                        {
                            SocketManager.threadWriteToFile.Enqueue(new Common.Utilities.EventLog("RESPONSE BRITETOR SEND OTP: " + url, responseRQPLX));
                            OTPResBRITETOR britetorRS = Newtonsoft.Json.JsonConvert.DeserializeObject<OTPResBRITETOR>(responseRQPLX);
                            result = JObject.FromObject(new
                            {
                                apiname = x.apiname,
                                requestid = x.requestid,
                                respdatetime = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss.fff"),
                                plxid = britetorRS.britetorId,
                                plxidtype = x.plxidtype,
                                pointtype = x.pointtype,
                                szErrMsg = (britetorRS.status == "1" ? "Thành công!" : (britetorRS.message ?? "Thất bại!")),
                                szErrCode = (britetorRS.status == "1" ? "00" : "01"),
                                szOtpTimeout = britetorRS.otpTimeout
                            });
                        }
                        else
                        {
                            SocketManager.threadWriteToFile.Enqueue(new Common.Utilities.EventLog("RESPONSE BRITETOR SEND OTP: " + url, "API response error: " + szErrMsg));
                            throw new Exception(szErrMsg);
                        }
                    }
                    else
                    {
                        result = JObject.FromObject(new
                        {
                            apiname = x.apiname,
                            requestid = x.requestid,
                            respdatetime = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss.fff"),
                            plxid = x.plxid,
                            plxidtype = x.plxidtype,
                            pointtype = x.pointtype,
                            szErrMsg = "Thành công!",
                            szErrCode = "00"
                        });
                    }
                }
                catch (Exception ex)
                {
                    result = JObject.FromObject(new
                    {
                        apiname = x.apiname,
                        requestid = x.requestid,
                        respdatetime = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss.fff"),
                        szErrCode = "01",
                        szErrMsg = "Lỗi hệ thống: " + ex.Message
                    });
                    SocketManager.threadWriteToFile.Enqueue(new Common.Utilities.ErrorLog("CMDGetOTPRequest", "Lỗi xử lý: " + ex.ToString()));
                }

            }
            catch (Exception ex)
            {
                result = JObject.FromObject(new
                {
                    apiname = "britetor_getotprequest",
                    requestid = "N/A",
                    respdatetime = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss.fff"),
                    szErrCode = "01",
                    szErrMsg = "Lỗi hệ thống: " + ex.Message
                });
                SocketManager.threadWriteToFile.Enqueue(new Common.Utilities.ErrorLog("CMDGetOTPRequest", "Lỗi trong quá trình xử lý " + ex.ToString()));
            }
            return result;
        }
    }

    class CMDCheckTransactionStatus
    {
        public static JObject responseCMDCheckTransactionStatus(JObject request)
        {

            JObject result = null;

            try
            {
                string url = SocketManager.ktmConfig.KTM_HDB_URL_GET_TOKEN;
                int timeout = SocketManager.ktmConfig.KTM_BRITETOR_TIMEOUT > 0 ? SocketManager.ktmConfig.KTM_BRITETOR_TIMEOUT : 3000;
                SocketManager.threadWriteToFile.Enqueue(new Common.Utilities.EventLog("Call HDBank Authen " + url, "***"));
                string resultAx = WebUtility.WebServiceUtility.WebServiceRequest(WebUtility.WebServiceUtility.WebRequestMethods.POST, url, SocketManager.ktmConfig.KTM_HDB_ACCOUNT, WebUtility.WebServiceUtility.AuthenticationSchemes.AnonymousAuthentication, "", "", 60000);
                string szErrMsgAx = "";
                string tokenAx = "";
                SocketManager.threadWriteToFile.Enqueue(new Common.Utilities.EventLog("Response HDBank Authen result: " + url, "***"));
                tokenAx = ((JObject)(JObject.Parse(resultAx))).SelectToken("accessToken").ToString();

                if (request.ContainsKey("apiname"))
                {
                    request.Property("apiname").Remove();
                }

                string serverNameSign = "checksum";
                string serverNameSignValue = SocketManager.ktmConfig.KTM_HDB_URL_TRANS_STATUS_SECRET_KEY ?? "SECRET_KEY_PLACEHOLDER";
                WebUtility.SecurityUtility.GenerateChecksum(ref request, ref serverNameSign, ref serverNameSignValue, "|", true);

                var body = Newtonsoft.Json.JsonConvert.SerializeObject(request);

                url = SocketManager.ktmConfig.KTM_HDB_URL_TRANS_STATUS;
                SocketManager.threadWriteToFile.Enqueue(new Common.Utilities.EventLog("CheckTransactionStatus " + url + " - token: ***", ". Data: " + body));
                resultAx = Common.Utilities.AjaxCall.webRequest(url, body, tokenAx, "POST", "application/json", timeout, ref szErrMsgAx);

                SocketManager.threadWriteToFile.Enqueue(new Common.Utilities.EventLog("Response CheckTransactionStatus: " + url, resultAx));

                if (szErrMsgAx == "")
                {
                    result = Newtonsoft.Json.JsonConvert.DeserializeObject<JObject>(resultAx);
                }
                else
                {
                    SocketManager.threadWriteToFile.Enqueue(new Common.Utilities.ErrorLog("Response CheckTransactionStatus szErrMsg: " + url, "API response error: " + szErrMsgAx));
                    throw new Exception(szErrMsgAx);
                }
            }
            catch (Exception ex)
            {
                result = JObject.FromObject(new
                {
                    success = false,
                    messages = ex.Message
                });
            }

            try
            {
                result.Add("apiname", "checktransactionstatus");
            }
            catch
            {
            }
            return result;
        }
    }

    public class QueryStr
    {
        public long RecordID { get; set; }
        public string Table { get; set; }
        public string Query { get; set; }

    }
}
