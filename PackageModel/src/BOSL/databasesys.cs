using System;
using ADODB;

namespace BOSL
{
    public static class databasesys
    {
        /// <summary>
        /// Runs the statement as written on the recordset's active connection and leaves the recordset closed.
        /// </summary>
        public static void SQLExec(ref Recordset rs, ref string sql, ref bool writeLog, ref string sequenceName, ref string schemaName, ref string tableName, ref long id, ref string option)
        {
            // Closing first lets a recordset left open by an earlier call be reused for this
            // statement.
            if (rs.State != (int)ObjectStateEnum.adStateClosed)
                rs.Close();
            rs.Open(sql, Type.Missing, CursorTypeEnum.adOpenUnspecified, LockTypeEnum.adLockUnspecified, -1);
            // Statements that return no rows leave it closed already; rows from a row-returning
            // statement are discarded here.
            if (rs.State != (int)ObjectStateEnum.adStateClosed)
                rs.Close();
        }

        /// <summary>
        /// The text as a T-SQL string literal.
        /// </summary>
        public static string SQLCharConvert(ref string s)
        {
            // Quotes are doubled, so it's becomes N'it''s'; null becomes the bare keyword null,
            // unquoted.
            return s == null ? "null" : "N'" + s.Replace("'", "''") + "'";
        }
    }
}
