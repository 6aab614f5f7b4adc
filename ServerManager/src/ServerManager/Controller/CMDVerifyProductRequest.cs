/*
 * Verifies whether a fuel product request can be authorised and builds the JSON reply. It first
 * resolves the product, station POS and work shift ids from the database, then confirms that the
 * shift is open for the request date. If the shift is open, it tries credit checks in a fixed
 * order and stops at the first that passes: the ESC 412 check for debt customers, the 412 limit
 * check for direct customers, the E422 quantity check, and finally order credit. These checks
 * report the transaction id, amount, availability figures and error code back through ref
 * variables, and those values fill the response. The recordset and connection are always closed in
 * finally.
 */
using Common.Utilities;
using Newtonsoft.Json.Linq;
using ServerManager.Models;
using System;
using System.Linq;
using System.Numerics;

namespace ServerManager.Controller
{
    public partial class CMDVerifyProductRequest
    {
        public static JObject responseVerifyProductRequest(JObject request)
        {
            // Captured before any database work, so the start time stored for a successful txnId
            // is when the request arrived.
            DateTime startTime = DateTime.Now;
            var amountRequest = request.ToObject<AmountRequest>();
            var response = new JObject();
            ADODB.Connection db = null;
            // Created outside the try block so that finally can always check and close it. It
            // shares the connection opened below and is passed by ref into the check methods.
            var rsConfig = new ADODB.Recordset();
            try
            {
                DBUtils.OpenDB(ref db);
                rsConfig.ActiveConnection = db;

                long productId = 0;
                try
                {
                    // If the lookup fails or returns a non-numeric id, the exception is swallowed.
                    // amountRequest.productid then keeps whatever value came in the request,
                    // because the assignment runs only after a successful parse.
                    productId = Int64.Parse(VNPTAPI.Utilities.Utils.getIdByC("v_P", amountRequest.productcode, db));
                    amountRequest.productid = productId;
                }
                catch { }

                string PortalErrCode = "";
                // Starts as failure, so any path that does not explicitly pass a check reports
                // "02".
                string resultType = "02";
                // Dashes become slashes before parsing. reqDate is passed by ref, so DateTimeParse
                // may rewrite it, and it returns the date as a long.
                string reqDate = amountRequest.requestdate.Replace("-", "/");
                long reqDate_t = BOSL.localsetting.DateTimeParse(ref reqDate);
                long posId = 0;
                // Set only by the check methods through ref, so it stays 0 when none of them
                // assigns it.
                BigInteger txnId = 0;
                try
                {
                    posId = Int64.Parse(VNPTAPI.Utilities.Utils.getIdByC("POS", SocketManager.StationCode, db));
                }
                catch
                {
                    // An unknown or unparsable station code leaves posId at 0, and the checks
                    // still run with that value.
                    posId = 0;
                }

                string SO_HIEU_WSHIFT = "";
                SO_HIEU_WSHIFT = amountRequest.workperiodid;

                decimal amt = 0;
                decimal availableQuantityInMemory = 0;
                decimal availableOrderCreditInMemory = 0;
                decimal availableOrder412CreditInMemory = 0;
                decimal availableQuantityInDebit412 = 0;
                PLXIDInfo britetorIdInfo;
                string taxnumber = "";
                string plxidtype = "";
                string phone = "";
                // Customer details are read only for a cached plxid. Otherwise taxnumber,
                // plxidtype and phone are passed on as empty strings.
                if (!String.IsNullOrEmpty(amountRequest.plxid) && SocketManager.CCD_PLXID_INFO.ContainsKey(amountRequest.plxid))
                {
                    SocketManager.CCD_PLXID_INFO.TryGetValue(amountRequest.plxid, out britetorIdInfo);
                    taxnumber = britetorIdInfo.taxnumber;
                    plxidtype = britetorIdInfo.plxidtype;
                    phone = britetorIdInfo.phone;
                }
                string wshiftCode = "";
                if (!String.IsNullOrEmpty(SO_HIEU_WSHIFT))
                {
                    // Only the part before the first '-' is the shift code, so "A12-3" gives
                    // "A12". An empty workperiodid leaves the code empty, and that empty code is
                    // still looked up.
                    wshiftCode = SO_HIEU_WSHIFT.Split('-')[0];
                }
                string reasonWShift = "";
                string wShiftId = VNPTAPI.Utilities.Utils.getIdByC("WShift", wshiftCode, db);
                // When the shift is not open, the reply carries error 67 with the reason, and no
                // credit check runs.
                if (!VNPTAPI.ServiceEINVVNPT.WShiftIsOpening(wShiftId, rsConfig, reqDate_t, ref reasonWShift))
                {
                    resultType = "02";
                    PortalErrCode = string.Format("67|{0}", reasonWShift);
                }
                else
                {
                    bool isChecked = false;
                    // The same plxid is looked up twice with different flags, and a result above 0
                    // means a customer id was found. This flag gates the 412 and E422 checks,
                    // while the next flag gates the ESC check.
                    bool isTrucTiepKhacHang = (VNPTAPI.Utilities.Utils.getCustIdFromBritetorIdOrTax(amountRequest.plxid, rsConfig) > 0);
                    bool isCongNoKhacHang = (VNPTAPI.Utilities.Utils.getCustIdFromBritetorIdOrTax(amountRequest.plxid, rsConfig, false, true) > 0);
                    if (isCongNoKhacHang)
                    {
                        isChecked = checkCreditLimit412ESC(reqDate_t, "411", "T2011", posId, SO_HIEU_WSHIFT, amountRequest.plxid,
                            amountRequest.pumpid, amountRequest.productid, amountRequest.productcode, ref rsConfig, amountRequest.amount, amountRequest.quantity, ref txnId, ref amt,
                            ref PortalErrCode, ref availableQuantityInMemory, ref availableOrderCreditInMemory, ref availableOrder412CreditInMemory, ref availableQuantityInDebit412, amountRequest.resulttype,
                            amountRequest.licenseid, amountRequest.cardnumber, amountRequest.requestid, amountRequest.posid, amountRequest.storecode, SocketManager.dbConfig.POSC, SocketManager.dbConfig.COMCODE,
                            taxnumber, plxidtype, wShiftId
                            );
                    }
                    // When the ESC check fails with PortalErrCode=02-002-04, all later fallbacks
                    // are skipped and resultType stays "02".
                    if (isChecked)
                    {
                        resultType = "00";
                    }
                    else if (!PortalErrCode.Contains(@"PortalErrCode=02-002-04"))
                    {
                        if (isTrucTiepKhacHang)
                        {
                            isChecked = checkCreditLimit412(reqDate_t, "411", "T2011", posId, SO_HIEU_WSHIFT, amountRequest.plxid,
                                amountRequest.pumpid, amountRequest.productid, amountRequest.productcode, ref rsConfig, amountRequest.amount, amountRequest.quantity, ref txnId, ref amt,
                                ref PortalErrCode, ref availableQuantityInMemory, ref availableOrderCreditInMemory, ref availableOrder412CreditInMemory, ref availableQuantityInDebit412, amountRequest.resulttype,
                                amountRequest.licenseid, amountRequest.cardnumber, amountRequest.requestid, amountRequest.posid, amountRequest.storecode,
                                taxnumber, plxidtype, wShiftId
                                );
                        }
                        if (isChecked)
                        {
                            resultType = "00";
                        }
                        else
                        {
                            bool isCheckedResult422Into411 = false;
                            if (isTrucTiepKhacHang)
                            {
                                // E422 applies only to quantity-based requests. amt is set to the
                                // quantity first because checkCreditE422 takes no amt parameter.
                                if (amountRequest.quantity > 0)
                                {
                                    amt = amountRequest.quantity;
                                    isCheckedResult422Into411 = checkCreditE422(reqDate_t, posId, SO_HIEU_WSHIFT ,amountRequest.plxid,
                                        amountRequest.pumpid, amountRequest.productid, amountRequest.productcode, ref rsConfig, amountRequest.quantity, ref txnId,
                                        ref PortalErrCode, ref availableQuantityInMemory, ref availableOrderCreditInMemory, ref availableOrder412CreditInMemory, ref availableQuantityInDebit412, amountRequest.resulttype,
                                        amountRequest.licenseid, amountRequest.cardnumber, amountRequest.requestid, amountRequest.posid, amountRequest.storecode,
                                        taxnumber, plxidtype, wShiftId
                                        );
                                    if (isCheckedResult422Into411)
                                    {
                                        // Clears any error code left by the earlier failed 412
                                        // checks.
                                        PortalErrCode = "";
                                        resultType = "00";
                                    }
                                }
                            }
                            // This is the last resort. It runs whenever E422 did not pass,
                            // including for plxids that matched neither customer lookup.
                            if (!isCheckedResult422Into411)
                            {
                                if (checkOrderCredit(reqDate_t, "411", "T2011", posId, SO_HIEU_WSHIFT, amountRequest.plxid,
                                    amountRequest.pumpid, amountRequest.productid, amountRequest.productcode, ref rsConfig, amountRequest.amount, amountRequest.quantity, ref txnId, ref amt,
                                    ref PortalErrCode, ref availableQuantityInMemory, ref availableOrderCreditInMemory, ref availableOrder412CreditInMemory, ref availableQuantityInDebit412, amountRequest.resulttype,
                                    amountRequest.licenseid, amountRequest.cardnumber, amountRequest.requestid, amountRequest.posid, amountRequest.storecode, SocketManager.dbConfig.POSC, SocketManager.dbConfig.COMCODE,
                                    taxnumber, plxidtype, phone, wShiftId, amountRequest.price
                                ))
                                {
                                    // Clears any error code written by earlier failed checks, so a
                                    // pass reports no error.
                                    PortalErrCode = "";
                                    resultType = "00";
                                }
                                else
                                {
                                    resultType = "02";
                                }
                            }
                        }
                    }
                }

                if (resultType == "00")
                {
                    // Keyed by the txnId string. An existing entry for the same id is overwritten
                    // with this request's start time.
                    SocketManager.CCD_TXNID_STARTTIME.AddOrUpdate(txnId.ToString(), value => startTime, (key, value) => startTime);
                }
                // orderamount echoes the requested amount only when price equals
                // availableQuantityInDebit412 and the amount is positive. Otherwise it is
                // amt*price, for example 10 × 20000 = 200000. The two available figures are cast
                // to Int64, which drops their fractions, and the percentage is rounded to 3 places
                // away from zero, so 12.3455 becomes 12.346.
                response = JObject.FromObject(new
                {
                    apiname = amountRequest.apiname,
                    requestid = amountRequest.requestid,
                    responsedate = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss"),
                    resulttype = resultType,
                    portalerrcode = PortalErrCode,
                    txnid = txnId,
                    amount = amt,
                    orderamount = (amountRequest.price == availableQuantityInDebit412 && amountRequest.amount>0) ? amountRequest.amount: amt*amountRequest.price,
                    pumpid = amountRequest.pumpid,
                    availablequantity = (Int64)availableQuantityInDebit412,
                    availableamount = (Int64)availableOrderCreditInMemory,
                    availablepercentage = Math.Round(availableOrder412CreditInMemory,3,MidpointRounding.AwayFromZero),
                });
            }
            catch (Exception ex)
            {
                // The error reply has no txnid or amount fields. It carries an empty reserveid,
                // and the full exception text goes into portalerrcode.
                response = JObject.FromObject(new
                {
                    apiname = amountRequest.apiname,
                    requestid = amountRequest.requestid,
                    responsedate = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss"),
                    resulttype = "02",
                    portalerrcode = "Loi khi xac thuc || " + ex.ToString(),
                    reserveid = "",
                });
                // The same exception is also queued to the background file writer for logging.
                SocketManager.threadWriteToFile.Enqueue(new ErrorLog("CMDVerifyProductRequest", "Lỗi trong quá trình xác thực: " + ex.ToString()));
            }
            finally
            {
                // Only an open recordset is closed. It may still be closed if the connection
                // failed to open before it was used.
                if (rsConfig.State != (int)ADODB.ObjectStateEnum.adStateClosed)
                {
                    rsConfig.Close();
                }
                try
                {
                    // Failures while closing the connection are ignored, so the already built
                    // response is still returned.
                    DBUtils.CloseDB(ref db);
                }
                catch { }
            }
            return response;
        }
    }
}
