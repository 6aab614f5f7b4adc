/*
 * Runs SQL statements and reports outcomes as strings rather than exceptions. A statement is
 * either handed to databasesys.SQLExec or, when values are supplied, has them bound as text
 * parameters to its ? placeholders through openSQL. The self-contained calls open and close their
 * own AGAS connection per statement. The transactional variant works on a connection owned by the
 * caller.
 */
using ADODB;
using BOSL;
using Common.Utilities;
using System;
using VNPTAPI.Utilities;

namespace ServerManager.Utilities
{
    public class DatabaseUtils
    {
        /// <summary>
        /// Opens its own AGAS connection and returns "SUCCESSFUL" or "ERROR", queuing an SQLLog
        /// tagged SUCCESS or FAILURE with the statement. The connection is opened before the try,
        /// so a failure to open propagates to the caller.
        /// </summary>
        public static string executeSQL(long TDHID, string commandCode, string sqlCommand, string tableName, ref long Id, string option, ThreadWriteToFile threadWriteLog)
        {
            ADODB.Connection conn = null;
            ADODB.Recordset RS = new ADODB.Recordset();
            DBUtils.OpenDBAgas(ref conn);
            RS.ActiveConnection = conn;

            bool writeLog = false;
            String returnValue;
            try
            {
                // writeLog is passed as false. Id is passed by ref straight through, so a value
                // set by SQLExec reaches the caller.
                databasesys.SQLExec(ref RS, ref sqlCommand, ref writeLog, ref DBUtils.SEQUENCE_NAME, ref DBUtils.SCHEMA_NAME, ref tableName, ref Id, ref option);
                returnValue = "SUCCESSFUL";
                threadWriteLog.Enqueue(new SQLLog("SUCCESS", sqlCommand));
            }
            catch (Exception ex)
            {
                returnValue = "ERROR";
                threadWriteLog.Enqueue(new EventLog(TDHID, "Function 'executeSQL'", "Command Code " + commandCode + " Exception: " + ex.Message + ex.StackTrace));
                threadWriteLog.Enqueue(new SQLLog("FAILURE", sqlCommand));
            }

            RS = null;
            DBUtils.CloseDB(ref conn);
            return returnValue;
        }

        /// <summary>
        /// Unlike the first overload, non-empty values route to openSQL as bound parameters,
        /// leaving tableName, Id and option unused. The error result is "ERROR " followed by the
        /// exception message.
        /// </summary>
        public static string executeSQL(string commandCode, string sqlCommand, string tableName, ref long Id, string option, ThreadWriteToFile threadWriteLog, params object[] values)
        {
            ADODB.Connection conn = null;
            ADODB.Recordset RS = new ADODB.Recordset();
            DBUtils.OpenDBAgas(ref conn);
            RS.ActiveConnection = conn;

            bool writeLog = false;
            String returnValue;
            try
            {
                if (values.Length > 0)
                    openSQL(conn, sqlCommand, values);
                else
                    databasesys.SQLExec(ref RS, ref sqlCommand, ref writeLog, ref DBUtils.SEQUENCE_NAME, ref DBUtils.SCHEMA_NAME, ref tableName, ref Id, ref option);
                returnValue = "SUCCESSFUL";
                threadWriteLog.Enqueue(new SQLLog("SUCCESS", sqlCommand));
            }
            catch (Exception ex)
            {
                returnValue = "ERROR " + ex.Message;
                threadWriteLog.Enqueue(new ErrorLog("Function 'executeSQL': Command Code " + commandCode + " Exception: " + ex.Message + ex.StackTrace));
                threadWriteLog.Enqueue(new SQLLog("FAILURE", sqlCommand));
            }

            RS = null;
            DBUtils.CloseDB(ref conn);
            return returnValue;
        }

        /// <summary>
        /// The caller owns conn. The statement runs between BeginTrans and CommitTrans; any
        /// exception rolls back and is returned as text, so "" means committed.
        /// </summary>
        public static string TexecuteSQL(ref Connection conn, ref ADODB.Recordset RS, string sqlCommand, bool writeLog, string tableName, ref long Id, string Op, params object[] values)
        {
            try
            {
                conn.BeginTrans();
                object recordsAffected;
                // In both paths, every occurrence of the two-character marker is turned into a
                // semicolon before running.
                if (values.Length > 0)
                    openSQL(conn, sqlCommand.Replace("Œ¿", ";"), values);
                else
                    conn.Execute(sqlCommand.Replace("Œ¿", ";"), out recordsAffected, -1);
                conn.CommitTrans();
                return "";
            }
            catch (Exception ex)
            {
                conn.RollbackTrans();
                return ex.ToString();
            }
        }

        /// <summary>
        /// Runs the statement on the connection with its ? placeholders bound, in order, to the values (null as NULL); returns its rows.
        /// </summary>
        public static Recordset openSQL(Connection conn, string sqlCommand, params object[] values)
        {
            Command cmd = new Command();
            cmd.ActiveConnection = conn;
            cmd.CommandText = sqlCommand;
            // Every value is bound as adVarWChar with a size equal to its string length, minimum
            // 1. For example, "abc" gives 3, and null gives "" from Convert.ToString, hence 1,
            // with DBNull as the value.
            foreach (object value in values)
                cmd.Parameters.Append(cmd.CreateParameter("", DataTypeEnum.adVarWChar, ParameterDirectionEnum.adParamInput, Math.Max(1, Convert.ToString(value).Length), value ?? DBNull.Value));
            object recordsAffected;
            object cmdParameters = Type.Missing;
            // adCmdText runs the text as written; passing Type.Missing keeps the parameters
            // appended above in use.
            return cmd.Execute(out recordsAffected, ref cmdParameters, (int)CommandTypeEnum.adCmdText);
        }

        /// <summary>
        /// Any result other than "SUCCESSFUL" is queued to the file log together with the returned
        /// text.
        /// </summary>
        public static void WriteLogToDatabase(string eventCode, string eventName, string eventDescription, string eventGroupCode, long refID, string refNo, int eventState)
        {
            String returnVal = WriteLog.WriteToDatabase(eventCode, eventName, eventDescription, eventGroupCode, refID, refNo, eventState);
            if (returnVal != "SUCCESSFUL")
            {
                SocketManager.threadWriteToFile.Enqueue(new ErrorLog("Ghi log vào database không thành công: " + returnVal));
            }
        }

    }
}
