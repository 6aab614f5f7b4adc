/*
 * Builds electronic invoices for one fuel transaction. It reads the paid rows for the transaction
 * that have no invoice yet from the Agas database, turns each row into a PrEgas item, and splits
 * the items into two groups: pay method "9" items, sent as document type 701, and all other items,
 * sent as type 416. Each group goes either to ServiceEINVVNPT.createAllVNPT or to
 * Utils.CallEgasCreateTransaction, depending on serverConfig.createTransactionYourSelf. A
 * pipe-separated reply either writes voucher data back to PayLog or records the items through
 * UpdateSaleLogPrepare. One connection reads the rows and a second does lookups and writes, and
 * both are closed in finally blocks.
 */
using ADODB;
using Common;
using Common.Utilities;
using Newtonsoft.Json.Linq;
using ServerManager.Models;
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.CompilerServices;
using VNPTAPI;
using VNPTAPI.Model;
using VNPTAPI.Utilities;

namespace ServerManager.Controller
{
    public partial class CMDCreateEInvoice
    {
        /// <summary>
        /// Returns the success object only from inside the inner try. Every other outcome passes
        /// through one of three nested catch blocks, which set error, and then reaches the final
        /// return.
        /// </summary>
        public static JObject responseCreateEinvoice(JObject request)
        {
            JObject error = null;
            try
            {
                // A request that cannot be mapped to AmountRequest throws here and is reported by
                // the outermost catch, which has no requestid to echo back.
                var f = request.ToObject<AmountRequest>();
                // conn2 is declared at this level so that the finally block of the middle try can
                // close it as well.
                ADODB.Connection conn = null, conn2 = null;
                var rs = new ADODB.Recordset();
                // A failure to open the database also goes to the outermost catch. No statement
                // that needs f or conn has run by then.
                Common.Utilities.DBUtils.OpenDBAgas(ref conn);
                rs.ActiveConnection = conn;
                try
                {
                    // The txnid is parsed as a decimal and printed with the invariant culture, so
                    // only numeric text reaches the query. A value such as "abc" throws
                    // FormatException and ends in the middle catch with resultcode "02".
                    var txnIdValue = decimal.Parse(f.txnid.ToString()).ToString(System.Globalization.CultureInfo.InvariantCulture);
                    // Joins PumpLog to PayLog and to the UnitLog row with Flag = 1, keeping only
                    // payments in state '00' whose EINV is null. A transaction that already has an
                    // invoice therefore yields no rows. The grouping sums PAYAmt, RemainingAmount
                    // and CalAmt and takes the earliest PayResDate. Point is the summed
                    // RemainingAmount when var2 is null, and i2 otherwise.
                    rs.Open($@"SELECT P.I prdId, COALESCE(Pa.ProductId, Pu.ProductI) prdC, COALESCE(Pa.POSId, Pu.POS) posId, 
		                        COALESCE(Uni.WsCode, Pa.WSId) wshiftId, PayPrice, Pu.SalePrice, sum(PAYAmt) amount, CardHolderName, Min(PayResDate) PayResDate, Pa.T, cmdAmt, cmdQty, cmdTime, retAmt, retQty, 
		                        Pa.PumpTranType, Pa.PAYRefNo, Pa.CustCode, Pa.licenseid, case when var2 is null then SUM(Coalesce(RemainingAmount,0)) else Pa.i2 end Point, Sum(COALESCE(Pa.RemainingAmount,0)) RemainingAmount,
		                        Pa.PAYRequestId, Max(PAYReqDate) PAYReqDate, sum(COALESCE(Pa.CalAmt, Pa.PAYAmt)) CalAmt, Pa.sendBRITETORStatus, Pa.AprovalCode, Pa.PAYState, Pa.PAYInfo, Pa.BankCode, Pa.EntryMode, Pa.WSId posworkperiod, 
                        Pa.invoicenumber, Pa.i1 VoucherState, Pa.i2 VoucherPoint, Pa.var2 VoucherID, Pa.MerchantId, Pa.TerminalId, Pa.PayType, Pa.CardNumber, 
                        Uni.AYDate, COALESCE(Uni.StartTime, Uni.AyDate) StartTime, COALESCE(Uni.WsCode, '') WsCode, Uni.PumpIdEgas2, Uni.I LogId, Pa.ManualStatus, Pa.PLXIDType, Pa.TaxNumber, Pa.ClientId, Pa.var3
                        FROM PumpLog Pu left join PayLog Pa on Pu.I = Pa.TxnId 
                        Inner Join UnitLog Uni On Uni.txnid = Pa.TxnId And Uni.Flag = 1
                        Left Join P On P.C = COALESCE(Pa.ProductId, Pu.ProductI)
                        Where Pa.TxnID = {txnIdValue}
		                And PAYState = '00' and EINV is null
		                GROUP BY P.I, COALESCE(Pa.ProductId, Pu.ProductI), COALESCE(Pa.POSId, Pu.POS), COALESCE(Uni.WsCode, Pa.WSId),
		                PayPrice, Pu.SalePrice, Pu.PumpTranType, T, CardHolderName, Pa.T, cmdAmt, cmdQty, cmdTime, retAmt, retQty, Pa.PumpTranType, Pa.PAYRefNo, CustCode, Pa.licenseid,
		                Pa.PAYRequestId, Pa.sendBRITETORStatus, Pa.AprovalCode, Pa.PAYState, Pa.PAYInfo, Pa.BankCode, Pa.EntryMode, Pa.WSId, Pa.invoicenumber, 
                        Pa.i1, Pa.i2 , Pa.var2, Pa.MerchantId, Pa.TerminalId, Pa.PayType, Pa.CardNumber, Uni.AYDate, COALESCE(Uni.StartTime, Uni.AyDate), COALESCE(Uni.WsCode, ''), Uni.PumpIdEgas2, Uni.I, Pa.ManualStatus, Pa.PLXIDType, Pa.TaxNumber, Pa.ClientId, var3");
                    // The first list holds the items for document type 416. The second holds the
                    // pay method "9" items, which are sent as type 701.
                    var lstPrEgasTotal = new List<PrEgas>(); var lstPrEgasTotalT = new List<PrEgas>();
                    string ws = ""; long time = 0; string licenseId = "", paymentRefNo = "", custcode = "", payMethod = "";
                    // statusCode starts at "00", and each failure branch sets it to "02".
                    // codeBType becomes "701" before the second submission, so the sale log writes
                    // for that group use 701.
                    string statusCode = "00", codeTransType = "T2011", codeBType = "416",
                        paymentReqId = "", taxNumberOfcustomer = "", customerId = "";
                    bool hasOklgIn = false; int vehicleType = 0;
                    if (!rs.EOF)
                    {
                        var prdId = ""; decimal payPrice = 0, payAmount = 0, payRetQty = 0;
                        // Header values come from the first row only and are read before the loop.
                        // Later rows do not change them.
                        ws = rs.Fields["wshiftId"].Value is DBNull ? "" : rs.Fields["wshiftId"].Value.ToString();
                        time = rs.Fields["StartTime"].Value is DBNull ? 0 : long.Parse(rs.Fields["StartTime"].Value.ToString()); paymentRefNo = rs.Fields["PAYRefNo"].Value is DBNull ? "" : rs.Fields["PAYRefNo"].Value.ToString();
                        // A licenseid in the request wins over the stored one. The stored value is
                        // used only when the request's value is null or empty.
                        custcode = rs.Fields["CustCode"].Value is DBNull ? "" : rs.Fields["CustCode"].Value.ToString(); licenseId = string.IsNullOrEmpty(f.licenseid) ? (rs.Fields["licenseid"].Value is DBNull ? "" : rs.Fields["licenseid"].Value.ToString()) : f.licenseid;
                        // paymentReqId and taxNumberOfcustomer drive the 701 tax-number check
                        // further down, and customerId is passed to every submission and sale log
                        // write.
                        paymentReqId = Utils.StrNull(rs.Fields["PLXIDType"].Value); taxNumberOfcustomer = Utils.StrNull(rs.Fields["TaxNumber"].Value); customerId = Utils.StrNull(rs.Fields["var3"].Value);
                        while (!rs.EOF)
                        {
                            prdId = Utils.StrNull(rs.Fields["prdId"].Value);
                            payPrice = rs.Fields["PayPrice"].Value is DBNull ? 0 : decimal.Parse(rs.Fields["PayPrice"].Value.ToString());
                            payRetQty = rs.Fields["retQty"].Value is DBNull ? 0 : decimal.Parse(rs.Fields["retQty"].Value.ToString());
                            // The dispensed amount is treated as different when PumpTranType is
                            // "2" and cmdAmt is not equal to retAmt.
                            bool retAmtDiffers = rs.Fields["PumpTranType"].Value.ToString() == "2" && decimal.Parse(rs.Fields["cmdAmt"].Value.ToString()) != decimal.Parse(rs.Fields["retAmt"].Value.ToString());
                            // When the amounts differ and the PayPrice and SalePrice field values
                            // compare unequal, the amount is retQty × PayPrice rounded away from
                            // zero: 2.345 × 21450 = 50300.25 gives 50300. When only the amounts
                            // differ, retAmt is rounded instead. When they match, the grouped sum
                            // is used, and a null sum becomes 0.
                            payAmount = retAmtDiffers ? (rs.Fields["PayPrice"].Value != rs.Fields["SalePrice"].Value) ? Math.Round(payRetQty * decimal.Parse(rs.Fields["PayPrice"].Value.ToString()), MidpointRounding.AwayFromZero)
                                : Math.Round(decimal.Parse(rs.Fields["retAmt"].Value.ToString()), MidpointRounding.AwayFromZero)
                                : rs.Fields["amount"].Value is DBNull ? 0 : decimal.Parse(rs.Fields["amount"].Value.ToString());
                            string payerName = rs.Fields["CardHolderName"].Value is DBNull ? "" : rs.Fields["CardHolderName"].Value.ToString();
                            // payMethod is overwritten on each row. After the loop it holds the
                            // last row's value, and that value is what the 416 submission
                            // receives.
                            payMethod = rs.Fields["T"].Value is DBNull ? "" : rs.Fields["T"].Value.ToString();
                            // RetTime, LogTime and EndTime below all take AYDate. SendBRITETORAmt
                            // takes the raw summed amount, not the adjusted payAmount passed to
                            // this constructor.
                            var prE = new PrEgas(prdId, payPrice, payAmount, payRetQty, payerName, payMethod, paymentRefNo, licenseId);
                            prE.LogID = Utils.StrNull(rs.Fields["LogId"].Value);
                            prE.SalePrice = Utils.DecimNull(rs.Fields["SalePrice"].Value);
                            prE.RetTime = Utils.CLngNull(rs.Fields["AYDate"].Value);
                            prE.CmdAmt = Utils.DecimNull(rs.Fields["cmdAmt"].Value);
                            prE.CmdQty = Utils.DecimNull(rs.Fields["cmdQty"].Value);
                            prE.CmdTime = Utils.CLngNull(rs.Fields["cmdTime"].Value);
                            prE.RetAmt = Utils.DecimNull(rs.Fields["retAmt"].Value);
                            prE.RetQty = Utils.DecimNull(rs.Fields["retQty"].Value);
                            prE.LogTime = Utils.CLngNull(rs.Fields["AYDate"].Value);
                            prE.StartTime = Utils.CLngNull(rs.Fields["StartTime"].Value);
                            prE.EndTime = Utils.CLngNull(rs.Fields["AYDate"].Value);
                            prE.LogType = 0;
                            prE.PumpTranType = Utils.CLngNull(rs.Fields["PumpTranType"].Value);
                            prE.MerchantID = Utils.StrNull(rs.Fields["MerchantId"].Value);
                            prE.TerminalID = Utils.StrNull(rs.Fields["TerminalId"].Value);
                            prE.PayReqID = Utils.StrNull(rs.Fields["PAYRequestId"].Value);
                            prE.PayResTime = Utils.CLngNull(rs.Fields["PayResDate"].Value);
                            prE.PayRefNo = Utils.StrNull(rs.Fields["PAYRefNo"].Value);
                            prE.SendBRITETORAmt = Utils.DecimNull(rs.Fields["amount"].Value);
                            prE.PayMethod = Utils.CLngNull(rs.Fields["T"].Value);
                            prE.CustCardNo = Utils.StrNull(rs.Fields["CardHolderName"].Value);
                            prE.AprovalCode = Utils.StrNull(rs.Fields["AprovalCode"].Value);
                            prE.PayState = Utils.StrNull(rs.Fields["PAYState"].Value);
                            prE.PayInfo = Utils.StrNull(rs.Fields["PAYInfo"].Value);
                            prE.BankCode = Utils.StrNull(rs.Fields["BankCode"].Value);
                            prE.RemainingAmt = Utils.DecimNull(rs.Fields["RemainingAmount"].Value);
                            prE.PayType = Utils.CLngNull(rs.Fields["PayType"].Value);
                            prE.CustCardHash = Utils.StrNull(rs.Fields["CardNumber"].Value);
                            prE.PosEntryMode = Utils.StrNull(rs.Fields["EntryMode"].Value);
                            prE.PosWorkPeriod = Utils.StrNull(rs.Fields["posworkperiod"].Value);
                            prE.InvNo = Utils.StrNull(rs.Fields["invoicenumber"].Value);
                            prE.SendBritetorStatus = Utils.CLngNull(rs.Fields["sendBRITETORStatus"].Value);
                            prE.VoucherState = Utils.CLngNull(rs.Fields["VoucherState"].Value);
                            prE.VoucherPoint = Utils.DecimNull(rs.Fields["VoucherPoint"].Value);
                            prE.VoucherID = Utils.CLngNull(rs.Fields["VoucherID"].Value);
                            prE.PumpId = Utils.CLngNull(rs.Fields["PumpIdEgas2"].Value);
                            prE.ManualStatus = Utils.StrNull(rs.Fields["ManualStatus"].Value);
                            prE.TimeTran = Utils.CIntNull(rs.Fields["ClientId"].Value);
                            // Pay method "9" rows go only to the 701 list. Pay-by-point rows and
                            // all others go to the 416 list, and only pay-by-point rows get their
                            // Point value set.
                            if (payMethod == "9")
                            {
                                lstPrEgasTotalT.Add(prE);
                            }
                            else if (TransType.IsPayByPoint(payMethod))
                            {
                                prE.Point = Utils.CDblNull(rs.Fields["Point"].Value);
                                lstPrEgasTotal.Add(prE);
                            }
                            else
                                lstPrEgasTotal.Add(prE);
                            // Advances the recordset. Without this call the loop never reaches
                            // EOF.
                            rs.MoveNext();
                        }
                    }
                    if (rs.State != (int)ObjectStateEnum.adStateClosed)
                        rs.Close();

                    // The request's drive type is remapped before the vehicle info is built: 2
                    // becomes 345, 3 becomes 2, and any other value such as 1 passes through
                    // unchanged.
                    switch (f.drivetype)
                    {
                        case 2: vehicleType = 345; break;
                        case 3: vehicleType = 2; break;
                        default: vehicleType = f.drivetype; break;
                    }
                    // The ?? falls back only on null. An empty licenseid in the request is passed
                    // as "" even when licenseId holds the stored value.
                    var vehicleInfo = new VehicleInfo(f.licenseid ?? licenseId, vehicleType, f.licensecolor, f.subjecttype, f.licensetype, f.vehicletype);

                    // When no row matched, or the query returned nothing usable, this throws to
                    // the middle catch, which answers with resultcode "02" and empty codes.
                    if ((lstPrEgasTotal.Count > 0 || lstPrEgasTotalT.Count > 0))
                    {
                        if (!hasOklgIn)
                        {
                            // A second connection serves the id lookups, the submission services
                            // and the sale log writes.
                            DBUtils.OpenDB(ref conn2);
                            ADODB.Recordset saleLogRs = new ADODB.Recordset { ActiveConnection = conn2 };
                            var vnPOS = Utils.getIdByC("POS", SocketManager.StationCode, conn2);
                            // Takes at most the first three characters of the station code:
                            // "ABCDE" gives "ABC", and "AB" stays "AB".
                            var vnStation = SocketManager.StationCode.Substring(0, Math.Min(3, SocketManager.StationCode.Length));
                            // Only the part of the shift code before the first '-' is looked up,
                            // so "12-3" looks up "12".
                            var vnWShift = Utils.getIdByC("WShift", ws?.Split('-')[0], conn2);
                            // tranKind is passed unchanged to every UpdateSaleLogPrepare call.
                            long tranKind = 5;
                            // Response collects the error text from both submissions. RequestLog
                            // keeps the request and response text of failed calls for the error
                            // log.
                            string RequestResponse = "", Response = "", AccRespone = "", CodePayment = "", CodeStock = "", RequestLog = "";
                            try
                            {
                                if (lstPrEgasTotal.Count > 0)
                                {
                                    var jsonResponse = ""; StringBuilder httpCmdMsg = new StringBuilder();
                                    // The config flag picks the submitter. Both return a
                                    // pipe-separated string and fill httpCmdMsg with the exchange
                                    // text.
                                    if (SocketManager.serverConfig.createTransactionYourSelf)
                                    {
                                        jsonResponse = ServiceEINVVNPT.createAllVNPT(codeBType, codeTransType, lstPrEgasTotal, custcode, f.taxnumber, f.orgname ?? f.name, f.address, f.emailaddress, SocketManager.StationCode, ws, conn2, ref httpCmdMsg, decimal.Parse(f.txnid.ToString()), time, payMethod, "2", 0, paymentReqId, customerId, vehicleInfo, true);
                                        RequestResponse = httpCmdMsg.ToString();
                                    }
                                    else
                                    {
                                        jsonResponse = ServerManager.Utilities.Utils.CallEgasCreateTransaction(true, ws, time, f.txnid, codeBType, 1, lstPrEgasTotal, custcode, f.taxnumber, f.orgname ?? f.name, f.address, f.emailaddress, payMethod, ref httpCmdMsg, paymentReqId, customerId, vehicleInfo);
                                        RequestResponse = httpCmdMsg.ToString();
                                    }
                                    // The first field selects the outcome. An OK reply carries the
                                    // voucher data in fields 6 and 1 and the carrier code in field
                                    // 9. An ERRH reply uses the same layout shifted down one
                                    // place, fields 5, 1 and 8. A reply with too few fields throws
                                    // IndexOutOfRangeException into the inner catch.
                                    var jsonS = jsonResponse.Split('|');
                                    if (jsonS[0] == "OK")
                                    {
                                        ServerManager.Utilities.Utils.UpdateVocherToPayLog(jsonS[6], jsonS[1], f.txnid);
                                        AccRespone = jsonS[9]; CodePayment = jsonS[6]; statusCode = "00";
                                        SocketManager.threadWriteToFile.Enqueue(new EventLog("CMDCreateInvoice: ", "Tạo thành công 416 và EINV" + RequestResponse));
                                    }
                                    else if (jsonS[0] == "ERRH")
                                    {
                                        ServerManager.Utilities.Utils.UpdateVocherToPayLog(jsonS[5], jsonS[1], f.txnid);
                                        AccRespone = jsonS[8]; CodePayment = jsonS[5]; statusCode = "00";
                                        SocketManager.threadWriteToFile.Enqueue(new EventLog("CMDCreateInvoice: ", "Tạo thành công 416" + RequestResponse));
                                    }
                                    else if (jsonS[0] == "ERRC")
                                    {
                                        // On ERRC, and on any unknown first field, the 416 items
                                        // are recorded through UpdateSaleLogPrepare and the error
                                        // text is appended, so the call still ends in the error
                                        // response.
                                        statusCode = "02"; Response += statusCode + "|Lỗi tạo chứng từ 416: " + jsonResponse; RequestLog += RequestResponse;
                                        ServerManager.Utilities.Utils.UpdateSaleLogPrepare(saleLogRs, lstPrEgasTotal, f.txnid, vnStation, vnPOS, vnWShift, custcode, codeBType, tranKind, f.orgname ?? f.name, f.taxnumber, f.address, customerId);
                                    }
                                    else
                                    {
                                        statusCode = "02"; Response += statusCode + "|Lỗi khác (416): " + jsonResponse; RequestLog += RequestResponse;
                                        ServerManager.Utilities.Utils.UpdateSaleLogPrepare(saleLogRs, lstPrEgasTotal, f.txnid, vnStation, vnPOS, vnWShift, custcode, codeBType, tranKind, f.orgname ?? f.name, f.taxnumber, f.address, customerId);
                                    }
                                }

                                if (lstPrEgasTotalT.Count > 0)
                                {
                                    // When paymentReqId is "2" and the tax number stored with the
                                    // payment differs from the requested one, no 701 document is
                                    // attempted. Its message is added to Response without the
                                    // "02|" prefix.
                                    if (paymentReqId == "2" && taxNumberOfcustomer != f.taxnumber)
                                    {
                                        statusCode = "02"; Response += $"Lỗi 701! Khách tổ chức xuất hoá đơn cho MST khác!{taxNumberOfcustomer} <> {f.taxnumber}";
                                    }
                                    else
                                    {
                                        // Changing codeBType here also makes the sale log writes
                                        // in this branch use 701.
                                        codeBType = "701";
                                        // RequestResponse is cleared so the 701 log entries do not
                                        // repeat the 416 exchange.
                                        StringBuilder httpCmdMsg = new StringBuilder(); RequestResponse = "";
                                        var jsonResponse = "";
                                        if (SocketManager.serverConfig.createTransactionYourSelf)
                                        {
                                            // Pay method "9" is passed explicitly rather than
                                            // payMethod, which holds the last row's method.
                                            jsonResponse = ServiceEINVVNPT.createAllVNPT(codeBType, codeTransType, lstPrEgasTotalT, custcode, f.taxnumber, f.orgname ?? f.name, f.address, f.emailaddress, SocketManager.StationCode, ws, conn2, ref httpCmdMsg, decimal.Parse(f.txnid.ToString()), time, "9", "2", 0, paymentReqId, customerId, vehicleInfo, true);
                                            RequestResponse = httpCmdMsg.ToString();
                                        }
                                        else
                                        {
                                            jsonResponse = ServerManager.Utilities.Utils.CallEgasCreateTransaction(true, ws, time, f.txnid, codeBType, 1, lstPrEgasTotalT, custcode, f.taxnumber, f.orgname ?? f.name, f.address, f.emailaddress, "9", ref httpCmdMsg, paymentReqId, customerId, vehicleInfo);
                                            RequestResponse = httpCmdMsg.ToString();
                                        }
                                        var jsonS = jsonResponse.Split('|');
                                        if (jsonS[0] == "OK")
                                        {
                                            // The write-back for 701 adds the trailing arguments
                                            // null, 0 and true to the call that the 416 branch
                                            // makes.
                                            ServerManager.Utilities.Utils.UpdateVocherToPayLog(jsonS[6], jsonS[1], f.txnid, null, 0, true);
                                            // The 701 document code goes to CodeStock and is
                                            // returned as CarrierCode. The 416 code stays in
                                            // CodePayment and is returned as StockReceiptCode.
                                            AccRespone = jsonS[9]; CodeStock = jsonS[6];
                                            SocketManager.threadWriteToFile.Enqueue(new EventLog("CMDCreateInvoice: ", "Tạo thành công 701 và EINV" + RequestResponse));
                                        }
                                        else if (jsonS[0] == "ERRH")
                                        {
                                            ServerManager.Utilities.Utils.UpdateVocherToPayLog(jsonS[5], jsonS[1], f.txnid, null, 0, true);
                                            AccRespone = jsonS[8]; CodeStock = jsonS[5];
                                            SocketManager.threadWriteToFile.Enqueue(new EventLog("CMDCreateInvoice: ", "Tạo thành công 701" + RequestResponse));
                                        }
                                        else if (jsonS[0] == "ERRC")
                                        {
                                            statusCode = "02"; Response += statusCode + "|Lỗi tạo chứng từ 701: " + jsonResponse; RequestLog += RequestResponse;
                                            ServerManager.Utilities.Utils.UpdateSaleLogPrepare(saleLogRs, lstPrEgasTotalT, f.txnid, vnStation, vnPOS, vnWShift, custcode, codeBType, tranKind, f.orgname ?? f.name, f.taxnumber, f.address, customerId);
                                        }
                                        else
                                        {
                                            statusCode = "02"; Response += statusCode + "|Lỗi khác (701): " + jsonResponse; RequestLog += RequestResponse;
                                            ServerManager.Utilities.Utils.UpdateSaleLogPrepare(saleLogRs, lstPrEgasTotalT, f.txnid, vnStation, vnPOS, vnWShift, custcode, codeBType, tranKind, f.orgname ?? f.name, f.taxnumber, f.address, customerId);
                                        }
                                    }
                                }

                                // When either group failed, this throws so that the catch below
                                // builds the error object. If 416 succeeded and 701 failed, that
                                // object still carries the 416 code, with resultcode "02".
                                if (!string.IsNullOrEmpty(Response))
                                    throw new Exception(Response);

                                // The return still passes through the finally blocks that close
                                // conn2 and conn.
                                return JObject.FromObject(new
                                {
                                    apiname = f.apiname,
                                    requestid = f.requestid,
                                    datetime = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss"),
                                    resultcode = statusCode,
                                    ArCarrierCode = AccRespone,
                                    StockReceiptCode = CodePayment,
                                    CarrierCode = CodeStock,
                                });
                            }
                            catch (Exception ex)
                            {
                                // Unlike the outer catches, this error object keeps the current
                                // statusCode and any codes gathered before the failure.
                                error = JObject.FromObject(new
                                {
                                    apiname = f.apiname,
                                    requestid = f.requestid,
                                    datetime = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss"),
                                    resultcode = statusCode,
                                    ArCarrierCode = AccRespone,
                                    StockReceiptCode = CodePayment,
                                    CarrierCode = CodeStock,
                                    errormsg = ex.Message,
                                    errorcontent = ""
                                });
                                // The log entry appends RequestLog, which holds the exchange text
                                // of each failed submission.
                                SocketManager.threadWriteToFile.Enqueue(new EventLog("CMDCreateInvoice", "Create unsuccess: " + ex.ToString() + RequestLog));
                            }
                            finally
                            {
                                // conn2 is closed here, and the middle finally closes it again
                                // only if it is still non-null.
                                DBUtils.CloseDB(ref conn2);
                            }
                        }
                        else
                            throw new Exception("Lượng sử dụng điểm/thanh toán < 1 lít!");
                    }
                    else throw new Exception("Không lấy được/ không có dữ liệu viết hóa đơn/ hoặc log bơm không hợp lệ!");
                }
                catch (Exception ex)
                {
                    // Handles parse errors, query errors and the no-data case. It reports
                    // resultcode "02" with empty codes and logs the full exception.
                    error = JObject.FromObject(new
                    {
                        apiname = f.apiname,
                        requestid = f.requestid,
                        datetime = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss"),
                        resultcode = "02",
                        ArCarrierCode = "",
                        StockReceiptCode = "",
                        CarrierCode = "",
                        errormsg = ex.Message,
                        errorcontent = ""
                    });
                    SocketManager.threadWriteToFile.Enqueue(new ErrorLog("CMDCreateInvoice", ex.ToString()));
                }
                finally
                {
                    // conn is closed on every path after it opened, including the success return.
                    DBUtils.CloseDB(ref conn);
                    if (conn2 != null) DBUtils.CloseDB(ref conn2);
                }
            }
            catch (Exception ex)
            {
                // f may never have been created at this point, so apiname is fixed and no
                // requestid is included.
                error = JObject.FromObject(new
                {
                    apiname = "egas_createinvoice",
                    datetime = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss"),
                    resultcode = "02",
                    errormsg = "UNSUCCESS| Error JObject to AmountRequest or OpenDBAgas! " + ex.ToString()
                });
                SocketManager.threadWriteToFile.Enqueue(new ErrorLog("CMDCreateInvoice", "Error JObject to AmountRequest or OpenDBAgas " + ex.ToString()));
            }

            // Reached only when the success object was not returned, so error holds whichever
            // failure object was built last.
            return error;
        }
    }
}
