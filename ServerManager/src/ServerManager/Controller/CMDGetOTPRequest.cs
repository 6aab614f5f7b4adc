/*
 * Handles an OTP request. When plxidtype is "1", it gets a token from the authentication service,
 * asks the OTP service to send a code and maps that reply into the answer; any other plxidtype is
 * answered with success at once, echoing the request's plxid. Errors after parsing give szErrCode
 * "01" with the request's apiname and requestid, while a request that cannot be read as OTPReq
 * gets a fixed apiname and requestid "N/A".
 */
using Newtonsoft.Json.Linq;
using ServerManager.Models;
using System;

namespace ServerManager.Controller
{
    public class CMDGetOTPRequest
    {
        public static JObject responseCMDGetOTPRequest(JObject request)
        {
            JObject result = new JObject();
            try
            {
                // A JSON shape that does not convert to OTPReq throws to the outer catch, where no
                // request fields are available.
                OTPReq otpReq = request.ToObject<OTPReq>();
                try
                {
                    //CHECK PLXID
                    if (otpReq.plxidtype == "1")
                    {
                        string responseRQPLX = "";
                        string token = "";
                        string szErrMsg = "";
                        string url = SocketManager.ktmConfig.KTM_BRITETOR_URL_GET_TOKEN;
                        int timeout = SocketManager.ktmConfig.KTM_BRITETOR_TIMEOUT > 0 ? SocketManager.ktmConfig.KTM_BRITETOR_TIMEOUT : 3000;

                        // The token step is skipped when its URL or account is unset, but the OTP
                        // call still goes ahead with an empty token, so no Authorization header is
                        // sent.
                        if (!string.IsNullOrEmpty(url) && SocketManager.ktmConfig.KTM_BRITETOR_ACCOUNT != null)
                        {
                            SocketManager.threadWriteToFile.Enqueue(new Common.Utilities.EventLog("Call BRITETOR Authen " + url, "***"));
                            responseRQPLX = Common.Utilities.AjaxCall.webRequest(url, Newtonsoft.Json.JsonConvert.SerializeObject(SocketManager.ktmConfig.KTM_BRITETOR_ACCOUNT), "", "POST", "application/json", timeout, ref szErrMsg);
                            SocketManager.threadWriteToFile.Enqueue(new Common.Utilities.EventLog("Response BRITETOR Authen result: " + url, "***"));
                            if (szErrMsg == "")
                            {
                                // A reply without data.accessToken leaves the token empty instead
                                // of failing the request.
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
                                // Cleared because webRequest only writes errMsg on failure;
                                // without this, a successful OTP call would still see the token
                                // error and be treated as failed.
                                szErrMsg = "";
                            }
                        }

                        url = SocketManager.ktmConfig.KTM_BRITETOR_URL_GET_OTP;
                        var plxreq = Newtonsoft.Json.JsonConvert.SerializeObject(otpReq.ToObjectGetOTPPLX());

                        SocketManager.threadWriteToFile.Enqueue(new Common.Utilities.EventLog("CALL BRITETOR SEND OTP: " + url, plxreq));
                        responseRQPLX = Common.Utilities.AjaxCall.webRequest(url, plxreq, token, "POST", "application/json", timeout, ref szErrMsg);
                        if (szErrMsg == "")
                        {
                            SocketManager.threadWriteToFile.Enqueue(new Common.Utilities.EventLog("RESPONSE BRITETOR SEND OTP: " + url, responseRQPLX));
                            // A body that does not deserialize into OTPResBRITETOR throws into the
                            // inner catch.
                            OTPResBRITETOR britetorRS = Newtonsoft.Json.JsonConvert.DeserializeObject<OTPResBRITETOR>(responseRQPLX);
                            // Only status "1" counts as success, giving code "00" and a fixed
                            // message; any other status gives "01" with the service's message or a
                            // fixed failure text.
                            result = JObject.FromObject(new
                            {
                                apiname = otpReq.apiname,
                                requestid = otpReq.requestid,
                                respdatetime = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss.fff"),
                                plxid = britetorRS.britetorId,
                                plxidtype = otpReq.plxidtype,
                                pointtype = otpReq.pointtype,
                                szErrMsg = (britetorRS.status == "1" ? "Thành công!" : (britetorRS.message ?? "Thất bại!")),
                                szErrCode = (britetorRS.status == "1" ? "00" : "01"),
                                szOtpTimeout = britetorRS.otpTimeout
                            });
                        }
                        else
                        {
                            SocketManager.threadWriteToFile.Enqueue(new Common.Utilities.EventLog("RESPONSE BRITETOR SEND OTP: " + url, "API response error: " + szErrMsg));
                            // Rethrown so the inner catch builds the "01" answer with the
                            // request's identifiers.
                            throw new Exception(szErrMsg);
                        }
                    }
                    else
                    {
                        // No remote call is made for other plxidtype values, null included; the
                        // answer echoes plxid and reports success.
                        result = JObject.FromObject(new
                        {
                            apiname = otpReq.apiname,
                            requestid = otpReq.requestid,
                            respdatetime = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss.fff"),
                            plxid = otpReq.plxid,
                            plxidtype = otpReq.plxidtype,
                            pointtype = otpReq.pointtype,
                            szErrMsg = "Thành công!",
                            szErrCode = "00"
                        });
                    }
                }
                catch (Exception ex)
                {
                    // otpReq is still available here, so the error answer keeps apiname and
                    // requestid, but carries no plxid fields.
                    result = JObject.FromObject(new
                    {
                        apiname = otpReq.apiname,
                        requestid = otpReq.requestid,
                        respdatetime = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss.fff"),
                        szErrCode = "01",
                        szErrMsg = "Lỗi hệ thống: " + ex.Message
                    });
                    SocketManager.threadWriteToFile.Enqueue(new Common.Utilities.ErrorLog("CMDGetOTPRequest", "Lỗi xử lý: " + ex.ToString()));
                }

            }
            catch (Exception ex)
            {
                // Reached when the conversion at the top fails, so the identifiers are fixed
                // values.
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
}
