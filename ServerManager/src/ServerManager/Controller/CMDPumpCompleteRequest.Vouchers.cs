using System;
using System.Collections.Generic;
using System.Numerics;
using System.Text;
using ADODB;
using VNPTAPI.Model;

namespace ServerManager.Controller
{
    public partial class CMDPumpCompleteRequest
    {
        // Licence plate without spaces, dots, commas and dashes, upper case ("51h-123.45" -> "51H12345").
        private static string CleanLicensePlate(string licensePlate)
        {
            // A null plate gives an empty string, so callers can pass physicalCard without
            // checking it.
            return System.Text.RegularExpressions.Regex.Replace(licensePlate ?? "", @"[\s.,\-]", "").ToUpper();
        }

        // The pumped amount of each sale line back to AGAS PayLog.CalAmt (what BRITETOR and the invoices are sent).
        private static void UpdateRetAmtToPaylog(List<PrEgas> listPrEgas, Connection conn)
        {
            // All updates go out in one Execute call. An empty list builds nothing and sends
            // nothing.
            StringBuilder sql = new StringBuilder();
            foreach (PrEgas pr in listPrEgas)
                sql.Append(string.Format(System.Globalization.CultureInfo.InvariantCulture, "Update PayLog Set CalAmt = {0} Where I = {1};", pr.dispamt, pr.PaylogId));
            if (sql.Length > 0)
                conn.Execute(sql.ToString(), out object rows);
        }

        private static void create411(string trType, string tableName, List<PrEgas> listPrEgas, string britetorId, string workPeriodCode, Recordset rs, Connection conn,
            BigInteger txnId, string tranType, long tranDate, string bonusStatus, string payInfo, string taxCode, string cusType, string physicalCard,
            ref bool isCreated, ref string egasOID, ref string egasID, ref string invoiceCode, ref string confirmationCode, ref string customerInfo, ref StringBuilder log)
        {
            // The sale voucher (trType 411, or E422 from createE422) of the lines in EGAS tableName: B -> egasOID, voucher number -> egasID
            // (and invoiceCode), lookup code <station>-<B> -> confirmationCode, rcode -> customerInfo. Then AGAS PayLog of the lines:
            // EgasRef = B, and sendBRITETORStatus = bonusStatus while their BRITETOR log is still to send.
            if (!createSaleVoucher(trType, 1, tableName, listPrEgas, britetorId, workPeriodCode, conn, txnId, tranType, tranDate, taxCode, cusType,
                ref isCreated, ref egasOID, ref egasID, ref invoiceCode, ref confirmationCode, ref customerInfo, log))
                return;
            // Runs only after the voucher exists, so PayLog gets EgasRef only for a voucher that
            // was really made.
            ServerManager.Utilities.Utils.UpdateVocherToPayLog(null, egasOID, txnId, listPrEgas, tranDate);
            long rows = 1;
            // A non-numeric bonusStatus skips this update. The status changes only while it is
            // still -1, -101 or -111, so lines whose BRITETOR log has a later state keep it. The
            // caller builds bonusStatus as "-1" plus the balance status, e.g. "01" gives -101.
            if (int.TryParse(bonusStatus, out int status))
                ServerManager.Utilities.DatabaseUtils.executeSQL("CMDPumpCompleteRequest", "Update PayLog Set sendBRITETORStatus = " + status + " Where TxnId = " + txnId
                    + " And I In (" + string.Join(",", listPrEgas.ConvertAll(p => p.PaylogId)) + ") And COALESCE(sendBRITETORStatus, -1) In (-1, -101, -111)", "PayLog", ref rows, "U", SocketManager.threadWriteToFile);
        }

        private static void createE422(string trType, string tableName, List<PrEgas> listPrEgas, string britetorId, string workPeriodCode, Recordset rs, Connection conn,
            BigInteger txnId, string tranType, long tranDate, string bonusStatus,
            ref bool isCreated, ref string egasOID, ref string egasID, ref string customerInfo, ref StringBuilder log)
        {
            // E422 (goods out of a V422 order, T2011 E 1400 and RefI = the V422 line, as EGASTT writes it): the same voucher without invoice codes.
            string invoiceCode = "", confirmationCode = "";
            // The empty taxCode and cusType make createSaleVoucher send britetorId as the tax code
            // and "2" as the customer type. These locals drop the invoice and lookup codes it
            // fills.
            create411(trType, tableName, listPrEgas, britetorId, workPeriodCode, rs, conn, txnId, tranType, tranDate, bonusStatus, "", "", "", "",
                ref isCreated, ref egasOID, ref egasID, ref invoiceCode, ref confirmationCode, ref customerInfo, ref log);
        }

        // TT2: the payment voucher of lines paid in the station (cash, point exchange) that follows their 411.
        private static void createTT2(List<PrEgas> listPrEgas, string britetorId, string workPeriodCode, Connection conn, BigInteger txnId, string tranType, long tranDate,
            ref bool isCreated, ref string egasOID, ref string egasID, ref StringBuilder log)
        {
            createTT("TT2", 2, listPrEgas, britetorId, workPeriodCode, conn, txnId, tranType, tranDate, ref isCreated, ref egasOID, ref egasID, ref log);
        }

        // TT3: the payment voucher of lines paid through the app, linked to their 411 line (EgasRefI -> RefI).
        private static void createTT3(List<PrEgas> listPrEgas, string britetorId, string workPeriodCode, Connection conn, BigInteger txnId, string tranType, long tranDate,
            ref bool isCreated, ref string egasOID, ref string egasID, ref StringBuilder log)
        {
            createTT("TT3", 3, listPrEgas, britetorId, workPeriodCode, conn, txnId, tranType, tranDate, ref isCreated, ref egasOID, ref egasID, ref log);
        }

        // A payment voucher in EGAS T2011, made as egas_indpaymentresult makes its TT3: B -> egasOID, voucher number -> egasID.
        private static void createTT(string ttType, int tranKind, List<PrEgas> listPrEgas, string britetorId, string workPeriodCode, Connection conn, BigInteger txnId,
            string tranType, long tranDate, ref bool isCreated, ref string egasOID, ref string egasID, ref StringBuilder log)
        {
            // Reset first so a failed call reports false even when the caller's flag was true.
            isCreated = false;
            // Always table T2011, tax code britetorId and type "2". Three parts are enough,
            // because a payment voucher's rcode is not read.
            string[] arr = createVoucher(ttType, tranKind, "T2011", listPrEgas, britetorId, britetorId, "2", workPeriodCode, conn, txnId, tranType, tranDate, 3, log);
            if (arr == null)
                return;
            // Overwrites the caller's B (and the voucher number below) that came from the 411. Any
            // later use of the 411's B must read it before this call.
            egasOID = arr[1];
            egasID = arr[2];
            isCreated = true;
        }

        // The voucher of the point lines: trType 701 (reward points) or 416 (voucher points), made like the 411; the PayLog rows of that
        // part (TrType = trType, as the point split wrote them) get EgasRef = B.
        private static void create701(string trType, string tableName, List<PrEgas> listPrEgas, string britetorId, string workPeriodCode, Recordset rs, Connection conn,
            BigInteger txnId, string tranType, long tranDate, string payInfo, string taxCode, string cusType, string physicalCard,
            ref bool isCreated, ref string egasOID, ref string egasID, ref string invoiceCode, ref string confirmationCode, ref string customerInfo, ref StringBuilder log,
            int tranKind)
        {
            // tranKind is passed through; the caller uses 4 for both 701 and 416.
            if (!createSaleVoucher(trType, tranKind, tableName, listPrEgas, britetorId, workPeriodCode, conn, txnId, tranType, tranDate, taxCode, cusType,
                ref isCreated, ref egasOID, ref egasID, ref invoiceCode, ref confirmationCode, ref customerInfo, log))
                return;
            long rows = 1;
            // Marks every PayLog row of the txn with this TrType, not only the listed lines.
            // Quotes in trType are doubled so they stay inside the literal.
            ServerManager.Utilities.DatabaseUtils.executeSQL("CMDPumpCompleteRequest", "Update PayLog Set EgasRef = " + egasOID + " Where TxnId = " + txnId + " And TrType = '"
                + trType.Replace("'", "''") + "'", "PayLog", ref rows, "U", SocketManager.threadWriteToFile);
        }

        // A sale voucher (411, E422, 701, 416) of the lines in EGAS tableName: B -> egasOID, voucher number -> egasID (and invoiceCode),
        // lookup code <station>-<B> -> confirmationCode, rcode -> customerInfo.
        private static bool createSaleVoucher(string trType, int tranKind, string tableName, List<PrEgas> listPrEgas, string britetorId, string workPeriodCode,
            Connection conn, BigInteger txnId, string tranType, long tranDate, string taxCode, string cusType,
            ref bool isCreated, ref string egasOID, ref string egasID, ref string invoiceCode, ref string confirmationCode, ref string customerInfo, StringBuilder log)
        {
            isCreated = false;
            // An empty taxCode falls back to britetorId and an empty cusType to "2". Four parts
            // are needed because rcode is read from arr[3].
            string[] arr = createVoucher(trType, tranKind, tableName, listPrEgas, britetorId, string.IsNullOrEmpty(taxCode) ? britetorId : taxCode,
                string.IsNullOrEmpty(cusType) ? "2" : cusType, workPeriodCode, conn, txnId, tranType, tranDate, 4, log);
            if (arr == null)
                return false;
            egasOID = arr[1];
            // The voucher number is both the EGAS ID and the invoice code.
            egasID = invoiceCode = arr[2];
            // For example, station 12345 and B 678 give "12345-678".
            confirmationCode = SocketManager.StationCode + "-" + arr[1];
            customerInfo = arr[3];
            isCreated = true;
            return true;
        }

        // The voucher made by EGASTT, or by the EGAS create-transaction service when the server does not create vouchers itself:
        // the parts of its "OKC|B|N|rcode" answer, or null (logged) when it failed.
        private static string[] createVoucher(string trType, int tranKind, string tableName, List<PrEgas> listPrEgas, string britetorId, string tax, string plxidType,
            string workPeriodCode, Connection conn, BigInteger txnId, string tranType, long tranDate, int minParts, StringBuilder log)
        {
            // The config flag picks local creation through EGASTT or the service call. The
            // BigInteger txnId goes through decimal.Parse, so a value beyond the decimal range
            // throws here.
            string result = SocketManager.serverConfig.createTransactionYourSelf
                ? new VNPTAPI.EGASTT(SocketManager.StationCode, workPeriodCode, conn, tranDate, decimal.Parse(txnId.ToString()))
                    .createEgasTransaction(trType, tranKind, tableName, listPrEgas, britetorId, tax, "", "", "", log, tranType, "2", 0L, plxidType, "", null, true)
                : ServerManager.Utilities.Utils.CallEgasCreateTransaction(false, workPeriodCode, tranDate, txnId, trType, tranKind, listPrEgas, britetorId, tax, "", "", "", tranType, ref log, plxidType, "", null);
            // A null answer becomes "", which splits to a single empty part and fails the "OKC"
            // check. For example, "OKC|678|0001234" has 3 parts: enough for a TT, too few for a
            // sale voucher.
            string[] arr = (result ?? "").Split('|');
            if (arr[0] == "OKC" && arr.Length >= minParts)
                return arr;
            // The failure text goes to the caller's log; a null answer shows as empty.
            log.Append("Tạo chứng từ " + trType + " không thành công: " + result);
            return null;
        }

        /// <summary>
        /// Queues lines in CHXD.SaleLog_Prepare so their voucher can be made later, when the points
        /// record could not be sent now.
        /// </summary>
        private static void MarkToSaleLogPrePare(Connection conn, Recordset rs, List<PrEgas> listPrEgas, BigInteger txnId, string wsCode, string britetorId,
            string trType, int tranKind)
        {
            try
            {
                // queued once; a voucher already made for other lines of the txn (CHXD.SaleLog) does not cover these lines
                string queued = VNPTAPI.Utilities.Utils.getSQLVal(rs, $"SELECT CASE WHEN EXISTS (SELECT 1 FROM CHXD.SaleLog_Prepare WHERE txnid = '{txnId}') THEN 1 ELSE 0 END");
                // An empty list queues nothing.
                if (queued == "1" || listPrEgas.Count == 0)
                    return;
                string posId = VNPTAPI.Utilities.Utils.getIdByC("POS", SocketManager.StationCode, conn);
                // The store id is the first three characters of the station code, or the whole
                // code if it is shorter.
                string storeId = SocketManager.StationCode.Substring(0, Math.Min(3, SocketManager.StationCode.Length));
                // Only the part of the work-period code before the first '-' is looked up. A null
                // code passes null.
                string wsId = VNPTAPI.Utilities.Utils.getIdByC("WShift", wsCode?.Split('-')[0], conn);
                // PayInfo is '^'-separated: [0] is the customer name and [2] the phone, which is
                // empty when there are fewer than three parts.
                string[] payInfo = (listPrEgas[0].PayInfo ?? "").Split('^');
                ServerManager.Utilities.Utils.UpdateSaleLogPrepare(rs, listPrEgas, txnId, storeId, posId, wsId, britetorId, trType, tranKind, payInfo[0],
                    listPrEgas[0].TaxNumber ?? "", "", payInfo.Length > 2 ? payInfo[2] : "");
                SocketManager.threadWriteToFile.Enqueue(new Common.Utilities.EventLog("CMDPumpCompleteRequest - MarkToSaleLogPrePare", $"{txnId}: {listPrEgas.Count} dòng chờ tạo {trType}"));
            }
            catch (Exception ex)
            {
                // Errors are only logged, so the caller's completion flow carries on without the
                // queue entry.
                SocketManager.threadWriteToFile.Enqueue(new Common.Utilities.ErrorLog("CMDPumpCompleteRequest - MarkToSaleLogPrePare", ex.ToString()));
            }
        }
    }
}
