using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using ADODB;
using Common.Utilities;
using VNPTAPI.Model;

namespace VNPTAPI
{
    /// <summary>
    /// Creates an EGAS voucher on the station's EGAS connection: one trTab (T2011) line per PrEgas, all under the document id B
    /// (= I of the first line), numbered N = "&lt;type&gt;.&lt;nnnnnn&gt;" per voucher type, and the SaleLog row that links the txnid to B.
    /// The vouchers of the process are made one at a time, so that no two read the same last number or each other's line I.
    /// </summary>
    public class EGASTT
    {
        /// <summary>
        /// Static, so it serializes every EGASTT instance in the process, not just one object.
        /// </summary>
        private static readonly object voucherLock = new object();
        private readonly string stationCode;
        private readonly string wsCode;
        private readonly Connection conn;
        private readonly long transDate;
        private readonly decimal txnId;

        public EGASTT(string stationCode, string wsCode, Connection conn, long transDate, decimal txnId)
        {
            this.stationCode = stationCode;
            this.wsCode = wsCode;
            this.conn = conn;
            // A transDate of 0 or less takes the date from the database.
            this.transDate = transDate > 0 ? transDate : BOSL.localsetting.SQLgetDate();
            this.txnId = txnId;
        }

        /// <summary>
        /// Line columns: D date, T type, E entry kind (1400 for E422, the entry the V422 credit check counts), ET 1, M mode (2), Fin 1,
        /// RefI (EgasRefI, or for E422 the V422 line in SysU), waterID product, DispAmt amount, i5 contract, i6 qty, i7 price, i8 pay type,
        /// i9 credit area of the type, i10 due date (D + contract CPeriod days), i11 licence, i12 customer (plxid), u5 quota, SysU.
        /// Returns "OKC|transno (B)|pagi (N)|rcode (SysU of the first line)", or "ERRC|reason".
        /// </summary>
        public string createEgasTransaction(string bType, int tranKind, string trTab, List<PrEgas> listPrEgas, string custCode, string taxCode, string name,
            string address, string email, StringBuilder log, string payMethod, string mode, long p13, string plxidType, string customerId,
            VehicleInfo vehicleInfo, bool p17)
        {
            // An empty list is rejected before the connection is touched.
            if (listPrEgas == null || listPrEgas.Count == 0)
                return "ERRC|Không có dòng hàng để tạo chứng từ " + bType + "!";
            Recordset rs = new Recordset();
            rs.ActiveConnection = conn;
            bool inTrans = false;
            // The lock covers the whole transaction, from reading the last number to commit or
            // rollback.
            lock (voucherLock)
            try
            {
                conn.BeginTrans();
                inTrans = true;
                // Max compares the text of N, so the numbering relies on the six-digit zero
                // padding below.
                string lastN = Utilities.Utils.getSQLValDefault(rs, "Select Max(N) From " + trTab + " Where T = " + ValidationUtil.valOrNull(bType));
                long seq;
                // "E422.000041" gives 42. Text that does not parse gives 0, so the first voucher
                // is .000001.
                long.TryParse(lastN.Substring(lastN.LastIndexOf('.') + 1), out seq);
                string voucherNo = bType + "." + (seq + 1).ToString("000000");
                string creditArea = number(Utilities.Utils.getSQLValDefault(rs, "Select Top 1 CreditArea From BOS.TT Where C = " + ValidationUtil.valOrNull(bType)));
                long b = 0;
                foreach (PrEgas pr in listPrEgas)
                {
                    string contract = number(pr.ContractNo);
                    string period = number(contract == "null" ? "" : Utilities.Utils.getSQLValDefault(rs, "Select CPeriod From v_Cust2POS Where I = " + contract));
                    // Adds CPeriod days as seconds to the date, e.g. 30 days adds 2,592,000. A
                    // fractional period is truncated. With no contract or no period, i10 is null.
                    string dueDate = period == "null" ? "null" : (transDate + (long)decimal.Parse(period, CultureInfo.InvariantCulture) * 86400).ToString();
                    long refI = pr.EgasRefI > 0 ? pr.EgasRefI : (bType == "E422" ? pr.SysU : 0);
                    execute("Insert into " + trTab + " (B, D, N, T, E, ET, M, Fin, RefI, waterID, DispAmt, i5, i6, i7, i8, i9, i10, i11, i12, u5, SysU) Values ("
                        + (b == 0 ? "null" : b.ToString()) + ", " + transDate + ", " + ValidationUtil.valOrNull(voucherNo) + ", " + ValidationUtil.valOrNull(bType)
                        + ", " + (bType == "E422" ? 1400 : tranKind) + ", 1, " + number(mode) + ", 1, " + (refI > 0 ? refI.ToString() : "null")
                        + ", " + number(pr.productId) + ", " + dec(pr.dispamt) + ", " + contract + ", " + dec(pr.soluong) + ", " + dec(pr.donGia)
                        + ", " + ValidationUtil.valOrNull(payMethod) + ", " + creditArea + ", " + dueDate
                        + ", " + ValidationUtil.valOrNull(pr.licenseId) + ", " + ValidationUtil.valOrNull(custCode) + ", " + number(pr.QuotaId)
                        + ", " + (pr.SysU != 0 ? "N'" + pr.SysU + "'" : "null") + ")");
                    if (b == 0)
                    {
                        b = long.Parse(Utilities.Utils.getSQLValDefault(rs, "Select Max(I) From " + trTab));
                        execute("Update " + trTab + " Set B = I Where I = " + b);
                    }
                }
                // Only the part of wsCode before '-' is looked up. "-1" (not found) is stored as
                // null.
                string wShift = Utilities.Utils.getIdByC("WShift", (wsCode ?? "").Split('-')[0], conn);
                execute("Insert into CHXD.SaleLog (txnid, WShift, EgasRefID, N3) Values (" + txnId.ToString("0") + ", " + number(wShift == "-1" ? "" : wShift)
                    + ", " + b + ", " + (listPrEgas[0].custQuotaId != 0 ? listPrEgas[0].custQuotaId.ToString() : "null") + ")");
                conn.CommitTrans();
                inTrans = false;
                log.Append("Tạo chứng từ " + voucherNo + " (B = " + b + ", " + listPrEgas.Count + " dòng) cho txnid " + txnId.ToString("0") + " tại " + stationCode + ". ");
                return "OKC|" + b + "|" + voucherNo + "|" + listPrEgas[0].SysU;
            }
            catch (Exception ex)
            {
                // Rolls back only if BeginTrans succeeded.
                if (inTrans)
                    conn.RollbackTrans();
                log.Append("Lỗi tạo chứng từ " + bType + " cho txnid " + txnId.ToString("0") + ": " + ex.Message + ". ");
                return "ERRC|" + ex.Message;
            }
        }

        private void execute(string sql)
        {
            object rows;
            conn.Execute(sql, out rows);
        }

        /// <summary>
        /// Anything not a number, including null and "", is written as SQL null. Numbers use '.' as
        /// the decimal point.
        /// </summary>
        private static string number(string value)
        {
            decimal d;
            return decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out d) ? d.ToString(CultureInfo.InvariantCulture) : "null";
        }

        private static string dec(decimal value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }
    }
}
