/*
 * Writes payment-processing outcomes into the Paylog table and reads the pump and unit records for
 * one transaction. Most methods build SQL text by concatenation: text values pass through quote
 * doubling, and id values pass through sqlNumber, which throws for anything that is not an
 * integer. Each update method builds its statement first, then opens a connection with
 * DBUtils.OpenDBAgas and executes it. It then enqueues a SUCCESS or FAILURE SQLLog carrying the
 * statement text and closes the connection in finally, so exceptions from building or running the
 * statement are caught and not raised to the caller. IsOrderPaidElseDeletePaylog instead runs a
 * parameterized SqlCommand on its own connection string and lets exceptions propagate, and
 * GetUnitLogFullJoinPumpLogByTxnId fills a Recordset that the caller supplies.
 */
using System;
using System.Text;
using ADODB;
using Common.Utilities;
using ServerManager.Models;
using System.Data.SqlClient;
using System.Data;
using System.Numerics;
using System.Globalization;

namespace ServerManager.Repositories
{
    /// <summary>
    /// Stateless holder of static Paylog accessors; every call opens and closes its own connection.
    /// </summary>
    public class PaylogRepository
    {
        /// <summary>
        /// Sets PayState on every Paylog row with the given Txnid, narrowed to rows whose T equals
        /// paymentType when one is given; e.g. ("00", "123", "8") runs "Update Paylog set PayState
        /// = '00' where Txnid = 123 And T = 8".
        /// </summary>
        public static void UpdatePayState(string payState, string txnId, string paymentType = "")
        {
            Connection conn = null;
            // Starts empty so the catch can log whatever was built; if sqlNumber rejects txnId the
            // assignment never completes and the FAILURE log carries an empty statement, while a
            // bad paymentType leaves the base statement in the log.
            string sql = "";
            try
            {
                sql = "Update Paylog set PayState = '" + sqlText(payState) + "' where Txnid = " + sqlNumber(txnId);
                if (!string.IsNullOrEmpty(paymentType))
                {
                    sql += " And T = " + sqlNumber(paymentType);
                }
                // The connection is opened only after the whole statement has been built, so a
                // rejected id fails before any database work.
                DBUtils.OpenDBAgas(ref conn);
                conn.Execute(sql, out _);
                SocketManager.threadWriteToFile.Enqueue(new SQLLog("SUCCESS", sql));
            }
            catch
            {
                SocketManager.threadWriteToFile.Enqueue(new SQLLog("FAILURE", sql));
            }
            finally
            {
                DBUtils.CloseDB(ref conn);
            }
        }
        /// <summary>
        /// Same update as the overload above, but also stores DestAcc from the response; a null
        /// Data or an empty DestAcc writes SQL null. A null britetorPaymentResponse throws while
        /// building, which the catch logs with an empty statement.
        /// </summary>
        public static void UpdatePayState(string payState, string txnId, BritetorPaymentResponse britetorPaymentResponse, string paymentType = "")
        {
            Connection conn = null;
            string sql = "";
            try
            {
                sql = @"Update Paylog set PayState = '" + sqlText(payState) + @"', DestAcc = " + valOrNull(britetorPaymentResponse.Data?.DestAcc) + 
                    " where Txnid = " + sqlNumber(txnId);

                if (!string.IsNullOrEmpty(paymentType))
                {
                    sql += " And T = " + sqlNumber(paymentType);
                }
                DBUtils.OpenDBAgas(ref conn);
                conn.Execute(sql, out _);
                SocketManager.threadWriteToFile.Enqueue(new SQLLog("SUCCESS", sql));
            }
            catch
            {
                SocketManager.threadWriteToFile.Enqueue(new SQLLog("FAILURE", sql));
            }
            finally
            {
                DBUtils.CloseDB(ref conn);
            }
        }

        /// <summary>
        /// Returns an N-prefixed Unicode literal with single quotes doubled, or the bare word null
        /// for null or empty input; e.g. "O'Neil" becomes N'O''Neil' and "" becomes null.
        /// </summary>
        public static string valOrNull(string value) { return (value != null && value != "") ? "N'" + value.Replace("'", "''") + "'" : "null"; }

        /// <summary>
        /// Doubles single quotes for use inside a literal the caller has already quoted; null input
        /// returns null, which concatenation renders as nothing, giving ''.
        /// </summary>
        private static string sqlText(string value) { return value?.Replace("'", "''"); }

        /// <summary>
        /// Parses with BigInteger so long digit strings do not overflow; NumberStyles.Integer
        /// allows surrounding whitespace and a leading sign. The parsed value is discarded and the
        /// original text is returned unchanged, so " 42" is emitted with its spaces. Null throws
        /// ArgumentNullException and non-numeric text throws FormatException, which the callers'
        /// catch blocks turn into a FAILURE log.
        /// </summary>
        private static string sqlNumber(string value)
        {
            BigInteger.Parse(value, NumberStyles.Integer, CultureInfo.InvariantCulture);
            return value;
        }
        /// <summary>
        /// Records the send outcome on all rows of the Txnid, with no T filter; an empty msg is
        /// stored as SQL null.
        /// </summary>
        public static void UpdateSendBritetorState(string state, string msg, string txnId)
        {
            Connection conn = null;
            string sql = "";
            try
            {
                sql = "Update Paylog set SendBritetorStatus = '" + sqlText(state) + "', SendBritetorMsg = " + valOrNull(msg) + 
                    " where Txnid = " + sqlNumber(txnId);
                DBUtils.OpenDBAgas(ref conn);
                conn.Execute(sql, out _);
                SocketManager.threadWriteToFile.Enqueue(new SQLLog("SUCCESS", sql));
            }
            catch
            {
                SocketManager.threadWriteToFile.Enqueue(new SQLLog("FAILURE", sql));
            }
            finally
            {
                DBUtils.CloseDB(ref conn);
            }
        }
        /// <summary>
        /// Runs two statements in one batch. Rows whose T is not 9 get only the status and message.
        /// Rows with T = 9 also get PayState '00' and TrType set to trPointType, and their T is
        /// rewritten to paymentType when one is given. In that case paymentType is quoted as text
        /// rather than checked as a number.
        /// </summary>
        public static void UpdateSendBritetorStateAndPointType(string state, string msg, string trPointType, string txnId, string paymentType = "")
        {
            Connection conn = null;
            StringBuilder sql = new StringBuilder();
            try
            {
                sql.Append("Update Paylog set SendBritetorStatus = '" + sqlText(state) + "', SendBritetorMsg = " + valOrNull(msg) +
                    " where Txnid = " + sqlNumber(txnId) + " And T <> 9;");
                if (!string.IsNullOrEmpty(paymentType))
                {
                    sql.Append("Update Paylog set SendBritetorStatus = '" + sqlText(state) + "', SendBritetorMsg = " + valOrNull(msg) +
                    ", PayState = '00', TrType = '" + sqlText(trPointType) + @"', T = '" + sqlText(paymentType) + "' where Txnid = " + sqlNumber(txnId) + " And T = 9;");
                }
                else
                {
                    sql.Append("Update Paylog set SendBritetorStatus = '" + sqlText(state) + "', SendBritetorMsg = " + valOrNull(msg) +
                    ", PayState = '00', TrType = '" + sqlText(trPointType) + "' where Txnid = " + sqlNumber(txnId) + " And T = 9;");
                }

                DBUtils.OpenDBAgas(ref conn);
                conn.Execute(sql.ToString(), out _);
                SocketManager.threadWriteToFile.Enqueue(new SQLLog("SUCCESS", sql.ToString()));
            }
            catch
            {
                SocketManager.threadWriteToFile.Enqueue(new SQLLog("FAILURE", sql.ToString()));
            }
            finally
            {
                DBUtils.CloseDB(ref conn);
            }
        }

        /// <summary>
        /// Splits the T = 9 row of a transaction into a voucher row and a reward row, using one
        /// batch of three statements. The numeric arguments are already computed by the caller, and
        /// the statements run in order.
        /// </summary>
        public static void UpdateSendBritetorStateAndClonePointType(string state, string msg, decimal voucherPoint, decimal voucherQty, decimal rewardPoint, decimal rewardQty, string txnId)
        {
            Connection conn = null;
            StringBuilder sql = new StringBuilder();
            try
            {
                sql.Append("UPDATE Paylog SET SendBritetorStatus = '" + sqlText(state) + "', SendBritetorMsg = " +
                          valOrNull(msg) +
                          " WHERE Txnid = " + sqlNumber(txnId) + " AND T <> 9; ");

                // Converts the T = 9 row in place to T '8' and TrType '416', with the voucher
                // quantity and points, and PayState '00'. InvariantCulture keeps the decimal point
                // as '.', so 0.435m prints as 0.435 on any machine culture.
                sql.Append(string.Format(CultureInfo.InvariantCulture, "UPDATE Paylog SET SendBritetorStatus = '{0}', SendBritetorMsg = {1}, T = '{2}', TrType = '416', payQty = {3}, PayAmt = {4}, CalAmt = {5}, PayState = '00' WHERE Txnid = {6} AND T = 9; ",
                    sqlText(state),
                    valOrNull(msg),
                    "8",
                    voucherQty,
                    voucherPoint,
                    voucherPoint,
                    sqlNumber(txnId)));


                // Copies one row with T = 8 for the Txnid into a new row with TrType '701' and the
                // reward figures. It depends on the previous statement having already changed the
                // row's T from 9 to 8, so it must stay after it. The copied T is therefore 8 as
                // well. txnId has already passed sqlNumber in the first statement, so here it is
                // an integer string in quotes.
                sql.Append(string.Format(CultureInfo.InvariantCulture, @"Insert into PayLog (POSId, WSId, productid, pumpid, TxnId, CalAmt, PayAmt, PayQty, PayPrice, PumpTranType, TrType, SysU, CustCode, ResultType, SysD, 
                                T, licenseid, CardNumber, PayRequestId, Terminalid, MerchantId, OrderCode, OrderId, TaxNumber, PLXIDType, var5, CreditCust, PayInfo, SendBritetorStatus, SendBritetorMsg, PayState)
                    SELECT Top 1  
                        POSId, WSId, productid, pumpid, TxnId, {0}, {1}, {2}, PayPrice, PumpTranType, '701', SysU, CustCode, ResultType, SysD, 
                                T, licenseid, CardNumber, PayRequestId, Terminalid, MerchantId, OrderCode, OrderId, TaxNumber, PLXIDType, var5, CreditCust, PayInfo, '{3}', {4}, '00'  
                    FROM Paylog 
                    WHERE Txnid = '{5}' AND T = {6}; ",
                    rewardPoint,           // CalAmt
                    rewardPoint,           // PayAmt
                    rewardQty,             // PayQty
                    sqlText(state),        // SendBritetorStatus
                    valOrNull(msg), // SendBritetorMsg
                    sqlText(txnId),
                    "8"
                ));

                DBUtils.OpenDBAgas(ref conn);
                conn.Execute(sql.ToString(), out _);
                SocketManager.threadWriteToFile.Enqueue(new SQLLog("SUCCESS", sql.ToString()));
            }
            catch
            {
                SocketManager.threadWriteToFile.Enqueue(new SQLLog("FAILURE", sql.ToString()));
            }
            finally
            {
                DBUtils.CloseDB(ref conn);
            }
        }

        /// <summary>
        /// Sets SendNotifyStatus on every Paylog row with the given Txnid.
        /// </summary>
        public static void UpdateSendAppNotifyState(string state, string txnId)
        {
            Connection conn = null;
            string sql = "";
            try
            {
                sql = "Update Paylog set SendNotifyStatus = '" + sqlText(state) + @"' where Txnid = " + sqlNumber(txnId);
                DBUtils.OpenDBAgas(ref conn);
                conn.Execute(sql, out _);
                SocketManager.threadWriteToFile.Enqueue(new SQLLog("SUCCESS", sql));
            }
            catch
            {
                SocketManager.threadWriteToFile.Enqueue(new SQLLog("FAILURE", sql));
            }
            finally
            {
                DBUtils.CloseDB(ref conn);
            }
        }

        /// <summary>
        /// Stores refCode in EINV and batch in EgasRef, only on rows matching both Txnid and
        /// TrType. batch and txnid must parse as integers, and the other two values have their
        /// quotes doubled inline.
        /// </summary>
        public static void UpdateEgasRefToPaylog(string refCode, string batch, string txnid, string trType)
        {
            Connection conn = null;
            string sql = "";
            try
            {
                sql = "Update Paylog set EINV = '" + refCode?.Replace("'", "''") + "', EgasRef = " + sqlNumber(batch) + 
                    " where Txnid = " + sqlNumber(txnid) + " And TrType = '" + trType?.Replace("'", "''") + "';";
                DBUtils.OpenDBAgas(ref conn);
                conn.Execute(sql, out _);
                SocketManager.threadWriteToFile.Enqueue(new SQLLog("SUCCESS", sql));
            }
            catch
            {
                SocketManager.threadWriteToFile.Enqueue(new SQLLog("FAILURE", sql));
            }
            finally
            {
                DBUtils.CloseDB(ref conn);
            }
        }
        /// <summary>
        /// Returns true when any row for the OrderCode has PayState '00'. Otherwise it deletes
        /// every row for that OrderCode and returns false, which also happens when no row exists.
        /// Unlike the update methods, connection and SQL errors propagate to the caller.
        /// </summary>
        public static bool IsOrderPaidElseDeletePaylog(string orderCode)
        {
            // Check if PayState = '00' exists for the specified OrderCode; if not, delete the row and return false
            // Use parameterized queries to prevent SQL Injection
            using (SqlConnection conn = new SqlConnection(DBUtils.connectionStringAgasCmd))
            {
                // SET NOCOUNT ON suppresses row-count messages from the DELETE, and both branches
                // end in a single integer SELECT, so ExecuteScalar reads 1 or 0.
                string sql = @"
            SET NOCOUNT ON;
            IF EXISTS (
                SELECT 1 FROM Paylog 
                WHERE OrderCode = @orderCode AND PayState = '00'
            )
                SELECT 1;
            ELSE
            BEGIN
                DELETE FROM Paylog WHERE OrderCode = @orderCode;
                SELECT 0;
            END";

                using (SqlCommand cmd = new SqlCommand(sql, conn))
                {
                    cmd.Parameters.Add(new SqlParameter("@orderCode", SqlDbType.NVarChar, 50) { Value = orderCode });
                    conn.Open();
                    // The literals 1 and 0 come back as int, so the direct cast to int holds.
                    return (int)cmd.ExecuteScalar() == 1;
                }
            }
        }

        /// <summary>
        /// Merges PumpLOG rows (matched on I) with UnitLog rows (matched on TxnId) by a full outer
        /// join on product code, so a product found in either source yields a row. COALESCE prefers
        /// the PumpLOG value and falls back to UnitLog. prdId and StartTime come only from UnitLog,
        /// and PumpId effectively does too, because the PumpLOG side selects Null for it.
        /// </summary>
        public static void GetUnitLogFullJoinPumpLogByTxnId(ref Recordset RS, BigInteger txnId)
        {
            // txnId is a BigInteger, so the interpolated value is an integer rather than arbitrary
            // text.
            var sql = $@"SELECT 
                COALESCE(p1.WShift, p2.WShift) AS WShift,
                COALESCE(p1.prdCode, p2.prdCode) AS prdCode,
                COALESCE(p1.PumpTDHID, p2.PumpTDHID) AS PumpTDHID,
                COALESCE(p1.SalePrice, p2.SalePrice) AS SalePrice,
                COALESCE(p1.retAmt, p2.retAmt) AS retAmt,
                COALESCE(p1.retQty, p2.retQty) AS retQty,
                COALESCE(p1.AyDate, p2.AyDate) AS AyDate,
                COALESCE(p1.strDiscountStatus, p2.strDiscountStatus) AS strDiscountStatus,
                COALESCE(p1.prdN, p2.prdN) AS prdN,
                COALESCE(p1.EWSID, p2.EWSID) AS EWSID,
                p2.prdId,
                p2.StartTime,
                COALESCE(p1.PumpId, p2.PumpId) AS PumpId
            FROM
            (
                SELECT 
                    WShift,
                    ProductI AS prdCode,
                    PumpTDHID,
                    SalePrice,
                    retAmt,
                    retQty,
                    retTime AS AyDate,
                    strDiscountStatus,
                    P.N AS prdN,
                    WSId AS EWSID,
                    Null As PumpId
                FROM dbo.PumpLOG
                LEFT JOIN P ON P.C = PumpLOG.ProductI
                WHERE PumpLOG.I = {txnId}
            ) p1
            FULL OUTER JOIN
            (
                SELECT 
                    WsCode AS WShift,
                    ProductCode AS prdCode,
                    PumpId AS PumpTDHID,
                    SalePrice,
                    Amount AS retAmt,
                    Volume AS retQty,
                    AyDate,
                    discountstatus AS strDiscountStatus,
                    P.N AS prdN,
                    WSId AS EWSID,
                    P.I AS prdId,
                    StartTime,
                    PumpIdEgas2 As PumpId
                FROM dbo.UnitLog
                LEFT JOIN P ON P.C = UnitLog.ProductCode
                WHERE TxnId = {txnId}
            ) p2
                ON p1.prdCode = p2.prdCode;";
            Console.WriteLine(sql);
            // No connection argument is passed, so RS must already have an active connection set
            // by the caller.
            RS.Open(sql, Type.Missing, CursorTypeEnum.adOpenUnspecified,
                LockTypeEnum.adLockUnspecified, -1);
        }
    }
}
