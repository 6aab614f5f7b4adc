/*
 * Carries the state of one sale, from requested quantity and amount through command, returned
 * values, payment and printing, and turns that state into SQL INSERT text for the S3PayLog and
 * S3Log tables. Unset nullable fields become the SQL literal null; strings are quoted after
 * EscapeSql doubles their single quotes, and those in N'...' become Unicode literals; decimals use
 * the invariant culture. Clone gives callers a copy they can change without touching the original.
 */
using System;
using System.Globalization;

namespace Common.Model
{
    public class SaleCommand : ICloneable
    {
        /// <summary>
        /// MemberwiseClone is shallow, but every property is a value type, a nullable value type or
        /// an immutable string, so setting a property on the copy leaves the original unchanged.
        /// </summary>
        public object Clone()
        {
            return this.MemberwiseClone();
        }

        public Int32 ClientId { get; set; }
        public Int64 PAYID { get; set; }
        public Int64 S3ID { get; set; }
        public string POSID { get; set; }
        public Int64 WShiftId { get; set; }
        public Int64 ProductId { get; set; }
        public String ProductName { get; set; }
        public Int64 TDHID { get; set; }
        public string PumpSeri { get; set; }
        public Decimal? Price { get; set; }
        public Decimal? REQQty { get; set; }
        public Decimal? REQAmt { get; set; }
        public Int64? cmdTime { get; set; }
        public Decimal? cmdQty { get; set; }
        public Decimal? cmdAmt { get; set; }
        public Int64? retTime { get; set; }
        public Decimal? retQty { get; set; }
        public Decimal? retAmt { get; set; }
        public int? PAYState { get; set; }
        public int? JobState { get; set; }
        public Int32? PrevState { get; set; }
        public int? IsPrinting { get; set; }
        public Int32? PrintState { get; set; }
        public string POSIP { set; get; }
        public string BANKSVR { set; get; }
        public Int32? TerminalId { set;get; }
        public string PAYRefNo { get; set; }
        public string PAYInfo { get; set; }
        public string CustTel { set; get; }
        public string BankCode { set; get; }
        public string ReqStr { get; set; }
        public Int64? PAYReqDate { set; get; }
        public Int64? PAYResDate { set; get; }
        public Decimal PAYAmt { set; get; }
        public string ReqType { get; set; }
        public Int64? MerchantId { get; set; }
        public string CardHolderName { get; set; }
        public string ResCode { set; get; }
        public string ResStr { set; get; }
        public Int64 SysD { get; set; }
        public int? T { get; set; }
        public bool? Confirmed { get; set; }
        public int StationNo { get; set; }
        public string CardVendorNumber { get; set; }
        public string CardNumber { get; set; }
        public string CardType { get; set; }
        public double? discount { get; set; }

        public String PaymentCode { get; set; }

        public string EIV_CardCode { get; set; }
        public string EIV_TaxCode { get; set; }
        public string EIV_InfoStr { get; set; }

        // thông tin hóa đơn điện tử.
        public string EIV_InvoiceNo { get; set; }

        /// <summary>
        /// Doubles each single quote so the value can sit inside a quoted SQL literal, e.g. it's
        /// becomes it''s; null stays null.
        /// </summary>
        private static string EscapeSql(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Builds one INSERT for S3PayLog whose 29 values must line up position by position with
        /// the column list: PAYID fills I, TDHID fills PumpId, EIV_InvoiceNo fills PAYAcct,
        /// WShiftId fills WSId, and S3Id and SysU are always null.
        /// </summary>
        public string ToSQLS3PayLog()
        {
            try
            {
                // Decimals use InvariantCulture, so 12.5 is written as 12.5 even where the current
                // culture would write 12,5 and split one value into two. PAYAmt is not nullable
                // and is always written as a number; PAYRefNo, PAYInfo, ReqStr, ResStr and
                // CardHolderName get N'' literals, the other strings plain quotes.
                return "INSERT INTO [S3PayLog] ([I] ,[S3Id] ,[POSId] ,[ProductId] ,[PumpId] ,[TerminalId] ,[REQQty] ,[REQAmt] ,[PAYRefNo] ,[PAYReqDate] ,[PAYResDate] ,[PAYAmt] ,[PAYInfo] ,[PAYAcct] ,[CustTel] ,[BankCode] ,[PAYState] ,[PrintState] ,[ReqStr] ,[ResStr] ,[MerchantId] ,[ResCode] ,[CardHolderName] ,[ReqType] ,[WSId] ,[T] ,[ClientId] ,[SysD] ,[SysU]) VALUES (" +
                 PAYID.ToString() + " , null ," + (POSID != null ? "'" + EscapeSql(POSID) + "'" : "null") + " ," + ProductId.ToString() + " ," + TDHID.ToString() + " ," + (TerminalId != null ? TerminalId.ToString() : "null") + " ," +
                 (REQQty != null ? REQQty.Value.ToString(CultureInfo.InvariantCulture) : "null") + " ," + (REQAmt != null ? REQAmt.Value.ToString(CultureInfo.InvariantCulture) : "null") + " ," + (PAYRefNo != null ? "N'" + EscapeSql(PAYRefNo) + "'" : "null") + " ," + (PAYReqDate != null ? PAYReqDate.ToString() : "null") + " ," + (PAYResDate != null ? PAYResDate.ToString() : "null") + " ," + PAYAmt.ToString(CultureInfo.InvariantCulture) + " ," + (PAYInfo != null ? "N'" + EscapeSql(PAYInfo) + "'" : "null") + " ," + (EIV_InvoiceNo != null ? "'" + EscapeSql(EIV_InvoiceNo) + "'" : "null") + " ," + (CustTel != null ? "'" + EscapeSql(CustTel) + "'" : "null") + " ," + (BankCode != null ? "'" + EscapeSql(BankCode) + "'" : "null") + " ," +
               (PAYState != null ? PAYState.ToString() : "null") + // trang thái thanh toán
               " ," +
               (PrintState != null ? PrintState.ToString() : "null") + // trạng thái in
               " ," + (ReqStr != null ? "N'" + EscapeSql(ReqStr) + "'" : "null") + " ," + (ResStr != null ? "N'" + EscapeSql(ResStr) + "'" : "null") + " ," + (MerchantId != null ? MerchantId.ToString() : "null") + " ," + (ResCode != null ? "'" + EscapeSql(ResCode) + "'" : "null") + " ," + (CardHolderName != null ? "N'" + EscapeSql(CardHolderName) + "'" : "null") + " ," + (ReqType != null ? "'" + EscapeSql(ReqType) + "'" : "null") + " ," + WShiftId.ToString() + " ," + (T != null ? T.ToString() : "null") + " ," + ClientId.ToString() + " ," + SysD.ToString() + " ,null)";
            }
            catch (Exception) { }

            // Reached only if building the string throws; callers then get an empty string instead
            // of an exception.
            return "";
        }

        /// <summary>
        /// Builds one INSERT for S3Log with 19 columns: S3ID fills I, JobState fills jobStatus,
        /// PAYState fills paidStatus, and sysU and PrintState are always null; cmdQty is not
        /// written. CardNumber becomes null when null or empty, unlike the other strings, and the
        /// double discount uses the invariant culture like the decimals.
        /// </summary>
        public string ToSQLS3Log()
        {
            try
            {
                return "INSERT INTO [S3Log] ([I] ,[POS] ,[WShift] ,[PumpTDHID] ,[ProductI] ,[SalePrice] ,[cmdAmt] ,[retAmt] ,[retQty] ,[cmdTime] ,[retTime] ,[jobStatus] ,[sysU] ,[prevStatus] ,[paidStatus] ,[PAYId] ,[PrintState] ,[CardNumber] ,[discount])VALUES (" + S3ID.ToString() + " ," + (POSID != null ? "'" + EscapeSql(POSID) + "'" : "null") + " ," + WShiftId.ToString() + " ," + TDHID.ToString() + " ," + ProductId.ToString() + " ," + (Price != null ? Price.Value.ToString(CultureInfo.InvariantCulture) : "null") + " ," + (cmdAmt != null ? cmdAmt.Value.ToString(CultureInfo.InvariantCulture) : "null") + " ," + (retAmt != null ? retAmt.Value.ToString(CultureInfo.InvariantCulture) : "null") + " ," + (retQty != null ? retQty.Value.ToString(CultureInfo.InvariantCulture) : "null") + " ," + (cmdTime != null ? cmdTime.ToString() : "null") + " ," + (retTime != null ? retTime.ToString() : "null") + " ," + (JobState != null ? JobState.ToString() : "null") + " ,null ," + (PrevState != null ? PrevState.ToString() : "null") + " ," + (PAYState != null ? PAYState.ToString() : "null") + " ," + PAYID.ToString() + " ,null," + (CardNumber != null && CardNumber != string.Empty ? "'" + EscapeSql(CardNumber) + "'" : "null") + " ," + (discount != null ? discount.Value.ToString(CultureInfo.InvariantCulture) : "null") + " ) ";
            }
            catch (Exception) { }

            // As with ToSQLS3PayLog, an empty string means building the statement failed.
            return "";
        }
    }
}
