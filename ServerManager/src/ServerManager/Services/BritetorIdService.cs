/*
 * Calls a remote Britetor HTTP API and records the results in Paylog through PaylogRepository.
 * Each outbound call first gets a bearer token from AuthBritetorService, then posts JSON through
 * AjaxCall.webRequest using the configured URL and timeout, logging the request and response to
 * the SocketManager write queue. InitPayment records the payment state.
 * SendSingleBritetorTransAndHandel sends one transaction record, takes the voucher point count
 * from the reply and splits the transaction's spent points into voucher and reward parts. It
 * updates Paylog and hands back PrEgas lists tagged for each part. Outcomes are reported through
 * bool returns, with exceptions inside the main bodies caught and logged.
 */
using System;
using System.Collections.Generic;
using Common.Utilities;
using Newtonsoft.Json;
using ServerManager.Models;
using ServerManager.Repositories;
using WebUtility;
using VNPTAPI.Model;
using System.Linq;

namespace ServerManager.Services
{
    /// <summary>
    /// Stateless; reads its URLs, timeout and account from SocketManager.ktmConfig on every call.
    /// </summary>
    public class BritetorIdService
    {
        /// <summary>
        /// Returns true only when a token is obtained, the payment is non-null, the reply is valid
        /// JSON, the transport reported no error and StatusCode is "1". Paylog then gets PayState
        /// "00" with DestAcc, filtered by paymentType. Any other reply writes "-1" on all rows of
        /// the Txnid with no type filter. When the token request fails nothing is written and the
        /// response stays null.
        /// </summary>
        public static bool InitPayment(BritetorPayment britetorPayment, out BritetorPaymentResponse britetorPaymentResponse, string paymentType = "")
        {
            britetorPaymentResponse = null;
            try
            {
                string token;
                if (AuthBritetorService(out token) && britetorPayment != null)
                {
                    //client endpoint
                    string URL = SocketManager.ktmConfig.KTM_BRITETOR_URL_INITPAYMENT;
                    // A configured timeout of 0 means unset and falls back to the default.
                    int iTimeout = (SocketManager.ktmConfig.KTM_BRITETOR_TIMEOUT != 0) ? SocketManager.ktmConfig.KTM_BRITETOR_TIMEOUT : 4000;// 4s
                    string szErrMsg = "";
                    SocketManager.threadWriteToFile.Enqueue(new EventLog("Call BritetorService InitPayment: " + URL, JsonConvert.SerializeObject(britetorPayment)));
                    string result = AjaxCall.webRequest(URL, JsonConvert.SerializeObject(britetorPayment), token, "POST", "application/json", iTimeout, ref szErrMsg);
                    SocketManager.threadWriteToFile.Enqueue(new EventLog("Response BritetorService InitPayment: " + URL, result));

                    if (WebServiceUtility.IsValidJson(ref result) && szErrMsg == "")
                    {
                        britetorPaymentResponse = JsonConvert.DeserializeObject<BritetorPaymentResponse>(result);
                        // The deserialized response is already assigned to the out parameter, so a
                        // caller also sees a rejected response, not only an accepted one.
                        if (britetorPaymentResponse != null && britetorPaymentResponse.StatusCode == "1")
                        {
                            PaylogRepository.UpdatePayState("00", britetorPayment.TxnId, britetorPaymentResponse, paymentType);
                            return true;
                        }
                        else
                            PaylogRepository.UpdatePayState("-1", britetorPayment.TxnId, "");
                    }
                    else
                    {
                        PaylogRepository.UpdatePayState("-1", britetorPayment.TxnId, "");
                        SocketManager.threadWriteToFile.Enqueue(new ErrorLog("Response BRITETOR Authen szErrMsg: " + URL, "API response error: " + szErrMsg));
                    }
                }
            }
            catch (Exception ex)
            {
                SocketManager.threadWriteToFile.Enqueue(new EventLog("Error InitPayment: ", ex.Message));
            }
            return false;
        }

        /// <summary>
        /// Posts the serialized account with no token and returns true only when the transport
        /// reported no error and the reply contains data.accessToken. It is skipped entirely when
        /// the URL is empty or no account is configured.
        /// </summary>
        public static bool AuthBritetorService(out string token)
        {
            token = "";
            string URL = "";
            string result = "";
            string szErrMsg = "";
            int iTimeout = (SocketManager.ktmConfig.KTM_BRITETOR_TIMEOUT != 0) ? SocketManager.ktmConfig.KTM_BRITETOR_TIMEOUT : 4000;// 4s
            URL = SocketManager.ktmConfig.KTM_BRITETOR_URL_GET_TOKEN;
            if (!string.IsNullOrEmpty(URL) && SocketManager.ktmConfig.KTM_BRITETOR_ACCOUNT != null)
            {
                //client endpoint
                SocketManager.threadWriteToFile.Enqueue(new EventLog("Call BritetorService Authen " + URL, ""));
                result = AjaxCall.webRequest(URL, JsonConvert.SerializeObject(SocketManager.ktmConfig.KTM_BRITETOR_ACCOUNT), "", "POST", "application/json", iTimeout, ref szErrMsg);
                SocketManager.threadWriteToFile.Enqueue(new EventLog("Response BritetorService Authen: " + URL, szErrMsg == "" ? "OK" : szErrMsg));

                if (szErrMsg == "")
                {
                    try
                    {
                        var jsonAuthen = Newtonsoft.Json.Linq.JObject.Parse(result);
                        // A missing data or accessToken node makes this line throw, and the empty
                        // catch turns that into a false return with token left empty.
                        token = jsonAuthen["data"].SelectToken("accessToken").ToString();
                        return true;
                    }
                    catch { }
                }
                else
                {
                    SocketManager.threadWriteToFile.Enqueue(new ErrorLog("Response EgasService Authen szErrMsg: " + URL, "API response error: " + szErrMsg));
                    szErrMsg = "";
                }
            }
            return false;
        }
        /// <summary>
        /// Sends the record, then decides how the spent points are booked. A send failure writes
        /// status "-2" with "code : msg". When PointSpent is 0 or less, only status "1" is written.
        /// In both cases the two out lists stay null.
        /// </summary>
        public static bool SendSingleBritetorTransAndHandel(BritetorTransRecord britetorTransData, List<PrEgas> lstPrEgasPOINT, out List<PrEgas> lstVoucherPoint, out List<PrEgas> lstRewardPoint)
        {
            lstVoucherPoint = null;
            lstRewardPoint = null;
            try
            {
                string sTxnId = britetorTransData.TxnId;
                string code = "";
                string msg = "";
                long voucherPoint = 0;

                if (!SendSingleBritetorTrans(britetorTransData, ref code, ref msg, ref voucherPoint))
                {
                    string reasonCode = $"{code} : {msg}";
                    PaylogRepository.UpdateSendBritetorState("-2", reasonCode, sTxnId);
                    return false;
                }
                else
                {
                    long totalPoint = britetorTransData.PointSpent;
                    if (totalPoint <= 0)
                    {
                        PaylogRepository.UpdateSendBritetorState("1", "", sTxnId);
                        return true;
                    }
                    
                    // Clamps the server's voucher count to 0..PointSpent. With 100 spent, a reply
                    // of 30 gives voucher 30 and reward 70, 150 gives 100 and 0, and -5 gives 0
                    // and 100. Because the two parts sum to a positive total, exactly one of the
                    // three branches below runs.
                    voucherPoint = Math.Min(totalPoint, Math.Max(voucherPoint, 0));
                    long rewardPoint = totalPoint - voucherPoint;

                    if (voucherPoint > 0 && rewardPoint == 0)
                    {
                        // The caller's own list is returned and its items are retagged in place,
                        // so lstPrEgasPOINT also shows tranType "8" afterwards.
                        lstVoucherPoint = lstPrEgasPOINT;
                        lstVoucherPoint.ForEach(x => { x.tranType = "8"; x.PayMethod = 8; });
                        PaylogRepository.UpdateSendBritetorStateAndPointType("1", "", "416", sTxnId, "8");  //Thang diem la hinh thuc thanh toan
                    }
                    else if (voucherPoint == 0 && rewardPoint > 0)
                    {
                        lstRewardPoint = lstPrEgasPOINT;
                        PaylogRepository.UpdateSendBritetorStateAndPointType("1", "", "701", sTxnId, "");  //Tich diem 
                    }
                    else if (voucherPoint > 0 && rewardPoint > 0)
                    {
                        // Both parts are positive, so the single row is split into a voucher row
                        // and a reward row.
                        HandleMixedSourceTransaction(sTxnId, voucherPoint, rewardPoint, lstPrEgasPOINT, ref lstVoucherPoint, ref lstRewardPoint);
                    }

                    return true;
                }
            }
            catch (Exception ex)
            {
                SocketManager.threadWriteToFile.Enqueue(new EventLog("SendSingleBritetorTransAndHandel ", ex.Message));
                return false;
            }
        }

        /// <summary>
        /// Builds one voucher item and one reward item from the first point item and splits the
        /// Paylog row to match. An empty list leaves both ref lists unchanged, but Paylog is still
        /// split with zero quantities.
        /// </summary>
        private static void HandleMixedSourceTransaction(
            string txnId,
            decimal voucherPoint,
            decimal rewardPoint,
            List<PrEgas> lstPrEgasPOINT,
            ref List<PrEgas> lstVoucherPoint,
            ref List<PrEgas> lstRewardPoint)
        {
            decimal unitPrice = 0, voucherQty = 0, rewardQty = 0;

            if (lstPrEgasPOINT.Count > 0)
            {
                unitPrice = lstPrEgasPOINT[0].donGia;
                if (unitPrice > 0)
                {
                    // Quantities come from the first item's unit price, rounded to 3 places. The
                    // reward quantity is the rounded total less the voucher quantity, so the two
                    // add up to the rounded total. With price 23000, voucher 10000 and reward
                    // 5000: voucherQty is 0.435, the total 0.652, and rewardQty 0.217. A unit
                    // price of 0 or less leaves both quantities at 0.
                    voucherQty = Math.Round(voucherPoint / unitPrice, 3, MidpointRounding.AwayFromZero);
                    rewardQty = Math.Round(((voucherPoint + rewardPoint) / unitPrice), 3, MidpointRounding.AwayFromZero) - voucherQty;
                }

                var prEgasSource = lstPrEgasPOINT.FirstOrDefault();
                // The JSON round trip gives each item its own copy, independent of the source and
                // of each other; only members that Json.NET serializes are carried over.
                var voucherItem = JsonConvert.DeserializeObject<PrEgas>(JsonConvert.SerializeObject(prEgasSource));
                voucherItem.dispamt = voucherPoint;
                voucherItem.soluong = voucherQty;
                voucherItem.tranType = "8";
                voucherItem.PayMethod = 8;
                lstVoucherPoint = new List<PrEgas> { voucherItem };

                // The reward copy keeps the source's tranType and PayMethod; only the voucher copy
                // is retagged to 8.
                var rewardItem = JsonConvert.DeserializeObject<PrEgas>(JsonConvert.SerializeObject(prEgasSource));
                rewardItem.dispamt = rewardPoint;
                rewardItem.soluong = rewardQty;
                lstRewardPoint = new List<PrEgas> { rewardItem };
            }

            PaylogRepository.UpdateSendBritetorStateAndClonePointType(
                "1",
                "",
                voucherPoint,
                voucherQty,
                rewardPoint,
                rewardQty,
                txnId
            );
        }

        /// <summary>
        /// Returns true only when both the top-level StatusCode and the first Data entry's
        /// StatusCode are "1"; voucherPoint then takes that entry's VoucherPoint, with null read as
        /// 0. When the token request fails or the reply is not valid JSON, code and msg are left as
        /// passed in. The caller passes empty strings, so the stored reason becomes " : ".
        /// </summary>
        public static bool SendSingleBritetorTrans(BritetorTransRecord britetorTransData, ref string code, ref string msg, ref long voucherPoint)
        {
            try
            {
                string token;
                if (AuthBritetorService(out token) && britetorTransData != null)
                {
                    string sTxnId = britetorTransData.TxnId;

                    // Wraps the single record with a fresh GUID request id and the local time in
                    // dd-MM-yyyy HH:mm:ss.
                    var britetorTransRequest = new BritetorTransRequest
                    {
                        RequestId = Guid.NewGuid().ToString(),
                        RequestDate = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss"),
                        Data = new List<BritetorTransRecord>() { britetorTransData }
                    };

                    //client endpoint
                    string URL = SocketManager.ktmConfig.KTM_BRITETOR_URL_TRANS_RECORD;
                    int iTimeout = (SocketManager.ktmConfig.KTM_BRITETOR_TIMEOUT != 0) ? SocketManager.ktmConfig.KTM_BRITETOR_TIMEOUT : 4000;// 4s
                    string szErrMsg = "";
                    SocketManager.threadWriteToFile.Enqueue(new EventLog("Call BritetorService SendSingleBritetorTrans " + URL, JsonConvert.SerializeObject(britetorTransRequest)));
                    string result = AjaxCall.webRequest(URL, JsonConvert.SerializeObject(britetorTransRequest), token, "POST", "application/json", iTimeout, ref szErrMsg);
                    SocketManager.threadWriteToFile.Enqueue(new EventLog("Response BritetorService SendSingleBritetorTrans: " + URL, result));

                    if (WebServiceUtility.IsValidJson(ref result))
                    {
                        BritetorTransResponse britetorTransResponse = JsonConvert.DeserializeObject<BritetorTransResponse>(result);
                        if (britetorTransResponse != null && britetorTransResponse.StatusCode == "1" && 
                            britetorTransResponse.Data?.Count > 0 && britetorTransResponse.Data?[0].StatusCode == "1")
                        {
                            voucherPoint = britetorTransResponse.Data[0].TxInfo.VoucherPoint ?? 0;
                            code = "1";
                            msg = "";
                            return true;
                        }
                        else
                        {
                            // A rejected reply reports the first entry's status and message, using
                            // "Unknown" and "No message" when there is no entry.
                            code = britetorTransResponse?.Data?.FirstOrDefault()?.StatusCode.ToString() ?? "Unknown";
                            msg = britetorTransResponse?.Data?.FirstOrDefault()?.Message ?? "No message";
                            return false;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // On an exception only msg is replaced; code keeps its incoming value.
                msg = ex.Message;
                SocketManager.threadWriteToFile.Enqueue(new EventLog("Error SendSingleBritetorTrans: ", ex.Message));
            }
            return false;
        }
        /// <summary>
        /// Sends the same request as SendSingleBritetorTrans but writes Paylog itself: status "1"
        /// when both status codes are "1", otherwise "-2" with "status : message". Nothing is
        /// written when the token request fails or the reply is not valid JSON.
        /// </summary>
        public static bool SendSingleBritetorTrans_Old(BritetorTransRecord britetorTransData)
        {
            try
            {
                string token;
                if (AuthBritetorService(out token) && britetorTransData != null)
                {
                    string sTxnId = britetorTransData.TxnId;

                    var britetorTransRequest = new BritetorTransRequest
                    {
                        RequestId = Guid.NewGuid().ToString(),
                        RequestDate = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss"),
                        Data = new List<BritetorTransRecord>() { britetorTransData }
                    };

                    //client endpoint
                    string URL = SocketManager.ktmConfig.KTM_BRITETOR_URL_TRANS_RECORD;
                    int iTimeout = (SocketManager.ktmConfig.KTM_BRITETOR_TIMEOUT != 0) ? SocketManager.ktmConfig.KTM_BRITETOR_TIMEOUT : 4000;// 4s
                    string szErrMsg = "";
                    SocketManager.threadWriteToFile.Enqueue(new EventLog("Call BritetorService SendSingleBritetorTrans " + URL, JsonConvert.SerializeObject(britetorTransRequest)));
                    string result = AjaxCall.webRequest(URL, JsonConvert.SerializeObject(britetorTransRequest), token, "POST", "application/json", iTimeout, ref szErrMsg);
                    SocketManager.threadWriteToFile.Enqueue(new EventLog("Response BritetorService SendSingleBritetorTrans: " + URL, result));

                    if (WebServiceUtility.IsValidJson(ref result))
                    {
                        var britetorTransResponse = JsonConvert.DeserializeObject<BritetorTransResponse>(result);
                        if (britetorTransResponse != null && britetorTransResponse.StatusCode == "1")
                        {
                            if (britetorTransResponse.Data?.FirstOrDefault()?.StatusCode == "1")
                            {
                                if(britetorTransResponse.Data != null && britetorTransResponse.Data.Count > 0)
                                {
                                    var point = britetorTransResponse.Data[0]?.TxInfo?.VoucherPoint;
                                }
                                
                                PaylogRepository.UpdateSendBritetorState("1", "", sTxnId);
                                return true;
                            }
                        }

                        string reasonCode = $"{britetorTransResponse?.Data?.FirstOrDefault()?.StatusCode} : {britetorTransResponse?.Data?.FirstOrDefault()?.Message}";
                        PaylogRepository.UpdateSendBritetorState("-2", reasonCode, sTxnId);
                    }
                }
            }
            catch (Exception ex)
            {
                SocketManager.threadWriteToFile.Enqueue(new EventLog("Error SendSingleBritetorTrans: ", ex.Message));
            }
            return false;
        }
    }
}
