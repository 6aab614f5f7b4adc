/*
 * Routes a parsed JSON request to the handler chosen by its apiname and returns that handler's
 * JSON response. The name is lower-cased before matching, so "EGAS_PaymentRequest" and
 * "egas_paymentrequest" reach the same handler. The two work-period names share one handler and
 * differ only in the boolean passed. Unknown names get a Response with empty codes and no data.
 * Any exception, including a missing apiname, is logged and answered with responseCode "07".
 */
using Common.Model;
using Common.Utilities;
using Newtonsoft.Json.Linq;
using ServerManager.Controller;
using System;

namespace ServerManager.Utilities
{
    public class ExecuteCommand
    {
        public static JObject executeCommand(JObject request)
        {
            try
            {
                // GetValue(string) matches the property name exactly, so a request keyed "apiName"
                // yields null here. The resulting NullReferenceException ends in the "07" reply
                // that hints at the key's spelling.
                switch (request.GetValue("apiname").ToString().ToLower())
                {
                    case "britetor_getplxidrequest":
                        return CMDGetBRITETORIdRequest.responsePLXIDRequest(request);
                    case "egas_amountrequest":
                        return CMDAmountRequest.responseAmountRequest(request);
                    case "egas_activepumprequest":
                        return CMDActivePumpRequest.responseActivePumpRequest(request);
                    case "egas_pumpcompleterequest":
                        return CMDPumpCompleteRequest.responsePumpCompleteRequest(request, true);
                    case "pos_indpaymentrequest":
                        return CMDIndPaymentRequest.responseIndPaymentRequest(request);
                    case "egas_indpaymentresult":
                        return CMDIndPaymentResult.responseIndPaymentResult(request);
                    case "egas_verifyproductrequest":
                        return CMDVerifyProductRequest.responseVerifyProductRequest(request);
                    case "egas_paymentresult":
                        return CMDPaymentResult.responsePaymentResult(request);
                    case "egas_paymentrequest":
                        return CMDPaymentRequest.responsePaymentRequest(request);
                    case "egas_createinvoice":
                        return CMDCreateEInvoice.responseCreateEinvoice(request);
                    case "egas_taxinforequest":
                        return CMDTaxInfoRequest.responseTaxInfoRequest(request);
                    case "pos_gettransactionrequest":
                        // pos_gettransactionrequest and pos_closeworkperiodrequest reach the same
                        // method; true here and false below is the only difference.
                        return CMDCloseWorkPeriodRequest.responseCloseWorkPeriodRequestCmd(request, true);
                    case "pos_closeworkperiodrequest":
                        return CMDCloseWorkPeriodRequest.responseCloseWorkPeriodRequestCmd(request, false);
                    case "egas_getdata":
                        return CMDGetData.responseGetData(request);
                    case "egas_create_trans_by_txnid":
                        return CMDConfirmProductRequest.responseConfirmProductRequest(request);
                    case "egas_data_sync":
                        return CMDEgasDataSync.responseEgasDataSync(request);
                    case "checktransactionstatus":
                        return CMDCheckTransactionStatus.responseCMDCheckTransactionStatus(request);
                    case "britetor_getotprequest":
                        return CMDGetOTPRequest.responseCMDGetOTPRequest(request);
                    case "egas_verifyotprequest":
                        return CMDVerifyOTPRequest.responseCMDVerifyOTPRequest(request);
                    case "egas_updatestatustransactionlog":
                        return CMDUpdateStatusTransaction.responseCMDUpdateStatusTransaction(request);
                    case "egas_create_712":
                        return CMDCreate712.responseCreate712(request);
                    case "egas_createinvoice_feap":
                        return CMDCreateEInvoiceFEAP.responseCreateEinvoiceFEAP(request);
                    
                    // No log entry is written here; the empty commandCode and responseCode are
                    // what the caller gets for an unrecognized name.
                    default:
                        return JObject.FromObject(new Response
                        {
                            commandCode = "",
                            responseCode = "",
                            responseData = null
                        });
                }
            }
            catch (Exception ex)
            {
                SocketManager.threadWriteToFile.Enqueue(new ErrorLog("Exception on Execute: " + ex.ToString()));
                // responseData carries the stack trace and a hint about the apiname key, with
                // commandCode "N/A".
                return JObject.FromObject(new Response { commandCode = "N/A", responseCode = "07", responseData = new { error = ex.StackTrace, description = "Check apiname/ not apiName" } });
            }
        }
    }
}
