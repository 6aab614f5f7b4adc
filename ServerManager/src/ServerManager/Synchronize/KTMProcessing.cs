/*
 * Runs a background loop that, on each pass, records the installed KTMS and AGAS versions when
 * this host is the configured KTMS machine. It then reloads the KTM settings into the shared
 * SocketManager.ktmConfig and calls CMDCloseWorkPeriodRequest.PostProcessing with the database's
 * current date. The constructor starts the loop at once. Each pass clears
 * SocketManager.ReadyGetTransaction while it works and sets it again afterwards. synchPCE_Version
 * uses its out parameters to decide whether the rest of the pass runs and how long the loop sleeps
 * before the next pass. A version change is detected by comparing the combined version string with
 * the VersionLastSynch sysparam in the AGAS database, which is then upserted.
 */
using ADODB;
using BOSL;
using Common.Model;
using Common.Utilities;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ServerManager.Controller;
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using VNPTAPI.Utilities;
using EventLog = Common.Utilities.EventLog;

namespace ServerManager.Synchronize
{
    public class KTMProcessing
    {
        /// <summary>
        /// Fallback sleep interval in minutes, used whenever the database does not yield a positive
        /// repeat value.
        /// </summary>
        private long ProcessingRepeat_Minute;
        /// <summary>
        /// Construction has a side effect: doWork is called here, so the background loop starts
        /// before the constructor returns, and every new instance starts its own loop.
        /// </summary>
        public KTMProcessing(long processingRepeat_Minute)
        {
            ProcessingRepeat_Minute = processingRepeat_Minute;
            doWork();
        }

        ~KTMProcessing()
        {
        }

        public void doWork()
        {
            // The thread is a background thread, so it does not keep the process alive; the loop
            // itself never exits.
            new Thread(() =>
            {
                while (true)
                {
                    long next_ProcessingRepeat_Minute = 0;
                    bool realKTMS = true;
                    // Cleared for the whole pass and set again after the catch, so an exception
                    // inside the pass still restores it before sleeping.
                    SocketManager.ReadyGetTransaction = false;
                    try
                    {
                        // Both out values are assigned even when synchPCE_Version fails
                        // internally. realKTMS stays true if the failure happens before the host
                        // comparison, so refresh and post-processing still run in that case.
                        synchPCE_Version(out next_ProcessingRepeat_Minute, out realKTMS);
                        if (realKTMS)
                        {
                            SocketManager.threadWriteToFile.Enqueue(new EventLog("KTMProcessing", string.Format("Run post-processing ({0} minutes/time).........", ProcessingRepeat_Minute)));
                            refreshKTMConfig();
                            CMDCloseWorkPeriodRequest.PostProcessing(localsetting.SQLgetDate().ToString(), "");
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.ToString());
                    }
                    SocketManager.ReadyGetTransaction = true;

                    // Example: KTM_MINUTES_REPEAT_PROCESSING = 2 gives Max(2, 5) = 5 minutes. A
                    // non-numeric value leaves 0, and the constructor's interval is used instead.
                    if (next_ProcessingRepeat_Minute <= 0) next_ProcessingRepeat_Minute = ProcessingRepeat_Minute;
                    Thread.Sleep(TimeSpan.FromMinutes(next_ProcessingRepeat_Minute));
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Reports through realKTMS whether this server's host equals the KTMS IP configured for
        /// its POSC. Reports through next_ProcessingRepeat_Minute the repeat interval from
        /// MD.sysparams, at least 5, or 0 when unreadable. Only on the KTMS host does it read both
        /// versions and, when their combined value differs from VersionLastSynch, record the pair
        /// and update the AGAS sysparams. Every exception is logged, not rethrown.
        /// </summary>
        public void synchPCE_Version(out long next_ProcessingRepeat_Minute, out bool realKTMS)
        {
            Console.WriteLine("synchPCE_Version: start");
            next_ProcessingRepeat_Minute = 0;

            ADODB.Connection conn = null;
            ADODB.Recordset RS = new ADODB.Recordset();

            ADODB.Connection connAg = null;
            ADODB.Recordset RS_Ag = new ADODB.Recordset();
            realKTMS = true;
            try
            {
                // The main database serves the sysparam reads and the SQLLog insert, and the AGAS
                // database serves the version reads and sysparam upserts. Each recordset is bound
                // to its own connection, and the outer finally closes them.
                DBUtils.OpenDB(ref conn);
                RS.ActiveConnection = conn;

                DBUtils.OpenDBAgas(ref connAg);
                RS_Ag.ActiveConnection = connAg;

                // Single quotes in POSC are doubled so the value can sit inside the SQL string
                // literal.
                String ktmsIP = Utils.getSQLValDefault(RS, String.Format("Select sysvalue from chxd.Sysparams where C = 'KTM_KTMS_IP' And paramClass = '{0}'", Convert.ToString(SocketManager.dbConfig.POSC).Replace("'", "''")));


                try
                {
                    // Math.Max raises any valid value below 5 up to 5; a non-numeric value makes
                    // Convert.ToInt32 throw into the catch below.
                    next_ProcessingRepeat_Minute = Math.Max(Convert.ToInt32(Utils.getSQLValDefault(RS, "select sysvalue from MD.sysparams where C='KTM_MINUTES_REPEAT_PROCESSING'")), 5);
                }
                catch
                {
                    next_ProcessingRepeat_Minute = 0;
                    SocketManager.threadWriteToFile.Enqueue(new EventLog("KTMProcessing", "Get KTM_MINUTES_REPEAT_PROCESSING ERR!"));
                }

                realKTMS = SocketManager.serverConfig.host == ktmsIP;
                Console.WriteLine("realKTMS: " + realKTMS);
                if (realKTMS)
                {
                    String ver_Ag = getAgas_Version(RS_Ag);
                    // Stored on SocketManager, where other code such as the TCP server's startup
                    // log reads it.
                    SocketManager.ktmsVersion = getKTMS_Version();
                    String latest_Ver = Utils.getSQLValDefault(RS_Ag, "SELECT sysvalue from Sysparams Where C = 'VersionLastSynch' And paramClass = 8088");

                    Console.WriteLine("ver: " + ver_Ag + "_" + SocketManager.ktmsVersion);
                    Console.WriteLine("VersionLastSynch: " + latest_Ver);

                    // Example: AGAS "2.1" and KTMS "1.0.3" combine to "2.1_1.0.3". If
                    // VersionLastSynch already holds exactly that, nothing is written on this
                    // pass.
                    if ((ver_Ag + "_" + SocketManager.ktmsVersion) != latest_Ver)
                    {
                        try
                        {
                            // The HQ.PCE_VERSION insert is not run here. Its text, converted by
                            // databasesys.SQLCharConvert, is stored as a row of SQLLog in the main
                            // database.
                            String insSql = String.Format(
                                    "INSERT INTO HQ.PCE_VERSION(D, CC, POS, KTMS_VERSION, AGAS_VERSION, KTMS_IP) VALUES({0}, '{1}', '{2}', {3}, {4}, {5})",
                                    localsetting.SQLgetDate(), SocketManager.dbConfig.COMCODE, SocketManager.dbConfig.POSID, ValidationUtil.valOrNull(SocketManager.ktmsVersion), ValidationUtil.valOrNull(ver_Ag), ValidationUtil.valOrNull(ktmsIP));

                            Console.WriteLine(insSql);
                            object returnValue;
                            conn.Execute("Insert into SQLLog Values(-2, 'KTMS', 'I', " + databasesys.SQLCharConvert(ref insSql) + ", " + localsetting.SQLgetDate() + ", 0)", out returnValue, 0);
                        }
                        finally
                        {
                            // The main connection is closed right after the SQLLog insert, before
                            // the AGAS upserts. If the insert throws, the exception skips the
                            // upserts and is logged by the outer catch.
                            DBUtils.CloseDB(ref conn);
                        }

                        // Update first; the insert with fixed id -8089 runs only when no
                        // VersionLastSynch row was updated.
                        String uSql = String.Format("Update Sysparams set sysvalue = '{0}' where C = 'VersionLastSynch'", (ver_Ag + "_" + SocketManager.ktmsVersion).Replace("'", "''"));
                        String iSql = String.Format("INSERT INTO Sysparams(I, C, sysvalue, paramClass) VALUES(-8089, 'VersionLastSynch', '{0}', 8088)",
                            (ver_Ag + "_" + SocketManager.ktmsVersion).Replace("'", "''"));
                        try
                        {
                            ExecuteUpdateOrInsert(connAg, uSql, iSql);
                        }
                        catch (Exception ex)
                        {
                            SocketManager.threadWriteToFile.Enqueue(new ErrorLog("KTMProcessing", "Exception in 'Update/Insert SysParam VersionLastSynch': " + ex.Message + ex.StackTrace + " ( " + uSql + " | " + iSql + ")"));
                        }

                        // KTMS_VERSION is upserted only when a KTMS version was found, so an
                        // unreadable executable leaves the stored value unchanged.
                        if (!string.IsNullOrEmpty(SocketManager.ktmsVersion))
                        {
                            uSql = String.Format("Update Sysparams set sysvalue = '{0}' where C = 'KTMS_VERSION'", SocketManager.ktmsVersion.Replace("'", "''"));
                            iSql = String.Format("INSERT INTO Sysparams(I, C, sysvalue, paramClass) VALUES(-8088, 'KTMS_VERSION', '{0}', 8088)", SocketManager.ktmsVersion.Replace("'", "''"));
                            try
                            {
                                ExecuteUpdateOrInsert(connAg, uSql, iSql);
                            }
                            catch (Exception ex)
                            {
                                SocketManager.threadWriteToFile.Enqueue(new ErrorLog("KTMProcessing", "Exception in 'Update/Insert SysParam KTMS_VERSION': " + ex.Message + ex.StackTrace + " ( " + uSql + " | " + iSql + ")"));
                            }
                        }
                    }
                }
                else
                {
                    // Logged instead of thrown; realKTMS false tells doWork to skip the refresh
                    // and post-processing.
                    SocketManager.threadWriteToFile.Enqueue(new EventLog("KTMProcessing - synchPCE_Version", "KTMS cài trên máy khác cấu hình!" + string.Format("[{0} <> {1}]", SocketManager.serverConfig.host, ktmsIP)));
                }
            }
            catch (Exception ex)
            {
                SocketManager.threadWriteToFile.Enqueue(new ErrorLog("InitSocketServer", "getPCE_Version': " + ex.ToString()));
            }
            finally
            {
                // The main connection is closed only if non-null; the AGAS connection is closed
                // unconditionally.
                if (conn != null) DBUtils.CloseDB(ref conn);
                DBUtils.CloseDB(ref connAg);
            }
        }

        /// <summary>
        /// Returns the Version column of the first row of Config.dbo.Station, or an empty string
        /// when the query fails; the failure is logged, not thrown.
        /// </summary>
        public String getAgas_Version(ADODB.Recordset RS_Ag)
        {
            String ver_Ag = "";
            try
            {
                ver_Ag = Utils.getSQLValDefault(RS_Ag, "SELECT Top 1 Version from Config.dbo.Station");
            }
            catch (Exception ex)
            {
                SocketManager.threadWriteToFile.Enqueue(new ErrorLog("InitSocketServer", "Chưa có/ Không lấy được AGAS Version': " + ex.ToString()));
            }
            return ver_Ag;
        }

        /// <summary>
        /// Finds the KTMS service executable through the ImagePath value of its registry service
        /// key and returns the file's FileVersion, or an empty string when any step fails.
        /// </summary>
        public String getKTMS_Version()
        {
            String version = "";
            try
            {
                String path = @"C:\CHXDTCTY\KTMS\KTMS.exe";
                path = Convert.ToString(Registry.GetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\KTMS", "ImagePath", string.Empty));
                // Drops the first and last character, expecting a quoted path: "\"X:\\KTMS.exe\""
                // becomes X:\KTMS.exe. A missing value gives "", whose Substring(1, -2) throws and
                // ends in the empty result.
                path = path.Substring(1, path.Length - 2);
                FileVersionInfo fileInfo = FileVersionInfo.GetVersionInfo(path);
                version = !string.IsNullOrEmpty(fileInfo.FileVersion) ? fileInfo.FileVersion : "";
            }
            catch (Exception ex)
            {
                SocketManager.threadWriteToFile.Enqueue(new ErrorLog("InitSocketServer", "Chưa có/ Không lấy được KTMS Version': " + ex.ToString()));
            }
            return version;
        }

        /// <summary>
        /// Upsert helper: the out value of Execute holds the affected-record count, and the insert
        /// runs only when the update touched 0 rows. Exceptions from either statement reach the
        /// caller, which logs them.
        /// </summary>
        public void ExecuteUpdateOrInsert(ADODB.Connection connA, String sqlUCommand, String sqlICommand)
        {
            object returnValue = Type.Missing;
            connA.Execute(sqlUCommand, out returnValue, 0);
            if (Convert.ToInt32(returnValue.ToString()) <= 0)
            {
                connA.Execute(sqlICommand, out returnValue, 0);
            }
        }

        /// <summary>
        /// Reloads the KTM settings into SocketManager.ktmConfig from sysparams over the main
        /// database, then logs the result. Failures are logged, and the connection is closed in
        /// finally.
        /// </summary>
        public void refreshKTMConfig()
        {
            SocketManager.threadWriteToFile.Enqueue(new EventLog("KTMProcessing", "Refresh KTMConfig"));
            ADODB.Connection conn = null;
            ADODB.Recordset RS = new ADODB.Recordset();

            try
            {
                DBUtils.OpenDB(ref conn);
                RS.ActiveConnection = conn;

                // All fields are overwritten while _configLock is held, so code taking the same
                // lock never sees a half-updated config.
                lock (SocketManager._configLock)
                {
                    int timeout = 0;

                    SocketManager.ktmConfig.KTM_BRITETOR_SECRET_KEY = WebUtility.ESC.readSysparamNotMdef(ref RS, "KTM_BRITETOR_SECRET_KEY");
                    SocketManager.ktmConfig.KTM_BRITETOR_URL_GET_PLXID = WebUtility.ESC.readSysparamNotMdef(ref RS, "KTM_BRITETOR_URL_GET_PLXID");
                    SocketManager.ktmConfig.KTM_BRITETOR_URL_WRITELOG = WebUtility.ESC.readSysparamNotMdef(ref RS, "KTM_BRITETOR_URL_WRITELOG");
                    SocketManager.ktmConfig.KTM_BRITETOR_URL_WRITELOG_POINT = WebUtility.ESC.readSysparamNotMdef(ref RS, "KTM_BRITETOR_URL_WRITELOG_POINT");
                    // The property KTM_BRITETOR_URL_GET_TOKEN is filled from the sysparam key
                    // KTM_PLXID_URL_GET_TOKEN; the two names differ.
                    SocketManager.ktmConfig.KTM_BRITETOR_URL_GET_TOKEN = WebUtility.ESC.readSysparamNotMdef(ref RS, "KTM_PLXID_URL_GET_TOKEN");
                    SocketManager.ktmConfig.KTM_BRITETOR_URL_GET_PLXID_VIA_EGAS = WebUtility.ESC.readSysparamNotMdef(ref RS, "KTM_BRITETOR_URL_GET_PLXID_VIA_EGAS");
                    SocketManager.ktmConfig.KTM_BRITETOR_URL_GET_OTP = WebUtility.ESC.readSysparamNotMdef(ref RS, "KTM_BRITETOR_URL_GET_OTP");
                    SocketManager.ktmConfig.KTM_BRITETOR_URL_VERIFY_OTP = WebUtility.ESC.readSysparamNotMdef(ref RS, "KTM_BRITETOR_URL_VERIFY_OTP");
                    SocketManager.ktmConfig.KTM_BRITETOR_URL_UPDATE_INVOICE_INFO = WebUtility.ESC.readSysparamNotMdef(ref RS, "KTM_BRITETOR_URL_UPDATE_INVOICE_INFO");

                    // TryParse writes 0 on failure, but the property is assigned only on success,
                    // so a blank or non-numeric value keeps the previous timeout.
                    if (Int32.TryParse(WebUtility.ESC.readSysparamNotMdef(ref RS, "KTM_GET_PLXID_VIA_EGAS_TIMEOUT"), out timeout))
                        SocketManager.ktmConfig.KTM_GET_PLXID_VIA_EGAS_TIMEOUT = timeout;

                    if (Int32.TryParse(WebUtility.ESC.readSysparamNotMdef(ref RS, "KTM_BRITETOR_TIMEOUT"), out timeout))
                        SocketManager.ktmConfig.KTM_BRITETOR_TIMEOUT = timeout;

                    SocketManager.ktmConfig.KTM_HDB_SECRET_KEY = WebUtility.ESC.readSysparamNotMdef(ref RS, "KTM_HDB_SECRET_KEY");
                    SocketManager.ktmConfig.KTM_HDB_URL_GET_TOKEN = WebUtility.ESC.readSysparamNotMdef(ref RS, "KTM_HDB_URL_GET_TOKEN");
                    SocketManager.ktmConfig.KTM_HDB_URL_GET_DATA = WebUtility.ESC.readSysparamNotMdef(ref RS, "KTM_HDB_URL_GET_DATA");
                    SocketManager.ktmConfig.KTM_HDB_ACCOUNT = WebUtility.ESC.readSysparamNotMdef(ref RS, "KTM_HDB_ACCOUNT");
                    SocketManager.ktmConfig.KTM_HDB_URL_TRANS_STATUS = WebUtility.ESC.readSysparamNotMdef(ref RS, "KTM_HDB_URL_TRANS_STATUS");
                    SocketManager.ktmConfig.KTM_HDB_URL_TRANS_STATUS_SECRET_KEY = WebUtility.ESC.readSysparamNotMdef(ref RS, "KTM_HDB_URL_TRANS_STATUS_SECRET_KEY");

                    SocketManager.ktmConfig.KTM_BRITETOR_URL_INITPAYMENT = WebUtility.ESC.readSysparamNotMdef(ref RS, "KTM_BRITETOR_URL_INITPAYMENT");
                    SocketManager.ktmConfig.KTM_BRITETOR_URL_TRANS_RECORD = WebUtility.ESC.readSysparamNotMdef(ref RS, "KTM_BRITETOR_URL_TRANS_RECORD");

                    // The three secret-key properties are removed from the JSON copy before
                    // logging; the config object itself keeps them.
                    JObject loggedConfig = JObject.FromObject(SocketManager.ktmConfig);
                    loggedConfig.Remove("KTM_BRITETOR_SECRET_KEY");
                    loggedConfig.Remove("KTM_HDB_SECRET_KEY");
                    loggedConfig.Remove("KTM_HDB_URL_TRANS_STATUS_SECRET_KEY");
                    SocketManager.threadWriteToFile.Enqueue(new EventLog("Refresh KTMConfig", JsonConvert.SerializeObject(loggedConfig)));
                }
            }
            catch (Exception ex)
            {
                SocketManager.threadWriteToFile.Enqueue(new ErrorLog("KTMProcessing", "refreshKTMConfig': " + ex.ToString()));
            }
            finally
            {
                DBUtils.CloseDB(ref conn);
            }
        }
    }
}
