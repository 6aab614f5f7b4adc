/*
 * Reads the pump, payment and unit log rows of one transaction with PumpTranType 4 and turns each
 * payment row into a PrEgas record for voucher creation. Header values from the first row are
 * passed back through the ref and out parameters. Records are built only when that row's EgasRef
 * is empty or "-1". ResultType "1" takes every payment row as paid, while ResultType "2" spreads
 * the pump's returned quantity over the rows in PayLog order and recomputes amounts when the pump
 * returned less than it was commanded. The caller's Recordset is opened here and closed on both
 * the success and failure paths.
 */
using ADODB;
using BOSL;
using Common;
using Common.Utilities;
using System;
using System.Collections.Generic;
using System.Numerics;
using VNPTAPI.Model;
using VNPTAPI.Utilities;

namespace ServerManager.Controller
{
    public partial class CMDPumpCompleteRequest
    {
        /// <summary>
        /// The caller's orderAmount, actualamount and actualquantity are added to rather than
        /// reset, so they must start at zero for a per-transaction total. trType, wsId and
        /// britetorId are only assigned when records are built; otherwise they keep the caller's
        /// values. The returned list is empty when there are no rows, when EgasRef holds a value
        /// other than empty or "-1", or when ResultType is neither "1" nor "2".
        /// </summary>
        public static List<PrEgas> getListPrEgasToCreateVoucher(BigInteger txnid, Recordset RS, ADODB.Connection conn,
            ref string trType, ref string wsId,
            ref string britetorId, ref decimal orderAmount, ref decimal actualamount, ref decimal actualquantity,
            out string egasId, ref string licenseid, ref string cardNumber,
            ref string tranType, ref string prdC, ref string prdN,
            out bool isNotSendBRITETOR,
            out long pumpLogStartTime, ref string plxidOfPointCust)
        {
            // actualPrice is only filled in the ResultType "2" branch, where it holds the pump's
            // SalePrice for comparison with the paid price.
            decimal orderPrice = 0, actualPrice = 0;
            List<PrEgas> listPrEgas = new List<PrEgas>();
            egasId = "";
            isNotSendBRITETOR = false;
            pumpLogStartTime = 0;
            try
            {
                // COALESCE prefers the PayLog product, pump, POS and shift values over the PumpLog
                // ones. Only UnitLog rows with Flag = 1 join. Ordering by PayLog id fixes the
                // order in which the ResultType "2" branch hands out the returned quantity.
                String sqlToGetListPrEgas = String.Format(@"SELECT COALESCE(Pa.ProductId, Pu.ProductI) prdId, P.I prodIdStr, P.N prdN, COALESCE(Pa.PumpId, Pu.PumpTDHID) pumpId, 
                            COALESCE(Pa.POSId, Pu.POS) posId, COALESCE(Pa.WSId, Pu.WShift) wshiftId, PayPrice, PAYQty, PAYAmt, Pu.retQty, 
                            Pu.SalePrice, Pu.cmdAmt, Pu.retAmt, Pa.TrType, Pa.SysU, Pa.CustCode, Pa.ResultType, Pa.EgasRef, Pa.licenseid, 
                            Pa.BankCode, Pa.CardNumber, Pa.T, Pa.I PaylogId, Pa.var2 ContractNo, Pa.var3 quotaId, COALESCE(Pa.sendBRITETORStatus, -1) sendBRITETORStatus,
                            Uni.I LogID, Uni.PumpIdEgas2 PumpIdEgas, Pu.cmdTime, Pu.cmdQty, Pu.retTime,COALESCE(Uni.StartTime, Uni.AyDate) StartTime, Pa.PumpTranType, Pa.MerchantId, Pa.TerminalId,
                            Pa.CalAmt SendBRITETORAmt, Pa.posworkperiod, Pa.sendBRITETORMsg, Pa.ClientId, CreditCust, IVCust, PointCust, PLXIDOfPointCust, ToCust, CustQuotaId, COALESCE(Pa.i3, -1) vehicleType, Pa.OrderCode, Pa.OrderId, Pa.PayInfo, Pa.BritetorIdType, Pa.TaxNumber
                            FROM PumpLog Pu inner join PayLog Pa on Pu.I = Pa.TxnId  
                            Inner join UnitLog Uni on Uni.txnid = Pu.I And Uni.Flag = 1
                            Left join P On P.C = COALESCE(Pa.ProductId, Pu.ProductI)
                            Where Pa.PumpTranType = {0} And Pa.TxnID = {1}
                            ORDER BY Pa.I", "4", txnid);

                // The cursor and lock types are left unspecified, and the last argument is -1, so
                // the provider's defaults apply.
                RS.Open(sqlToGetListPrEgas, Type.Missing, CursorTypeEnum.adOpenUnspecified, LockTypeEnum.adLockUnspecified, -1);
                if (!RS.EOF)
                {
                    // The status is wrapped in commas before the search so that only whole codes
                    // match. For example, "-101" gives ",-101," and sets the flag to true, while
                    // "-10" gives ",-10," and sets it to false. A NULL status arrives as -1 from
                    // the COALESCE in the query.
                    isNotSendBRITETOR = ",-1,-101,-111,".Contains("," + RS.Fields["sendBRITETORStatus"].Value.ToString() + ",") ? true : false;
                    Console.WriteLine(isNotSendBRITETOR);
                    egasId = RS.Fields["EgasRef"].Value.ToString();
                    licenseid = RS.Fields["licenseid"].Value.ToString();
                    cardNumber = RS.Fields["CardNumber"].Value.ToString();
                    tranType = RS.Fields["T"].Value.ToString();
                    prdC = RS.Fields["prdId"].Value is DBNull ? "" : RS.Fields["prdId"].Value.ToString();
                    prdN = RS.Fields["prdN"].Value is DBNull ? "" : RS.Fields["prdN"].Value.ToString();
                    pumpLogStartTime = Utils.CLngNull(RS.Fields["startTime"].Value);
                    // The header values above are always set from the first row. The per-row
                    // records below are built only when EgasRef is empty or "-1".
                    if (egasId == "" || egasId == "-1")
                    {
                        trType = RS.Fields["TrType"].Value.ToString();
                        // A NULL retQty or retAmt turns into an empty string, which Decimal.Parse
                        // rejects. That exception reaches the catch block, is logged and is
                        // rethrown.
                        decimal remainQuantity = Decimal.Parse(RS.Fields["retQty"].Value.ToString());
                        decimal remainAmount = Decimal.Parse(RS.Fields["retAmt"].Value.ToString());
                        decimal quantity = 0, amt = 0, cmdAmount = 0, retAmount = 0;
                        long txId = 0, paylogId;
                        string contractNo, custQuotaId;
                        // Once any row's paid price differs from SalePrice, this stays true for
                        // all later rows. Those rows then price by orderPrice times quantity
                        // instead of taking the remaining amount.
                        bool priceChanged = false;
                        wsId = RS.Fields["wshiftId"].Value.ToString();
                        britetorId = RS.Fields["CustCode"].Value.ToString();
                        String prodIdStr = "";
                        String resultType = RS.Fields["ResultType"].Value.ToString();
                        PrEgas prEgas;
                        // ResultType is read once from the first row and selects the branch for
                        // every row of the transaction.
                        if (resultType == "1")
                        {
                            while (!RS.EOF)
                            {
                                // A NULL PAYAmt counts as 0, but PAYQty and PayPrice below are
                                // parsed without a NULL check and throw when missing.
                                amt = RS.Fields["PAYAmt"].Value is DBNull ? 0 : Decimal.Parse(RS.Fields["PAYAmt"].Value.ToString());
                                orderAmount = orderAmount + amt;
                                quantity = Decimal.Parse(RS.Fields["PAYQty"].Value.ToString());
                                orderPrice = Decimal.Parse(RS.Fields["PayPrice"].Value.ToString());
                                txId = RS.Fields["SysU"].Value is DBNull ? 0 : Int64.Parse(RS.Fields["SysU"].Value.ToString());
                                paylogId = RS.Fields["PaylogId"].Value is DBNull ? 0 : Int64.Parse(RS.Fields["PaylogId"].Value.ToString());
                                prodIdStr = RS.Fields["prodIdStr"].Value is DBNull ? "" : RS.Fields["prodIdStr"].Value.ToString();
                                contractNo = RS.Fields["ContractNo"].Value is DBNull ? "" : RS.Fields["ContractNo"].Value.ToString();
                                custQuotaId = RS.Fields["quotaId"].Value is DBNull ? "0" : RS.Fields["quotaId"].Value.ToString();
                                plxidOfPointCust = Utils.StrNull(RS.Fields["PLXIDOfPointCust"].Value);

                                // This branch passes the literal 5 in the position where the
                                // ResultType "2" branch passes the T column.
                                prEgas = new PrEgas(prodIdStr, prdC, prdN,
                                                            orderPrice, amt, quantity,
                                                            txId, licenseid, paylogId,
                                                            contractNo, custQuotaId,
                                                            Utils.StrNull(RS.Fields["LogID"].Value),
                                                            Utils.CLngNull(RS.Fields["PumpIdEgas"].Value),
                                                            0,
                                                            Utils.CLngNull(RS.Fields["cmdTime"].Value),
                                                            Utils.DecimNull(RS.Fields["cmdAmt"].Value),
                                                            Utils.DecimNull(RS.Fields["cmdQty"].Value),
                                                            Utils.CLngNull(RS.Fields["retTime"].Value),
                                                            Utils.DecimNull(RS.Fields["retAmt"].Value),
                                                            Utils.DecimNull(RS.Fields["retQty"].Value),
                                                            Utils.CLngNull(RS.Fields["startTime"].Value),
                                                            Utils.CLngNull(RS.Fields["PumpTranType"].Value),
                                                            Utils.StrNull(RS.Fields["MerchantId"].Value),
                                                            Utils.StrNull(RS.Fields["TerminalId"].Value),
                                                            Utils.DecimNull(RS.Fields["SendBRITETORAmt"].Value),
                                                            Utils.CLngNull(RS.Fields["ResultType"].Value),
                                                            Utils.StrNull(RS.Fields["posworkperiod"].Value),
                                                            Utils.CLngNull(RS.Fields["sendBRITETORStatus"].Value),
                                                            Utils.StrNull(RS.Fields["sendBRITETORMsg"].Value),
                                                            Utils.DecimNull(RS.Fields["SalePrice"].Value),
                                                            5,
                                                            Utils.CIntNull(RS.Fields["ClientId"].Value));
                                // The custQuotaId property is overwritten here from the
                                // CustQuotaId column. The quotaId value (var3) reaches the record
                                // only through the constructor argument. This branch sets fewer
                                // extra properties than the ResultType "2" branch; for example,
                                // BankCode, PayInfo and the order fields are not set.
                                prEgas.creditCustId = Utils.CLngNull(RS.Fields["CreditCust"].Value);
                                prEgas.ivCustId = Utils.CLngNull(RS.Fields["IVCust"].Value);
                                prEgas.pointCustId = Utils.CLngNull(RS.Fields["PointCust"].Value);
                                prEgas.plxidOfPointCust = plxidOfPointCust;
                                prEgas.toCustId = Utils.CLngNull(RS.Fields["ToCust"].Value);
                                prEgas.custQuotaId = Utils.CLngNull(RS.Fields["CustQuotaId"].Value);
                                prEgas.vehicleType = Utils.CLngNull(RS.Fields["vehicleType"].Value);
                                prEgas.tranType = Utils.StrNull(RS.Fields["T"].Value);
                                listPrEgas.Add(prEgas);
                                // In this branch the actual totals simply equal the paid totals,
                                // summed row by row.
                                actualamount = actualamount + amt;
                                actualquantity = actualquantity + quantity;
                                RS.MoveNext();
                            }
                        }
                        else if (resultType == "2")
                        {
                            // The loop stops at the end of the rows or once the returned quantity
                            // is used up, and later rows get no record. For example, with retQty
                            // 30 and two rows of PAYQty 20, the first row gets 20, the second gets
                            // min(20, 10) = 10, and a third row would be skipped.
                            while (!RS.EOF && remainQuantity > 0)
                            {
                                amt = RS.Fields["PAYAmt"].Value is DBNull ? 0 : Decimal.Parse(RS.Fields["PAYAmt"].Value.ToString());
                                orderAmount = orderAmount + amt;

                                quantity = Math.Min((decimal)Decimal.Parse(RS.Fields["PAYQty"].Value.ToString()), remainQuantity);

                                // TryParse sets the out value to 0 when parsing fails, so a NULL
                                // price or amount is treated as 0 rather than throwing.
                                Decimal.TryParse(RS.Fields["PayPrice"].Value.ToString(), out orderPrice);
                                Decimal.TryParse(RS.Fields["SalePrice"].Value.ToString(), out actualPrice);
                                Decimal.TryParse(RS.Fields["cmdAmt"].Value.ToString(), out cmdAmount);
                                Decimal.TryParse(RS.Fields["retAmt"].Value.ToString(), out retAmount);

                                txId = RS.Fields["SysU"].Value is DBNull ? 0 : Int64.Parse(RS.Fields["SysU"].Value.ToString());
                                paylogId = RS.Fields["PaylogId"].Value is DBNull ? 0 : Int64.Parse(RS.Fields["PaylogId"].Value.ToString());
                                if (orderPrice != actualPrice)
                                {
                                    priceChanged = true;
                                }
                                // cmdAmt and retAmt come from PumpLog and repeat on every joined
                                // row. When the pump returned less than commanded, amt is
                                // recomputed. Otherwise it keeps the row's PAYAmt.
                                if (retAmount < cmdAmount)
                                {
                                    if (orderPrice == actualPrice && !priceChanged)
                                    {
                                        // remainAmount starts at retAmt and drops by each row's
                                        // amt, so this row takes whatever amount is left, rounded
                                        // to a whole unit. For example, 150000.5 becomes 150001.
                                        amt = Math.Round(remainAmount, MidpointRounding.AwayFromZero);
                                    }
                                    else
                                    {
                                        // Example: price 24350 and quantity 10.5 give 255675.
                                        // Rounding is to zero decimals with halves going away from
                                        // zero.
                                        amt = Math.Round(orderPrice * quantity, MidpointRounding.AwayFromZero);
                                    }
                                }
                                prodIdStr = RS.Fields["prodIdStr"].Value is DBNull ? "" : RS.Fields["prodIdStr"].Value.ToString();
                                contractNo = RS.Fields["ContractNo"].Value is DBNull ? "" : RS.Fields["ContractNo"].Value.ToString();
                                custQuotaId = RS.Fields["quotaId"].Value is DBNull ? "0" : RS.Fields["quotaId"].Value.ToString();
                                plxidOfPointCust = Utils.StrNull(RS.Fields["PLXIDOfPointCust"].Value);

                                // Unlike the ResultType "1" branch, the T column is passed here,
                                // parsed as a long.
                                prEgas = new PrEgas(prodIdStr, prdC, prdN,
                                                            orderPrice, amt, quantity,
                                                            txId, licenseid, paylogId,
                                                            contractNo, custQuotaId,
                                                            Utils.StrNull(RS.Fields["LogID"].Value),
                                                            Utils.CLngNull(RS.Fields["PumpIdEgas"].Value),
                                                            0,
                                                            Utils.CLngNull(RS.Fields["cmdTime"].Value),
                                                            Utils.DecimNull(RS.Fields["cmdAmt"].Value),
                                                            Utils.DecimNull(RS.Fields["cmdQty"].Value),
                                                            Utils.CLngNull(RS.Fields["retTime"].Value),
                                                            Utils.DecimNull(RS.Fields["retAmt"].Value),
                                                            Utils.DecimNull(RS.Fields["retQty"].Value),
                                                            Utils.CLngNull(RS.Fields["startTime"].Value),
                                                            Utils.CLngNull(RS.Fields["PumpTranType"].Value),
                                                            Utils.StrNull(RS.Fields["MerchantId"].Value),
                                                            Utils.StrNull(RS.Fields["TerminalId"].Value),
                                                            Utils.DecimNull(RS.Fields["SendBRITETORAmt"].Value),
                                                            Utils.CLngNull(RS.Fields["ResultType"].Value),
                                                            Utils.StrNull(RS.Fields["posworkperiod"].Value),
                                                            Utils.CLngNull(RS.Fields["sendBRITETORStatus"].Value),
                                                            Utils.StrNull(RS.Fields["sendBRITETORMsg"].Value),
                                                            Utils.DecimNull(RS.Fields["SalePrice"].Value),
                                                            Utils.CLngNull(RS.Fields["T"].Value),
                                                            Utils.CIntNull(RS.Fields["ClientId"].Value));
                                prEgas.creditCustId = Utils.CLngNull(RS.Fields["CreditCust"].Value);
                                prEgas.ivCustId = Utils.CLngNull(RS.Fields["IVCust"].Value);
                                prEgas.pointCustId = Utils.CLngNull(RS.Fields["PointCust"].Value);
                                prEgas.plxidOfPointCust = plxidOfPointCust;
                                prEgas.toCustId = Utils.CLngNull(RS.Fields["ToCust"].Value);
                                prEgas.custQuotaId = Utils.CLngNull(RS.Fields["CustQuotaId"].Value);
                                prEgas.vehicleType = Utils.CLngNull(RS.Fields["vehicleType"].Value);
                                // These properties are set only in this branch. CustCardHash
                                // receives the CardNumber column.
                                prEgas.BankCode = Utils.StrNull(RS.Fields["BankCode"].Value);
                                prEgas.CustCardHash = Utils.StrNull(RS.Fields["CardNumber"].Value);
                                prEgas.tranType = Utils.StrNull(RS.Fields["T"].Value);
                                prEgas.PayInfo = Utils.StrNull(RS.Fields["PayInfo"].Value);
                                prEgas.BritetorIdType = Utils.StrNull(RS.Fields["BritetorIdType"].Value);
                                prEgas.TaxNumber = Utils.StrNull(RS.Fields["TaxNumber"].Value);
                                prEgas.OrderCode = Utils.StrNull(RS.Fields["OrderCode"].Value);
                                prEgas.OrderId = Utils.StrNull(RS.Fields["OrderId"].Value);
                                listPrEgas.Add(prEgas);
                                // If the pump returned at least the commanded amount, the row's
                                // amt is added to the total.
                                if (cmdAmount <= retAmount)
                                {
                                    actualamount = actualamount + amt;
                                }
                                else
                                {
                                    if (orderPrice == actualPrice)
                                    {
                                        // This assigns rather than adds. It replaces the running
                                        // total, including anything the caller passed in, with the
                                        // pump's returned amount.
                                        actualamount = retAmount;
                                    }
                                    else
                                    {
                                        // When prices differ, the running total grows by this
                                        // row's rounded price times quantity, the same figure
                                        // computed for amt above.
                                        actualamount = actualamount + (Math.Round(orderPrice * quantity, MidpointRounding.AwayFromZero));
                                    }
                                }
                                actualquantity = actualquantity + quantity;
                                // Reducing the remaining quantity and amount here caps the next
                                // row's quantity and sets what the next same-price row will take
                                // as its amount.
                                remainQuantity = remainQuantity - quantity;
                                remainAmount = remainAmount - amt;
                                RS.MoveNext();
                            }
                        }
                    }
                }
                // The success path closes the Recordset here. The finally block then sees it
                // closed and skips its own close.
                RS.Close();
            }
            catch (Exception ex)
            {
                // The exception, including its text, is queued to the file-writing log. It is then
                // rethrown with "throw;" so the caller sees the original stack trace.
                SocketManager.threadWriteToFile.Enqueue(new ErrorLog("CMDPumpCompleteRequest", "Lỗi khi lấy dữ liệu bơm: " + ex));
                throw;
            }
            finally
            {
                // On the failure path the Recordset may still be open. The state check avoids
                // closing an already closed Recordset a second time.
                if (RS.State != (int)ObjectStateEnum.adStateClosed)
                {
                    RS.Close();
                }
            }
        // Records are in PayLog order. In the ResultType "2" branch, the quantities sum to at most
        // the pump's returned quantity.
        return listPrEgas;
        }
    }
}
