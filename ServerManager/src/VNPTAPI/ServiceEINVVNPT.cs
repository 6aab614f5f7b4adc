/*
 * Checks that a work shift is open and issues the e-invoice for an EGAS voucher. createAllVNPT
 * first has EGASTT write and commit the voucher, then posts a JSON invoice request and maps the
 * provider's reply onto a pipe-separated result. Messages and reply values go through clean so
 * they cannot shift that result's fields. A refusal deletes the voucher lines and SaleLog row
 * again, while an unreachable or unreadable provider leaves the voucher in place.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using ADODB;
using Common.Utilities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ServerManager;
using VNPTAPI.Model;

namespace VNPTAPI
{
    public static class ServiceEINVVNPT
    {
        /// <summary>
        /// True when the EGAS work shift exists, has begun by tranDate (WShift.D) and is not closed (WShift.Fin = 1); else false with the reason.
        /// </summary>
        public static bool WShiftIsOpening(string wShiftId, Recordset rs, long tranDate, ref string reason)
        {
            long id;
            // Ids that are not a positive number, such as "-1", fail without a query.
            if (!long.TryParse(wShiftId, out id) || id <= 0)
            {
                reason = "Không xác định được ca làm việc!";
                return false;
            }
            // rs may come in open from earlier use. Closing it first lets Open reuse it, and the
            // finally block closes it again on every exit.
            if (rs.State != (int)ObjectStateEnum.adStateClosed)
                rs.Close();
            try
            {
                rs.Open("Select D, Fin From WShift Where I = " + id, Type.Missing, CursorTypeEnum.adOpenUnspecified, LockTypeEnum.adLockUnspecified, -1);
                // The checks run in this order, so a closed shift that starts after tranDate
                // reports closed, not unopened. A NULL Fin or D reads as 0, which counts as open
                // and already begun.
                if (rs.EOF)
                    reason = "Không xác định được ca làm việc!";
                else if (Utilities.Utils.CIntNull(rs.Fields["Fin"].Value) == 1)
                    reason = "Ca làm việc đã đóng!";
                else if (Utilities.Utils.CLngNull(rs.Fields["D"].Value) > tranDate)
                    reason = "Ca làm việc chưa mở!";
                else
                    return true;
                return false;
            }
            finally
            {
                if (rs.State != (int)ObjectStateEnum.adStateClosed)
                    rs.Close();
            }
        }

        /// <summary>
        /// Creates the EGAS voucher bType in trTab (as EGASTT does) and has the e-invoice provider (DbConfig.InvoiceCfg.EInvUrlCheck,
        /// series = InvoiceCfg.TCode of bType, key fkey = station-txnid-bType) issue its invoice. Answers
        /// "OK|voucher B|00|voucher no|bType|issue date|fkey|series|rcode|invoice no|message",
        /// "ERRH|voucher B|error|voucher no|bType|fkey|series|rcode||message" when the voucher is made but the provider could not be reached
        /// or its answer could not be read,
        /// "ERRC|message" when the voucher could not be made or the provider refused the invoice (the voucher is then taken back).
        /// </summary>
        public static string createAllVNPT(string bType, string trTab, List<PrEgas> listPrEgas, string custCode, string taxCode, string name, string address,
            string email, string stationCode, string wsCode, Connection conn, ref StringBuilder log, decimal txnId, long transDate, string payMethod,
            string mode, int p17, string plxidType, string customerId, VehicleInfo vehicleInfo = null, bool p21 = false)
        {
            try
            {
                // EGASTT commits its own transaction, so from here on the voucher exists in the
                // database even if the invoice step fails.
                string voucher = new EGASTT(stationCode, wsCode, conn, transDate, txnId).createEgasTransaction(bType, 1, trTab, listPrEgas, custCode, taxCode, name,
                    address, email, log, payMethod, mode, p17, plxidType, customerId, vehicleInfo, p21);
                string[] v = voucher.Split('|');
                // A non-OKC answer is passed on with its bars replaced; for example, "ERRC|reason"
                // becomes "ERRC|ERRC/reason".
                if (v[0] != "OKC")
                    return "ERRC|" + clean(voucher);
                // v[1] is the document id B and v[2] the voucher number; rcode is empty when
                // EGASTT's answer has only three parts.
                string transNo = v[1], pagi = v[2], rcode = v.Length > 3 ? clean(v[3]) : "";
                // txnid is printed without decimals, so station S01, txnid 123 and type E422 give
                // the key "S01-123-E422".
                string txn = txnId.ToString("0", CultureInfo.InvariantCulture), fkey = stationCode + "-" + txn + "-" + bType;
                // The series is the first TCode entry whose Type equals bType; without config or a
                // match it is empty and is still sent.
                string series = SocketManager.dbConfig?.InvoiceCfg?.TCode?.FirstOrDefault(t => t.Type == bType)?.Value ?? "";
                JArray lines = new JArray();
                foreach (PrEgas pr in listPrEgas)
                    lines.Add(new JObject { ["productId"] = pr.productId, ["quantity"] = pr.soluong, ["price"] = pr.donGia, ["amount"] = pr.dispamt });
                JObject body = new JObject
                {
                    ["fkey"] = fkey, ["series"] = series, ["voucherType"] = bType, ["voucherNo"] = pagi, ["txnid"] = txn,
                    ["buyer"] = new JObject { ["code"] = custCode, ["taxCode"] = taxCode ?? "", ["name"] = name ?? "", ["address"] = address ?? "", ["email"] = email ?? "" },
                    ["vehicle"] = vehicleInfo == null ? null : JObject.FromObject(vehicleInfo), ["payMethod"] = payMethod,
                    ["lines"] = lines, ["total"] = listPrEgas.Sum(pr => pr.dispamt)
                };
                string url = SocketManager.dbConfig?.InvoiceCfg?.EInvUrlCheck ?? "", errMsg = "", request = body.ToString(Formatting.None);
                // Waits up to 30000 ms. A non-empty errMsg gives ERRH below, and the voucher is
                // kept.
                string reply = AjaxCall.webRequest(url, request, "", "POST", "application/json", 30000, ref errMsg);
                log.Append(" EINV " + url + ": " + request + " => " + (errMsg != "" ? errMsg : reply));
                if (errMsg != "")
                    return string.Join("|", "ERRH", transNo, clean(errMsg), pagi, bType, fkey, series, rcode, "", "Chưa phát hành được hóa đơn: " + clean(errMsg));
                JObject r;
                // A reply that is not JSON also gives ERRH, with the parse error as the reason.
                try { r = JObject.Parse(reply); }
                catch (JsonException ex) { return string.Join("|", "ERRH", transNo, clean(ex.Message), pagi, bType, fkey, series, rcode, "", "Chưa phát hành được hóa đơn: " + clean(ex.Message)); }
                // Only code "00" counts as issued; a missing code reads as null and is treated as
                // a refusal.
                if ((string)r["code"] != "00")
                {
                    // Both deletes run as one command keyed by B. They remove every line of the
                    // voucher and the SaleLog row that links it to the txnid.
                    conn.Execute("Delete From " + trTab + " Where B = " + long.Parse(transNo) + "; Delete From CHXD.SaleLog Where EgasRefID = " + long.Parse(transNo), out object rows);
                    return "ERRC|" + clean("Hóa đơn bị từ chối (" + r["code"] + "): " + r["message"]);
                }
                // A missing issueDate, invoiceNo or message becomes an empty field through clean.
                return string.Join("|", "OK", transNo, "00", pagi, bType, clean((string)r["issueDate"]), fkey, series, rcode, clean((string)r["invoiceNo"]), clean((string)r["message"]));
            }
            catch (Exception ex)
            {
                // Failures from voucher creation, request building, parsing B or the delete end
                // here. The full exception goes to the log, and only its message goes to the
                // caller.
                log.Append(" createAllVNPT: " + ex);
                return "ERRC|" + clean(ex.Message);
            }
        }

        private static string clean(string text)
        {
            // Null becomes empty and '|' becomes '/'; for example, "a|b" becomes "a/b".
            return (text ?? "").Replace("|", "/");
        }
    }
}
