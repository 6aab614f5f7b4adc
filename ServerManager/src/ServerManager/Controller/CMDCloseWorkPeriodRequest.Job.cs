/*
 * Run closes out a work period for one terminal in four steps, and each step has its own
 * try/catch, so a failure is logged and the next step still runs. Step one sends pending PayLog
 * sales: cash rows go out as one batched JSON log, and point-paid rows are sent one by one through
 * BritetorIdService. Step two resends vouchers to the portal and flags them in PayLog. Step three
 * pushes PumpTranType 4 transactions to ESC and the portal and records the result in Egasref. Step
 * four prunes old event and error log rows. One agasConn and one recordset serve all four steps;
 * the job fields posId, transDate, lstVoucher and lstTxnUpdateVoucher hold state between them.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using Common.Utilities;
using ADODB;
using BOSL;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ServerManager.Models;
using ServerManager.Services;
using VNPTAPI.Model;
using Utils = ServerManager.Utilities.Utils;

namespace ServerManager.Controller
{
    internal partial class CMDCloseWorkPeriodRequest
    {
        private sealed partial class CloseWorkPeriodJob
        {
            internal void Run()
		{
			// payResDate receives each row's PayResDate; long.TryParse sets it to 0 when the value
			// does not parse, for example when it is DBNull, whose ToString is empty.
			long payResDate = 0L;
			int transTypeValue = 0;
			// agasConn is opened once here and used by every step that follows. It is closed only
			// in the finally block at the end of the method.
			Connection agasConn = null;
			var recordset = new Recordset();
			try
			{
				Common.Utilities.DBUtils.OpenDBAgas(ref agasConn);
				recordset.ActiveConnection = agasConn;
				// The empty-value check below gates only step one. The voucher, portal and
				// log-pruning steps still run when posId or workperiodId is empty.
				posId = request["posid"].ToString();
				workperiodId = request["workperiodid"].ToString();
				if (!string.IsNullOrEmpty(posId) && !string.IsNullOrEmpty(workperiodId))
				{
					// Returns up to 50 rows for this terminal, newest PayResDate first. qty is the
					// amount divided by PayPrice, rounded to 3 decimals, and is 0 when PayPrice is
					// not positive: an amount of 150000 at a PayPrice of 25000 gives 6.000.
					// RemainingAmount takes Sub.i2 when var2 and i2 are both present and otherwise
					// sums the rows. The TerminalId filter goes into the {0} slot of the inner
					// query.
					recordset.Open(string.Format(@"
                                Select Top 50 Sub.TxnId, Sum(PAYAmt) PayAmt, Sum(qty) qty, Sum(remainingQty) remainingQty, CardHolderName, PayType, CustCode, CardNumber, 
                                case when (var2 is not null and Sub.i2 is not null) then Sub.i2 else SUM(Coalesce(RemainingAmount,0)) end RemainingAmount, 
                                MerchantId, Min(PayResDate) PayResDate, T, licenseid, PAYRefNo, prdI, prdC, prdN, var1, var2, Sub.i2, Uni.Volume, PayPrice,
                                Uni.SalePrice, Uni.AyDate, Uni.Amount, Uni.StartTime, Sub.PumpTranType, Sub.TerminalId, Sub.PayInfo, Sub.PLXIDType, Uni.PumpId, Uni.WSCode, TaxNumber FROM (	
                                    Select TxnId, COALESCE(CalAmt, PAYAmt) PAYAmt, Case When PayPrice > 0 Then ROUND(COALESCE(CalAmt, PAYAmt)/PayPrice, 3) Else 0 End qty,
                                    Case When PayPrice > 0 Then ROUND(COALESCE(RemainingAmount, 0)/PayPrice, 3) Else 0 End remainingQty, CardHolderName, PayType, CustCode, CardNumber, 
                                    COALESCE(RemainingAmount,0) RemainingAmount, MerchantId, PayResDate, T, licenseid, PAYRefNo, 
                                    P.I prdI, PayLog.ProductId prdC, P.N prdN, var1, var2, i2, PayPrice, PumpTranType, TerminalId, PayInfo, PLXIDType, TaxNumber from PayLog 
                                    Left join P On P.C = PayLog.ProductId
                                    Where PumpTranType <> 3 And sendBRITETORStatus In (-1, -101, -111) And COALESCE(CustCode, CardNumber) is not null and txnid is not null
                                    And productid is not null 
                                    And (PayType = 1 Or (PayType <> 1 And T <> 1) Or (PumpTranType = 4 and PayType is null)) 
                                    And (paystate in ('00','02','04') Or (PumpTranType = 4 and PAYState is null)) 
				                    And ((T<>9 And Coalesce(PayAmt,0) <> 0) OR (T=9 And PAYAmt = 0 And RemainingAmount > 0))
                                    {0}
                                ) Sub 
                                Inner join UnitLog Uni On Uni.txnid = Sub.TxnId
                                Where (PayAmt + RemainingAmount) >  0 
                                Group by Sub.TxnId, CardHolderName, PayType,CustCode, CardNumber, MerchantId, T,licenseid, PAYRefNo, prdI, prdC, prdN, var1, var2, Sub.i2, Uni.Volume, 
                                PayPrice, Uni.SalePrice, Uni.AyDate, Uni.Amount, Uni.StartTime, Sub.PumpTranType, Sub.TerminalId, Sub.PayInfo, Sub.PLXIDType, Uni.PumpId, Uni.WSCode, TaxNumber
                                Order by  PayResDate desc", " And TerminalId = " + Common.Utilities.ValidationUtil.valOrNull(posId)));
					if (!recordset.EOF)
					{
						var list = new List<object>();
						while (!recordset.EOF)
						{
							// The parsed value also feeds the fallback below: when
							// getDateTimeString returns an empty string, the current time is used.
							long.TryParse(recordset.Fields["PayResDate"].Value.ToString(), out payResDate);
							// The slashes are swapped for dashes so the date has the same
							// dd-MM-yyyy shape as the fallback format.
							transDate = Common.Utilities.ValidationUtil.getDateTimeString(payResDate, "VI").Replace("/", "-");
							if (string.IsNullOrEmpty(transDate))
							{
								transDate = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss");
							}
							// Rows that are not paid by point and have a positive PAYAmt become
							// JSON entries in list. Point-paid rows go to the else branch whatever
							// their amount. Non-point rows with a PAYAmt of zero or less are
							// skipped and only advance the cursor.
							if (!TransType.IsPayByPoint(recordset.Fields["T"].Value.ToString()) && double.Parse(recordset.Fields["PAYAmt"].Value.ToString()) > 0)
							{
								var bigTxnId = Utils.BigTxnId(recordset.Fields["TxnId"].Value);
								// The cast truncates the fraction, so an amount of 12345.9 becomes
								// 12345.
								var longAmt = (long)double.Parse(recordset.Fields["PAYAmt"].Value.ToString());
								var sellType = 101;
								var cardHolderName = recordset.Fields["CardHolderName"].Value.ToString();
								var payType = recordset.Fields["PayType"].Value;
								var custCode = recordset.Fields["CustCode"].Value.ToString();
								var pointSpent = 0L;
								// RemainingAmount is the point portion of the row; pointSpent
								// stays 0 when that column is DBNull.
								if (!(recordset.Fields["RemainingAmount"].Value is DBNull))
								{
									pointSpent = (long)double.Parse(recordset.Fields["RemainingAmount"].Value.ToString());
								}
								var storeCode = SocketManager.dbConfig.POSC;
								var bDateTime = transDate;
								var bTransType = recordset.Fields["T"].Value;
								var licenseId = recordset.Fields["licenseid"].Value.ToString();
								var refNumber = recordset.Fields["PAYRefNo"].Value.ToString();
								// merchantId is always sent as an empty string. The MerchantId
								// column is read only in the point branch.
								var merchantId = "";
								var storeName = SocketManager.dbConfig.POSNAME;
								// payMethod "5" and the card hash are sent only when CardNumber is
								// present; otherwise both are null.
								var payMethod = (recordset.Fields["CardNumber"].Value is DBNull) ? null : "5";
								var hashCode = (recordset.Fields["CardNumber"].Value is DBNull) ? null : recordset.Fields["CardNumber"].Value.ToString();
								var itemId = (recordset.Fields["prdC"].Value is DBNull) ? null : recordset.Fields["prdC"].Value.ToString();
								var itemName = (recordset.Fields["prdN"].Value is DBNull) ? null : recordset.Fields["prdN"].Value.ToString();
								// Rounds to 3 decimals with midpoints away from zero, so 1.2345
								// becomes 1.235.
								var quantity = (recordset.Fields["qty"].Value is DBNull) ? 0 : Math.Round(decimal.Parse(recordset.Fields["qty"].Value.ToString()), 3, MidpointRounding.AwayFromZero);
								var remainQuantity = (recordset.Fields["remainingQty"].Value is DBNull) ? 0 : Math.Round(decimal.Parse(recordset.Fields["remainingQty"].Value.ToString()), 3, MidpointRounding.AwayFromZero);
								var info = (recordset.Fields["var1"].Value is DBNull) ? null : recordset.Fields["var1"].Value.ToString();
								// JObject.FromObject below turns the property names of this
								// anonymous object into the JSON keys of each entry.
								list.Add(new
								{
									britetorId = bigTxnId,
									totalAmt = longAmt,
									sellType = sellType,
									buyerName = cardHolderName,
									payType = payType,
									customerId = custCode,
									pointSpent = pointSpent,
									storeCode = storeCode,
									bDateTime = bDateTime,
									bTransType = bTransType,
									licenseId = licenseId,
									refNumber = refNumber,
									merchantId = merchantId,
									storeName = storeName,
									payMethod = payMethod,
									hashCode = hashCode,
									itemId = itemId,
									itemName = itemName,
									qty = quantity,
									remainQty = remainQuantity,
									info = info
								});
							}
							else if (TransType.IsPayByPoint(recordset.Fields["T"].Value.ToString()))
							{
								// Point-paid rows are sent right away, one at a time, rather than
								// added to the batched list.
								var britetorTransRecord = new BritetorTransRecord();
								// Leading zeros are stripped from CustCode, so "000123" becomes
								// "123".
								britetorTransRecord.BritetorId = VNPTAPI.Utilities.Utils.StrNull(recordset.Fields["CustCode"].Value).TrimStart('0');
								// TransType falls back to 1 when T is not an integer.
								britetorTransRecord.TransType = int.TryParse(VNPTAPI.Utilities.Utils.StrNull(recordset.Fields["T"].Value), out transTypeValue) ? transTypeValue : 1;
								britetorTransRecord.PayType = 2;
								britetorTransRecord.ProductId = (recordset.Fields["prdC"].Value is DBNull) ? null : recordset.Fields["prdC"].Value.ToString();
								britetorTransRecord.ProductUnit = "lít";
								// ProductQuantity comes from the UnitLog Volume. It does not use
								// the computed qty.
								britetorTransRecord.ProductQuantity = (recordset.Fields["Volume"].Value is DBNull) ? 0 : Math.Round(double.Parse(recordset.Fields["Volume"].Value.ToString()), 3, MidpointRounding.AwayFromZero);
								britetorTransRecord.Amount = (long)double.Parse(recordset.Fields["PAYAmt"].Value.ToString());
								britetorTransRecord.RemainingAmount = 0L;
								britetorTransRecord.PointEarned = 0L;
								britetorTransRecord.PointSpent = (recordset.Fields["RemainingAmount"].Value is DBNull) ? 0L : (long)double.Parse(recordset.Fields["RemainingAmount"].Value.ToString());
								britetorTransRecord.AppId = "EGAS";
								britetorTransRecord.TxnId = VNPTAPI.Utilities.Utils.StrNull(recordset.Fields["TxnId"].Value);
								britetorTransRecord.StoreName = SocketManager.dbConfig.POSNAME;
								britetorTransRecord.StoreCode = SocketManager.dbConfig.POSC;
								britetorTransRecord.Note = "Khách thanh toán bằng app";
								britetorTransRecord.PartnerId = null;
								britetorTransRecord.InvoiceCode = null;
								britetorTransRecord.TransDate = transDate;
								britetorTransRecord.OrderType = 4;
								// prEgas describes the cash portion of the row. pointItem, built
								// below from it, describes the point portion.
								var prEgas = new PrEgas();
								prEgas.productId = VNPTAPI.Utilities.Utils.StrNull(recordset.Fields["prdI"].Value);
								prEgas.donGia = VNPTAPI.Utilities.Utils.DecimNull(recordset.Fields["PayPrice"].Value);
								prEgas.dispamt = VNPTAPI.Utilities.Utils.DecimNull(recordset.Fields["PayAmt"].Value);
								prEgas.soluong = VNPTAPI.Utilities.Utils.DecimNull(recordset.Fields["qty"].Value);
								prEgas.cardID = VNPTAPI.Utilities.Utils.StrNull(recordset.Fields["CardHolderName"].Value);
								prEgas.tranType = VNPTAPI.Utilities.Utils.StrNull(recordset.Fields["T"].Value);
								prEgas.refNumber = VNPTAPI.Utilities.Utils.StrNull(recordset.Fields["PAYRefNo"].Value);
								prEgas.licenseId = VNPTAPI.Utilities.Utils.StrNull(recordset.Fields["licenseid"].Value);
								prEgas.LogID = VNPTAPI.Utilities.Utils.StrNull(recordset.Fields["PayResDate"].Value);
								prEgas.SalePrice = VNPTAPI.Utilities.Utils.DecimNull(recordset.Fields["SalePrice"].Value);
								prEgas.RetTime = VNPTAPI.Utilities.Utils.CLngNull(recordset.Fields["AyDate"].Value);
								prEgas.RetAmt = VNPTAPI.Utilities.Utils.DecimNull(recordset.Fields["Amount"].Value);
								prEgas.RetQty = VNPTAPI.Utilities.Utils.DecimNull(recordset.Fields["Volume"].Value);
								prEgas.LogTime = VNPTAPI.Utilities.Utils.CLngNull(recordset.Fields["AyDate"].Value);
								prEgas.StartTime = VNPTAPI.Utilities.Utils.CLngNull(recordset.Fields["StartTime"].Value);
								prEgas.EndTime = VNPTAPI.Utilities.Utils.CLngNull(recordset.Fields["AyDate"].Value);
								prEgas.LogType = 0L;
								prEgas.PumpTranType = VNPTAPI.Utilities.Utils.CLngNull(recordset.Fields["PumpTranType"].Value);
								prEgas.MerchantID = VNPTAPI.Utilities.Utils.StrNull(recordset.Fields["MerchantId"].Value);
								prEgas.TerminalID = VNPTAPI.Utilities.Utils.StrNull(recordset.Fields["TerminalId"].Value);
								prEgas.PayRefNo = VNPTAPI.Utilities.Utils.StrNull(recordset.Fields["PAYRefNo"].Value);
								prEgas.SendBRITETORAmt = VNPTAPI.Utilities.Utils.DecimNull(recordset.Fields["PayAmt"].Value);
								prEgas.CustCardNo = VNPTAPI.Utilities.Utils.StrNull(recordset.Fields["CardHolderName"].Value);
								prEgas.PayInfo = VNPTAPI.Utilities.Utils.StrNull(recordset.Fields["PayInfo"].Value);
								prEgas.RemainingAmt = VNPTAPI.Utilities.Utils.DecimNull(recordset.Fields["RemainingAmount"].Value);
								prEgas.BritetorIdType = VNPTAPI.Utilities.Utils.StrNull(recordset.Fields["PLXIDType"].Value);
								prEgas.CustCardHash = VNPTAPI.Utilities.Utils.StrNull(recordset.Fields["CardNumber"].Value);
								prEgas.PumpId = VNPTAPI.Utilities.Utils.CLngNull(recordset.Fields["PumpId"].Value);
								prEgas.TaxNumber = VNPTAPI.Utilities.Utils.StrNull(recordset.Fields["TaxNumber"].Value);
								// The serialize and deserialize round trip yields a separate
								// PrEgas instance, so the changes made to pointItem below leave
								// prEgas as it is.
								var pointItem = JsonConvert.DeserializeObject<PrEgas>(JsonConvert.SerializeObject(prEgas));
								// The point portion is marked with tranType "9" and PayMethod 9,
								// and its amount and quantity come from RemainingAmount and
								// remainingQty.
								pointItem.tranType = "9";
								pointItem.PayMethod = 9;
								pointItem.dispamt = (recordset.Fields["RemainingAmount"].Value is DBNull) ? 0 : decimal.Parse(recordset.Fields["RemainingAmount"].Value.ToString());
								pointItem.soluong = (recordset.Fields["remainingQty"].Value is DBNull) ? 0 : Math.Round(decimal.Parse(recordset.Fields["remainingQty"].Value.ToString()), 3, MidpointRounding.AwayFromZero);
								// The cash item is sent only when its amount is positive, but the
								// point item is always sent. For example, PayAmt 0 with
								// RemainingAmount 50000 leaves payList empty and puts one item of
								// 50000 in pointList.
								var payList = new List<PrEgas>();
								if (prEgas.dispamt > decimal.Zero)
								{
									payList.Add(prEgas);
								}
								var pointList = new List<PrEgas>();
								pointList.Add(pointItem);
								var custCode = VNPTAPI.Utilities.Utils.StrNull(recordset.Fields["CustCode"].Value);
								var txnId = Utils.BigTxnId(recordset.Fields["TxnId"].Value);
								var wsCode = VNPTAPI.Utilities.Utils.StrNull(recordset.Fields["WSCode"].Value);
								// The voucher and reward lists and the pointsSent result from this
								// call all go to MarkToSaleLogPrePare together with the cash and
								// point lists.
								var pointsSent = BritetorIdService.SendSingleBritetorTransAndHandel(britetorTransRecord, pointList, out var voucherPointList, out var rewardPointList);
								MarkToSaleLogPrePare(payList, pointList, voucherPointList, rewardPointList, txnId, wsCode, custCode, pointsSent);
							}
							// Every branch falls through to MoveNext. An exception on any row
							// leaves the loop for the outer catch, and the remaining rows and the
							// batched send are skipped.
							recordset.MoveNext();
						}
						// The recordset is closed before sending because the same object is opened
						// again by the later steps.
						if (recordset.State != (int)ObjectStateEnum.adStateClosed)
						{
							recordset.Close();
						}
						// Only non-point rows reach list, so nothing is sent when the batch has
						// only point-paid rows.
						if (list.Count > 0)
						{
							// The request's responseid becomes the type field of the outgoing
							// message.
							var responseId = request["responseid"].ToString();
							var jobject = JObject.FromObject(new
							{
								type = responseId,
								datetime = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss"),
								data = list
							});
							var msg = "";
							// msg is passed by ref but is not read afterwards.
							Utils.SendLogToBRITETOR(jobject, ref msg, false);
						}
					}
				}
			}
			catch (Exception ex)
			{
				// Only one error is logged for step one. The finally block below still closes the
				// recordset so that step two can open it.
				SocketManager.threadWriteToFile.Enqueue(new ErrorLog("CMDCloseWorkPeriodRequest", "Sendlog không thành công: " + ex.ToString()));
			}
			finally
			{
				if (recordset.State != (int)ObjectStateEnum.adStateClosed)
				{
					recordset.Close();
				}
			}
			// Step two resends vouchers to the portal and marks the successful ones with i1 = 1.
			try
			{
				// Selects voucher rows (PumpTranType 7, PAYState '00', var2 present) whose i1 is
				// not yet 1. Because i1 is set to 1 after a successful resend, those rows drop out
				// of later runs.
				recordset.Open(string.Format(@"SELECT txnid, CustCode plxid, licenseid, var2 voucherid, COALESCE ( RemainingAmount, 0 ) remainQty 
                                FROM PayLog 
                                WHERE
	                                PumpTranType = 7 
	                                AND PAYState = '00' 
	                                AND var2 IS NOT NULL 
	                                AND COALESCE ( i1, 0 ) <> 1 
	                                AND ( ( T <> 9 AND PAYAmt > 0 ) OR ( T = 9 AND COALESCE ( PAYAmt, 0 ) = 0 ) ) 
	                                AND TerminalId = {0} ", Common.Utilities.ValidationUtil.valOrNull(posId)));
				if (!recordset.EOF)
				{
					while (!recordset.EOF)
					{
						// Entries are appended to the lstVoucher field, and the loop further down
						// walks that whole list.
						lstVoucher.Add(JObject.FromObject(new
						{
							plxid = VNPTAPI.Utilities.Utils.StrNull(recordset.Fields["plxid"].Value),
							licenseid = VNPTAPI.Utilities.Utils.StrNull(recordset.Fields["licenseid"].Value),
							voucher_Id = VNPTAPI.Utilities.Utils.StrNull(recordset.Fields["voucherid"].Value),
							remaining_amount = VNPTAPI.Utilities.Utils.CDblNull(recordset.Fields["remainQty"].Value),
							txnid = Utils.BigTxnId(recordset.Fields["txnid"].Value)
						}));
						recordset.MoveNext();
					}
				}
				if (recordset.State != (int)ObjectStateEnum.adStateClosed)
				{
					recordset.Close();
				}
				if (lstVoucher.Count > 0)
				{
					bool isRejected;
					var strMsg = "";
					var rptMsg = "";
					var portalLog = "";
					// The portal update uses a second connection from OpenDB with its own
					// recordset rs, separate from agasConn.
					Connection conn = null;
					var rs = new Recordset();
					try
					{
						try
						{
							Common.Utilities.DBUtils.OpenDB(ref conn);
							rs.ActiveConnection = conn;
							foreach (JObject voucher in lstVoucher)
							{
								// isRejected is passed by ref, so it is reset for each voucher to
								// keep the previous voucher's result from carrying over.
								isRejected = false;
								try
								{
									// remaining_amount is parsed as a decimal and txnid as a
									// BigInteger. The job fields and dbConfig supply the company,
									// store and POS identity.
									WebUtility.ESC.UpdatePortalVoucherWithAuthen(ref rs, ref isRejected, ref strMsg, ref rptMsg, 3, voucher["voucher_Id"].ToString(), decimal.Parse(voucher["remaining_amount"].ToString()), BigInteger.Parse(voucher["txnid"].ToString()), ref portalLog, SocketManager.dbConfig.COMCODE, SocketManager.dbConfig.POSC, SocketManager.dbConfig.POSID, voucher["plxid"].ToString(), voucher["licenseid"].ToString(), false);
									if (!isRejected)
									{
										// On success the cache entry keyed by plxid and licenseid
										// joined together is removed; plxid "123" and licenseid
										// "L1" give the key "123L1".
										SocketManager.CCDPLXID.TryRemove(voucher["plxid"].ToString() + voucher["licenseid"].ToString(), out _);
									}
									SocketManager.threadWriteToFile.Enqueue(new EventLog("GetTransaction", string.Format("UPDATE PORTAL VOUCHER (TXNID {0}): {1}", voucher["txnid"].ToString(), isRejected ? "ERR" : "OK")));
									// The textarea tags in portalLog are replaced with line breaks
									// for the log. When portalLog is empty, rptMsg is logged
									// instead.
									SocketManager.threadWriteToFile.Enqueue(new EventLog("CMDUpdateStatusTransaction", "UPDATE PORTAL VOUCHER LOG: " + (!string.IsNullOrEmpty(portalLog) ? portalLog.Replace("<textarea>", "\n\r").Replace("</textarea>", "") : rptMsg)));
									if (!isRejected)
									{
										// Builds a comma-terminated id list such as "101,102,".
										// The trailing comma is cut off before the UPDATE below.
										lstTxnUpdateVoucher = lstTxnUpdateVoucher + voucher["txnid"].ToString() + ",";
									}
								}
								catch (Exception exVoucher)
								{
									// Errors are caught per voucher, so one failed resend does not
									// stop the rest.
									SocketManager.threadWriteToFile.Enqueue(new ErrorLog("CMDCloseWorkPeriodRequest", "Resend voucher portal not success.: " + exVoucher.ToString()));
								}
							}
						}
						catch (Exception exOpen)
						{
							SocketManager.threadWriteToFile.Enqueue(new ErrorLog("CMDCloseWorkPeriodRequest", "Resend voucher portal not success.: " + exOpen.ToString()));
						}
					}
					finally
					{
						// conn is closed even when OpenDB or the loop threw.
						Common.Utilities.DBUtils.CloseDB(ref conn);
					}
					if (!string.IsNullOrEmpty(lstTxnUpdateVoucher))
					{
						// The UPDATE runs on the agasConn recordset. The state check that follows
						// closes the recordset only if the command left it open.
						recordset.Open(string.Format("Update PayLog set i1 = 1 where txnid in ({0})", lstTxnUpdateVoucher.Substring(0, lstTxnUpdateVoucher.Length - 1)));
						if (recordset.State != (int)ObjectStateEnum.adStateClosed)
						{
							recordset.Close();
						}
					}
				}
			}
			catch (Exception ex)
			{
				SocketManager.threadWriteToFile.Enqueue(new ErrorLog("CMDCloseWorkPeriodRequest", "Resend voucher portal not success.: " + ex.ToString()));
			}
			finally
			{
				// The recordset is closed here whatever happened, so step three can open it again.
				if (recordset.State != (int)ObjectStateEnum.adStateClosed)
				{
					recordset.Close();
				}
			}
			// Step three sends PumpTranType 4 / TrType 411 transactions that have no Egasref yet
			// to ESC and the portal, then stores Egasref.
			try
			{
				var strTxnId = "";
				// FOR XML PATH joins the txnids, each with a leading comma, and STUFF with a
				// length of 0 removes nothing. The result therefore starts with a comma, for
				// example ",101,102".
				recordset.Open(string.Format(@"Select STUFF ((SELECT ',' + CAST(Pa.txnid as varchar) 
                                FROM PumpLog Pu
			                        Inner join PayLog Pa on Pu.I = Pa.TxnId  
                                    Inner join UnitLog Uni on Uni.txnid = Pu.I And Uni.Flag = 1
			                        Where Pa.PumpTranType = 4 and Pa.EgasRef is null and Pa.var2 is not null And Pa.TrType = '411' And TerminalId = {0}
                                FOR XML PATH ('')), 1,0,'')", Common.Utilities.ValidationUtil.valOrNull(posId)));
				if (!recordset.EOF)
				{
					// The aggregate returns one row with DBNull when nothing matches, and that
					// yields an empty string.
					strTxnId = (recordset.Fields[0].Value is DBNull) ? "" : recordset.Fields[0].Value.ToString();
				}
				if (recordset.State != (int)ObjectStateEnum.adStateClosed)
				{
					recordset.Close();
				}
				if (!string.IsNullOrEmpty(strTxnId))
				{
					// The trailing comma gives ",101,102,", so each id appears as "id," and can be
					// removed at the end of the loop. Trim(',') gives "101,102" for the IN list.
					strTxnId += ",";
					Connection egasConn = null;
					var voucherRs = new Recordset();
					var portalRs = new Recordset();
					try
					{
						// voucherRs and portalRs share the egasConn connection; agasConn is still
						// used through recordset for the Egasref updates.
						Common.Utilities.DBUtils.OpenDB(ref egasConn);
						voucherRs.ActiveConnection = egasConn;
						portalRs.ActiveConnection = egasConn;
						// Looks up the CHXD.T2011 entries whose B equals SaleLog.EgasRefID for the
						// listed txnids.
						voucherRs.Open(string.Format(@"Select distinct SL.txnid, B, T2011.D, T2011.N, T2011.i12 plxid, P.C prdC, P.N prdN, i6, i7, DispAmt, i5 contractNo, COALESCE(u5,0) quotaid, T2011.SysU, T2011.i11 licenseid, COALESCE(SL.N3, 0) custQuotaId from CHXD.T2011 
                                    Inner join CHXD.v_Cust2POS C2P on C2P.I = T2011.i5
                                    Inner join MD.CreditArea CA on CA.I = C2P.Role And CA.AreaScope = 1 
                                    Inner join CHXD.v_P P on P.I = T2011.waterid
                                    Inner join CHXD.SaleLog SL On T2011.B = SL.EgasRefID
                                    Where  M = 2 And T = '411' And ET = 1
                                    And SL.txnid in ({0})", strTxnId.Trim(',')));
						var escError = false;
						var escMsg = "";
						var escErrMsg = "";
						var portalError = false;
						var portalMsg = "";
						var portalRptMsg = "";
						var portalLog = "";
						while (!voucherRs.EOF)
						{
							// Every ESC and portal variable is passed by ref, so each one is reset
							// for each row.
							escError = false;
							escMsg = "";
							escErrMsg = "";
							portalError = false;
							portalMsg = "";
							portalRptMsg = "";
							portalLog = "";
							// These unboxing casts, and the ones below, need the fields to come
							// back as 64-bit integers. Any other type throws and ends this step at
							// the catch below.
							long longQ2Inuse = (long)voucherRs.Fields["D"].Value;
							var prList = new List<WebUtility.ESC.PProduct>();
							var prdCode = voucherRs.Fields["prdC"].Value.ToString();
							var prdName = voucherRs.Fields["prdN"].Value.ToString();
							var valueI6 = voucherRs.Fields["i6"].Value;
							var valueI7 = voucherRs.Fields["i7"].Value;
							var dispAmt = voucherRs.Fields["DispAmt"].Value;
							long longQuotaid = (long)voucherRs.Fields["quotaid"].Value;
							// A single-product list is passed by ref to PutPortalWithAuthen.
							prList.Add(new WebUtility.ESC.PProduct(prdCode, prdName, valueI6, valueI7, dispAmt, longQuotaid, (long)voucherRs.Fields["custQuotaId"].Value));
							var toPosId = SocketManager.dbConfig.POSID;
							var comCode = SocketManager.dbConfig.COMCODE;
							var isPrint = false;
							var tranType = "411";
							WebUtility.ESC.PutESC(ref portalRs, toPosId, comCode, ref escError, ref escMsg, ref escErrMsg, isPrint, tranType, (long)voucherRs.Fields["B"].Value, false);
							SocketManager.threadWriteToFile.Enqueue(new EventLog("CMDGetTransaction", "PUT ESC: " + (escError ? string.Format("ERR - {0}", escErrMsg) : "OK")));
							// contractNo goes through Convert.ToInt64 before becoming a string, so
							// a numeric 12345.0 becomes "12345".
							WebUtility.ESC.PutPortalWithAuthen(ref portalRs, ref portalError, ref portalMsg, ref portalRptMsg, Convert.ToInt64(voucherRs.Fields["contractNo"].Value).ToString(), voucherRs.Fields["N"].Value.ToString(), (long)voucherRs.Fields["B"].Value, Utils.BigTxnId(voucherRs.Fields["txnid"].Value), false, ref longQ2Inuse, ref prList, ref portalLog, voucherRs.Fields["plxid"].Value.ToString(), SocketManager.dbConfig.COMCODE, SocketManager.dbConfig.POSC, SocketManager.dbConfig.POSNAME, voucherRs.Fields["SysU"].Value.ToString(), voucherRs.Fields["licenseid"].Value.ToString(), "", false);
							SocketManager.threadWriteToFile.Enqueue(new EventLog("CMDGetTransaction", "PUT PORTAL: " + (portalError ? "ERR" : "OK")));
							SocketManager.threadWriteToFile.Enqueue(new EventLog("CMDGetTransaction", "PUT PORTAL LOG: " + portalLog.Replace("<textarea>", "\n\r").Replace("</textarea>", "")));
							// portalRptMsg is logged only when the portal call reported an error.
							if (portalError)
							{
								SocketManager.threadWriteToFile.Enqueue(new EventLog("CMDGetTransaction", "PUT PORTAL MSG: " + portalRptMsg));
							}
							try
							{
								// Egasref is set to B after both calls whether they reported
								// errors or not, which removes the row from the "EgasRef is null"
								// query above.
								recordset.Open(string.Format("Update Paylog set Egasref = {0} Where txnid = {1}", voucherRs.Fields["B"].Value, Utils.BigTxnId(voucherRs.Fields["txnid"].Value)));
							}
							finally
							{
								if (recordset.State != (int)ObjectStateEnum.adStateClosed)
								{
									recordset.Close();
								}
							}
							// Removes the handled id, so ",101,102," becomes ",102," and then ","
							// once every id has been matched.
							strTxnId = strTxnId.Replace(voucherRs.Fields["txnid"].Value.ToString() + ",", "");
							voucherRs.MoveNext();
						}
						// Any id left over had no T2011 match. Setting its Egasref to -1 also
						// takes it out of the selection on later runs.
						if (strTxnId != ",")
						{
							try
							{
								recordset.Open(string.Format("Update Paylog set Egasref = -1 Where txnid in ({0})", strTxnId.Trim(',')));
							}
							finally
							{
								if (recordset.State != (int)ObjectStateEnum.adStateClosed)
								{
									recordset.Close();
								}
							}
						}
					}
					catch (Exception ex)
					{
						SocketManager.threadWriteToFile.Enqueue(new ErrorLog("Function 'CMDCloseWorkePeriodRequest' Exception ResendPortalBHTQ: " + ex.ToString()));
					}
					finally
					{
						// Both recordsets and egasConn are closed here on success and on failure.
						if (voucherRs.State != (int)ObjectStateEnum.adStateClosed)
						{
							voucherRs.Close();
						}
						voucherRs = null;
						if (portalRs.State != (int)ObjectStateEnum.adStateClosed)
						{
							portalRs.Close();
						}
						portalRs = null;
						Common.Utilities.DBUtils.CloseDB(ref egasConn);
					}
				}
			}
			catch (Exception ex)
			{
				SocketManager.threadWriteToFile.Enqueue(new ErrorLog("Function 'CMDCloseWorkePeriodRequest' Exception ResendPortalBHTQ General: " + ex.ToString()));
			}
			// Step four prunes the log tables and then releases everything the method opened.
			try
			{
				// Two DELETE statements in one batch remove rows from S3MEventLog and S3MErrorLog
				// whose AyDate is below SQLgetDate() minus 604800.
				recordset.Open("Delete From S3MEventLog where AyDate < " + (localsetting.SQLgetDate() - 604800L).ToString() + "; Delete From S3MErrorLog where AyDate < " + (localsetting.SQLgetDate() - 604800L).ToString());
				SocketManager.threadWriteToFile.Enqueue(new EventLog("CMDCloseWorkPeriodRequest", "Xóa log DB thành công!"));
			}
			catch (Exception ex)
			{
				SocketManager.threadWriteToFile.Enqueue(new ErrorLog("CMDCloseWorkPeriodRequest", "Xóa log DB không thành công: " + ex.ToString()));
			}
			finally
			{
				// This is the only place agasConn is closed, after all four steps have run.
				if (recordset.State != (int)ObjectStateEnum.adStateClosed)
				{
					recordset.Close();
				}
				recordset = null;
				Common.Utilities.DBUtils.CloseDB(ref agasConn);
			}
		}
        }
    }
}
