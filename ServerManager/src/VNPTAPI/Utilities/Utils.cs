using System;
using System.Globalization;
using ADODB;

namespace VNPTAPI.Utilities
{
    public static class Utils
    {
        /// <summary>
        /// Strings that are empty or only whitespace count as null, so CLngNull("  ") returns 0
        /// instead of throwing. StrNull keeps such strings unchanged.
        /// </summary>
        private static bool IsNull(object o)
        {
            return o == null || o is DBNull || (o is string && ((string)o).Trim() == "");
        }

        public static string StrNull(object o)
        {
            return o == null || o is DBNull ? "" : Convert.ToString(o, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Only null, DBNull and blank map to 0. A non-numeric string such as "abc" still throws.
        /// </summary>
        public static long CLngNull(object o)
        {
            return IsNull(o) ? 0 : Convert.ToInt64(o, CultureInfo.InvariantCulture);
        }

        public static int CIntNull(object o)
        {
            return IsNull(o) ? 0 : Convert.ToInt32(o, CultureInfo.InvariantCulture);
        }

        public static decimal DecimNull(object o)
        {
            return IsNull(o) ? 0 : Convert.ToDecimal(o, CultureInfo.InvariantCulture);
        }

        public static double CDblNull(object o)
        {
            return IsNull(o) ? 0 : Convert.ToDouble(o, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// First field of the first row of the query, run on rs (its active connection): "-1" when there is no row, "null" when the value is NULL.
        /// </summary>
        public static string getSQLVal(Recordset rs, string sql)
        {
            return querySQLVal(rs, sql, "-1", "null");
        }

        /// <summary>
        /// First field of the first row of the query, run on rs (its active connection): "" when there is no row or the value is NULL.
        /// </summary>
        public static string getSQLValDefault(Recordset rs, string sql)
        {
            return querySQLVal(rs, sql, "", "");
        }

        /// <summary>
        /// noRow is also returned when the statement leaves the recordset closed, which happens
        /// when it returns no rows. Only the first field of the first row is read.
        /// </summary>
        private static string querySQLVal(Recordset rs, string sql, string noRow, string nullValue)
        {
            string result = noRow;
            if (rs.State != (int)ObjectStateEnum.adStateClosed)
                rs.Close();
            // Open is outside the try, so a failing query throws to the caller instead of
            // returning noRow.
            rs.Open(sql, Type.Missing, CursorTypeEnum.adOpenUnspecified, LockTypeEnum.adLockUnspecified, -1);
            try
            {
                if (rs.State != (int)ObjectStateEnum.adStateClosed && !rs.EOF)
                {
                    object value = rs.Fields[0].Value;
                    result = value is DBNull ? nullValue : Convert.ToString(value, CultureInfo.InvariantCulture);
                }
            }
            finally
            {
                if (rs.State != (int)ObjectStateEnum.adStateClosed)
                    rs.Close();
            }
            return result;
        }

        /// <summary>
        /// Id (column I) of the row of table whose code (column C) is code; "-1" when there is none.
        /// </summary>
        public static string getIdByC(string table, string code, Connection conn)
        {
            Recordset rs = new Recordset();
            rs.ActiveConnection = conn;
            // Quotes in code are doubled, so "A'B" stays one literal. The table name is inserted
            // as written.
            return getSQLVal(rs, "Select I From " + table + " Where C = '" + (code ?? "").Replace("'", "''") + "'");
        }

        /// <summary>
        /// EGAS customer id (v_Customer.I) whose PLXID or tax code is britetorIdOrTax; 0 when there is none.
        /// byTax / byBritetorId: match only the tax code / only the PLXID; creditOnly: only a customer with a contract
        /// in a portal credit area (MD.CreditArea.AreaScope = 1).
        /// </summary>
        public static long getCustIdFromBritetorIdOrTax(string britetorIdOrTax, Recordset rs, bool byTax = false, bool creditOnly = false, bool byBritetorId = false)
        {
            if (string.IsNullOrEmpty(britetorIdOrTax))
                return 0;
            string id = britetorIdOrTax.Replace("'", "''");
            string sql = "Select Top 1 Cust.I From v_Customer Cust Where "
                + (byTax ? "Cust.TAXCODE = '" + id + "'" : byBritetorId ? "Cust.PLXID = '" + id + "'" : "(Cust.PLXID = '" + id + "' Or Cust.TAXCODE = '" + id + "')")
                + (creditOnly ? " And Exists (Select 1 From v_Cust2POS C2P Inner Join MD.CreditArea CA On C2P.Role = CA.I Where C2P.Cust = Cust.I And CA.AreaScope = 1)" : "");
            // "-1" (no row) parses to -1, and anything not above 0 becomes 0. Top 1 has no Order
            // By, so when a PLXID and a tax code match different customers, the database chooses
            // which one is returned.
            long custId = CLngNull(getSQLVal(rs, sql));
            return custId > 0 ? custId : 0;
        }

        /// <summary>
        /// Document id (T2011.B) of the EGAS voucher already made for txnId (CHXD.SaleLog) with pay type tranType (T2011.i8); "" when there is none.
        /// </summary>
        public static string getTransByTxnid(Recordset rs, decimal txnId, string tranType)
        {
            // txnId is formatted with "0" in the invariant culture, so 12345 is written as 12345
            // with no separators.
            return getSQLValDefault(rs, "Select Top 1 TR.B From CHXD.SaleLog SL Inner Join T2011 TR On TR.B = SL.EgasRefID Where SL.txnid = "
                + txnId.ToString("0", CultureInfo.InvariantCulture) + " And TR.i8 = '" + (tranType ?? "").Replace("'", "''") + "'");
        }
    }
}
