/*
 * Looks up the 412 sale price of one product for a customer at a point of sale on a transaction
 * date, using the caller's ADODB recordset for several queries in turn. It first finds the
 * customer-POS link to get a pricing group, a credit id and a discount level. It then picks a
 * latest base price and subtracts either a PC8 discount or a contract discount. Each query is
 * logged through SocketManager.threadWriteToFile before it runs. Any exception is logged and
 * swallowed, so callers get 0 when no price is found or an error occurs.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Sockets;
using Common.Utilities;
using Newtonsoft.Json;
using VNPTAPI;


using WebUtility;
using VNPTAPI.Utilities;
namespace ServerManager.Controller
{
    public partial class CMDVerifyProductRequest
    {
		/// <summary>
		/// RefI is written only when a price row is found; otherwise it keeps the caller's value.
		/// </summary>
		public static decimal getPrice412ESC(long custId, long posId, long tranDate, long productid, ADODB.Recordset RS, ref string RefI)
        {
            //giá bán 412
            var saleGPrice = 0m;
            try
            {
                // Truncates to the start of the day, e.g. 90000 becomes 86400.
                var CalDate = ((int)tranDate /86400)*86400;
                string pricingGroup = "-1";
                var daysel = "";
                var serviceClass = "411";
                var cType = "0";
                string FK2Table = "";
                // When this lookup yields "-1", the Role filter is left out of the query below.
                string roleShortCode = VNPTAPI.Utilities.Utils.getSQLVal(RS, "Select Top 1 CreditArea from BOS.TT where C = '" + serviceClass + "'");
                // Rows whose ARMD.toDate is zero or less sort as 50, and only the first row is
                // read.
                String SQL = "Select PricingGrp,CPeriod,ArmotizationRule,ARMD.toDate,PayDate,cust2POS.Role, Cust2POS.I, creditI, Cust2POS.DLevel From v_Cust2POS Cust2POS Left Join v_ArmRuleDetails ARMD On ArmotizationRule=ARMD.FK Where [=CNOTAM] And Cust=" + custId + " And POS=" + posId + (roleShortCode != "-1" ? String.Format(" And Role={0}", roleShortCode) : "") + " And DateFrom<=" + CalDate + " And DateTo>=" + CalDate + " ORDER BY Case When ARMD.toDate<=0 Then 50 Else ARMD.toDate End";
                SocketManager.threadWriteToFile.Enqueue(new SQLLog("GETPricingGrp 411", SQL.Replace("[=CNOTAM]", "RiskCategory=2")));
                // Tries RiskCategory=2 first and falls back to the other categories only when that
                // returns no row.
                RS.Open(SQL.Replace("[=CNOTAM]", "RiskCategory=2"), Type.Missing);
                if (RS.EOF)
                {
                    SocketManager.threadWriteToFile.Enqueue(new SQLLog("GETPricingGrp 411", SQL.Replace("[=CNOTAM]", "RiskCategory<>2")));
                    RS.Close();
                    RS.Open(SQL.Replace("[=CNOTAM]", "RiskCategory<>2"), Type.Missing);
                }
                if (!RS.EOF) 
                {
                    // A null creditI becomes the literal text null, which is later placed into the
                    // contract-discount query.
                    FK2Table = RS.Fields["creditI"].Value is DBNull ? "null" : Convert.ToString(RS.Fields["creditI"].Value);
                    // "0" selects the PC8 discount path below, and any other level selects the
                    // contract discount.
                    cType = Convert.ToString(RS.Fields["DLevel"].Value) ?? ""; // Lấy loại KH theo chiết khấu
                    if (!(RS.Fields["PricingGrp"].Value is DBNull))
                        pricingGroup = Convert.ToString(RS.Fields["PricingGrp"].Value);
                }
                if(RS.State != (int)ADODB.ObjectStateEnum.adStateClosed)
                    RS.Close();
                // With no usable group from the link row, the customer's own PricingGrp is used
                // through a subquery.
                if(pricingGroup != ""  && pricingGroup != "-1")
                {
                    daysel = " And srcID=" + pricingGroup;
                }
                else
                {
                    daysel = " And srcID=(Select PricingGrp from v_Customer Where I="+custId+")";
                }
                var srcClass = "13110";
                var dstClass = "101015";
                var waterClass = "51111";
                // For each waterClass, srcID, dstID and waterID, keeps the final PC1 or PC3 row
                // with the latest D not after tranDate whose i10 is null or not before it.
                var CP1 = "Select TPrice.* From TPrice Inner Join (Select waterClass, srcID, dstID, waterID, Max(D) As MD From TPrice Where T In ('PC1','PC3') And Fin = 1 And D<="+ tranDate +" And (i10 Is Null Or i10>="+tranDate +") Group By waterClass, srcID, dstID, waterID) MaxDate On TPrice.D=MaxDate.MD And TPrice.waterClass=MaxDate.waterClass And TPrice.srcID=MaxDate.SrcID And TPrice.dstID=maxDate.dstId And TPrice.waterID=maxDate.waterID And Fin = 1 And TPrice.T In ('PC1','PC3')";
                string CP2;
                if (cType == "0")
                {
                    CP2 = "Select waterId As DisWater, i2 As Dis From TPrice Inner Join (Select waterId As water2,Max(D) as D2 From TPrice Where T='PC8' And Fin = 1 And D<=" + tranDate + daysel + " And (i10 Is Null Or i10>=" + tranDate + ") And (dstID=(Select MAR From POS Where I=" + posId + ") And waterID="+productid+") Group By waterID)M2 On waterId=water2 And D=D2 Where T='PC8' And Fin = 1 And D<=" + tranDate + daysel + " And (i10 Is Null Or i10>=" + tranDate + ")";
                }
                else
                {
                    CP2 = $"Select P As DisWater, Discount As Dis From v_CustContractDiscount Where FK={FK2Table}";
                }

                var dstSQLCondPart2 = $" (Select Grp from POS Where I= {posId}) ";
                // Price is i7 minus the discount, or minus 0 when no discount row joins, e.g.
                // 100000 minus 5000 gives 95000.
                SQL = $"Select i7- Coalesce(Dis,0) price, TPL.I refI  From ({CP1}) TPL LEFT JOIN ({CP2})Dis On waterID=DisWater Inner Join v_Pa On waterID=v_Pa.I Inner Join MD.PGrp1 On v_Pa.Grp1=PGrp1.I Where srcClass='{srcClass}' And dstClass='{dstClass}' And waterClass='{waterClass}'[=SRCMATCH]  And (dstID=-1 Or dstID={dstSQLCondPart2}) And waterID={productid}";

                SocketManager.threadWriteToFile.Enqueue(new SQLLog("Get Price412", SQL.Replace("[=SRCMATCH]", daysel)));

                RS.Open(SQL.Replace("[=SRCMATCH]", daysel), Type.Missing);
                if (RS.EOF)
                {
                    RS.Close();
                    // Falls back to the generic SrcID=-1 price when the group-specific one is
                    // missing.
                    RS.Open(SQL.Replace("[=SRCMATCH]", " And SrcID=-1"), Type.Missing);
                }
                if (!RS.EOF)
                {
                    RefI = Convert.ToString(RS.Fields["refI"].Value);
                    // A null price yields 0.
                    saleGPrice = RS.Fields["price"].Value is DBNull ? 0m : decimal.Parse(RS.Fields["price"].Value.ToString());
                }
                RS.Close();
            }
            catch (Exception exce)
            {
                // Errors do not propagate, and saleGPrice keeps whatever value it had.
                SocketManager.threadWriteToFile.Enqueue(new ErrorLog("CMDVerifyProductRequest - getPrice412", "Lỗi lấy giá: " + exce.ToString()));
            }
            finally {
                // Closes the recordset if an exception left it open, so the caller can reuse it.
                if (RS.State > (int)ADODB.ObjectStateEnum.adStateClosed)
                    RS.Close();
            }
            return saleGPrice;
        }
       

    }
}
