/*
 * A console host starts a socket server and keeps it running until Ctrl+C or process exit, then
 * stops it. Main wires both signals to one ManualResetEvent, then calls InitSocketServer,
 * StartSocketServer and, once signalled, StopSocketServer. InitSocketServer loads the server
 * settings, finds a local IP if none is configured, and loops until a database config with a
 * provider exists. It then builds the socket object KS, adds PayLog columns and creates the sync
 * and post-processing workers. All state lives in public static fields of SocketManager, so
 * InitSocketServer must run before Start or Stop.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Common;
using Common.Model;
using Common.Utilities;
using Newtonsoft.Json;
using ServerManager.Models;
using VNPTAPI.Utilities;

namespace ServerManager
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main(string[] args)
        {
            Console.OutputEncoding = Encoding.UTF8;
            ManualResetEvent stopped = new ManualResetEvent(false);
            // Setting Cancel keeps the runtime from killing the process on Ctrl+C, so control
            // returns to Main and StopSocketServer still runs.
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stopped.Set(); };
            AppDomain.CurrentDomain.ProcessExit += (sender, e) => stopped.Set();
            SocketManager.InitSocketServer();
            SocketManager.StartSocketServer();
            // Blocks the main thread until either handler sets the event.
            stopped.WaitOne();
            SocketManager.StopSocketServer();
        }
    }

    public class SocketManager
    {
        /// <summary>
        /// Starts as a default instance so later writes to service, host and port work even when
        /// config.json is missing or has no ServerConfig section.
        /// </summary>
        public static ServerConfig serverConfig = new ServerConfig();
        public static Utilities.S3MSocket KS;
        public static DbConfig dbConfig;
        public static List<Client> listClientsConnected;
        public static string listClientsConnectedStr = "";
        public static ThreadWriteToFile threadWriteToFile;
        public static Synchronize.KTMSyncError ktmSyncError;
        public static Synchronize.KTMProcessing kTMProcessing;
        public static string StationCode = "";
        public static KTMConfig ktmConfig = new KTMConfig();
        public static readonly object _configLock = new object();
        public static bool ReadyGetTransaction = true;
        public static string ktmsVersion = "";
        public static string agasVersion = "";

        public static ConcurrentDictionary<string, BRITETORIdResponse> CCDPLXID;
        public static ConcurrentDictionary<string, PLXIDInfo> CCD_PLXID_INFO;
        public static ConcurrentDictionary<string, DateTime> CCD_TXNID_STARTTIME;
        public static ConcurrentDictionary<string, ConcurrentStack<KTMLog>> CCD_LOG;

        /// <summary>
        /// Thu tuc khoi tao cau hinh server, cau hinh CSDL, socket server va tien trinh xu ly lai
        /// </summary>
        public static void InitSocketServer()
        {
            // Created before the try block so the outer catch can always enqueue its error log.
            threadWriteToFile = new ThreadWriteToFile();
            CCDPLXID = new ConcurrentDictionary<string, BRITETORIdResponse>();
            CCD_PLXID_INFO = new ConcurrentDictionary<string, PLXIDInfo>();
            CCD_TXNID_STARTTIME = new ConcurrentDictionary<string, DateTime>();
            try
            {
                string strConfigFileContent = "";
                try
                {
                    // Any read or parse failure is swallowed by the empty catch below, leaving
                    // serverConfig at its defaults and the file content as "", which is still
                    // passed to createDbConfig.
                    strConfigFileContent = ConfigUtil.readConfigFile("/Config/config.json");
                    if (strConfigFileContent != null)
                    {
                        if (strConfigFileContent != "")
                        {
                            string strServerConfig = ReadJson.getValueDataByKeyName(strConfigFileContent, "ServerConfig");
                            if (!string.IsNullOrEmpty(strServerConfig))
                            {
                                serverConfig = Newtonsoft.Json.JsonConvert.DeserializeObject<ServerConfig>(strServerConfig);
                            }
                        }
                    }
                }
                catch { }
                // Set unconditionally, replacing any service value read from the file.
                serverConfig.service = "KTMSocket";

                if (serverConfig.host == null || serverConfig.host == string.Empty)
                {
                    // Connecting a UDP socket sends no packet; it only makes the OS choose a
                    // route, so LocalEndPoint yields the address of the outbound interface. The
                    // loop retries every 2 seconds with no limit, so startup waits here until the
                    // network is up.
                    using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, 0))
                    {
                        while (string.IsNullOrEmpty(serverConfig.host))
                        {
                            try
                            {
                                socket.Connect("8.8.8.8", 65530);
                                IPEndPoint endPoint = socket.LocalEndPoint as IPEndPoint;
                                serverConfig.host = endPoint.Address.ToString();
                                Common.Utilities.WriteLog.WriteEventLog("InitSocketServer", $"IP: {serverConfig.host}");
                                Console.WriteLine("InitSocketServer IP: " + serverConfig.host);
                            }
                            catch
                            {
                                Common.Utilities.WriteLog.WriteErrorLog("InitSocketServer: Chưa lấy được IP!");
                                Console.WriteLine("InitSocketServer: Chưa lấy được IP!");
                                Thread.Sleep(2000);
                            }
                        }
                    }
                }

                dbConfig = new DbConfig();
                // Retries every 3 seconds, rebuilding the connection strings each pass, until the
                // config reports a provider; there is no retry cap.
                while (true)
                {
                    dbConfig = DBUtils.createDbConfig(strConfigFileContent, serverConfig.host);
                    DBUtils.createConnectionString(dbConfig);
                    if (dbConfig.E_PROVIDER == null || dbConfig.E_PROVIDER == string.Empty)
                    {
                        Thread.Sleep(3000);
                    }
                    else
                        break;
                }
                threadWriteToFile.Enqueue(new EventLog("InitSocketServer: ", "createDbConfig..."));
                // Keeps the default KTMConfig when the database config carries none.
                if (dbConfig.KTMConfig != null)
                    ktmConfig = dbConfig.KTMConfig;
                StationCode = dbConfig.POSC;
                // The KTM setting always overrides any port from config.json; an empty or null
                // ktmConfig.port gives "8088".
                serverConfig.port = !string.IsNullOrEmpty(ktmConfig.port) ? ktmConfig.port : "8088";
                // The exception is caught by the outer catch and only logged, so KS,
                // listClientsConnected and the workers stay unset.
                if (!ktmConfig.checkFull())
                {
                    throw new Exception("Cấu hình KTM Config chưa đầy đủ! Liên hệ Admin cấu hình lại!");
                }
                threadWriteToFile.Enqueue(new EventLog("StationCode : ", StationCode));
                // Connection strings are logged only after passing through HidePassword.
                threadWriteToFile.Enqueue(new EventLog("InitSocketServer - createDbConfigEgas: ", HidePassword(DBUtils.connectionString)));
                threadWriteToFile.Enqueue(new EventLog("InitSocketServer - createDbConfigAgas: ", HidePassword(DBUtils.connectionStringAgas)));
                threadWriteToFile.Enqueue(new EventLog("InitSocketServer - createDbConfigAgasCmd: ", HidePassword(DBUtils.connectionStringAgasCmd)));
                listClientsConnected = new List<Client>();
                KS = new Utilities.S3MSocket(serverConfig);
                // Runs after KS is created, so a schema failure here does not stop the socket
                // server from being built.
                InitDb();
                ktmSyncError = new Synchronize.KTMSyncError(dbConfig.EgasSyncServerHttp, dbConfig.SynchMax_Records, dbConfig.SynchCheckRepeat_Seconds);
                try
                {
                    // A separate short-lived connection is used just to read the repeat interval
                    // and is closed in the finally block.
                    ADODB.Connection dbconn = null;
                    ADODB.Recordset rs = new ADODB.Recordset();
                    DBUtils.OpenDB(ref dbconn);
                    rs.ActiveConnection = dbconn;
                    long minuteCircleRepeatProcessing;
                    try
                    {
                        try
                        {
                            // The stored value is floored at 5 minutes: 3 becomes 5 and 30 stays
                            // 30. A failed query or conversion falls back to 120.
                            minuteCircleRepeatProcessing = Math.Max(Convert.ToInt32(Utils.getSQLValDefault(rs, "select sysvalue from MD.sysparams where C='KTM_MINUTES_REPEAT_PROCESSING'")), 5);
                        }
                        catch
                        {
                            minuteCircleRepeatProcessing = 120;
                        }
                    }
                    finally
                    {
                        DBUtils.CloseDB(ref dbconn);
                    }
                    kTMProcessing = new Synchronize.KTMProcessing(minuteCircleRepeatProcessing);
                }
                catch(Exception ee)
                {
                    Console.WriteLine("Err create Post-processing: "+ee.ToString());
                }
            }
            catch (Exception ex)
            {
                threadWriteToFile.Enqueue(new ErrorLog("Exception in InitSocketServer " + ex.Message + ex.StackTrace + ex.ToString()));
            }
        }

        /// <summary>
        /// Masks password values before connection strings are logged.
        /// </summary>
        private static string HidePassword(string connectionString)
        {
            if (string.IsNullOrEmpty(connectionString))
                return connectionString;
            // Matches Password or Pwd case-insensitively up to the next semicolon and keeps the
            // key as written. For example, "Server=x;pwd = abc;User=y" becomes
            // "Server=x;pwd=***;User=y".
            return Regex.Replace(connectionString, @"(Password|Pwd)\s*=[^;]*", "$1=***", RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Thu tuc thuc hien bat dau tiep nhan ket noi
        /// </summary>
        public static void StartSocketServer()
        {
            try
            {
                // If initialisation failed before KS was assigned, this throws and the exception
                // is only logged.
                KS.Start();
            }
            catch (Exception ex)
            {
                threadWriteToFile.Enqueue(new ErrorLog("Exception in StartSocketServer " + ex.Message + ex.StackTrace));
            }
        }

        /// <summary>
        /// Thu tuc thuc hien dung dich vu
        /// </summary>
        public static void StopSocketServer()
        {
            try
            {
                // Close runs before the stop event is logged, so a failing Close produces only the
                // error entry.
                KS.Close();
                threadWriteToFile.Enqueue(new EventLog("Socket Stop", "Socket is stoped"));
            }
            catch (Exception e)
            {
                threadWriteToFile.Enqueue(new ErrorLog("Exception in SopSocketServer " + e.StackTrace));
            }
        }

        /// <summary>
        /// Adds any missing columns to dbo.PayLog on the Agas database. Each IF tests for a column
        /// before altering, so repeated startups do not fail on existing columns.
        /// </summary>
        public static void InitDb()
        {
            ADODB.Connection conn = null;
            try
            {
                DBUtils.OpenDBAgas(ref conn);
                StringBuilder strSql = new StringBuilder();
                // Only OrderCode is tested, but OrderId is added together with it.
                strSql.Append("IF COLUMNPROPERTY(OBJECT_ID('dbo.PayLog'), 'OrderCode', 'ColumnId') IS NULL BEGIN Alter Table dbo.PayLog Add OrderCode VARCHAR(255), OrderId  VARCHAR(255); END;");
                strSql.Append("IF COLUMNPROPERTY(OBJECT_ID('dbo.PayLog'), 'SendNotifyStatus', 'ColumnId') IS NULL BEGIN Alter Table dbo.PayLog Add SendNotifyStatus VARCHAR(255); END;");
                strSql.Append("IF COLUMNPROPERTY(OBJECT_ID('dbo.PayLog'), 'DestAcc', 'ColumnId') IS NULL BEGIN Alter Table dbo.PayLog Add DestAcc VARCHAR(100); END;");

                conn.Execute(strSql.ToString(), out object iRows);
            }
            catch (Exception ex)
            {
                // Failures are logged as an event rather than an error, and startup continues.
                threadWriteToFile.Enqueue(new EventLog("Exception in InitDb ", ex.Message));
            }
            finally
            {
                DBUtils.CloseDB(ref conn);
            }
        }
    }
}
