/*
 * Static logging helpers with no fields; the only state is the log files. Each Write...Log method
 * formats a timestamped line and hands it to WriteToFile with a file type name and a retention
 * count. WriteToFile keeps one current file per type in a Logs folder under the application base
 * directory, renames it with a date and counter when the day changes or it reaches 5 MB, and
 * prunes old files on a day change. WriteToDatabase instead builds an INSERT for S3EvtLog and runs
 * it through DBUtils.executeSQL, and DeleteAllFile removes files by substring.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using BOSL;

namespace Common.Utilities
{
    public class WriteLog
    {
        #region Write to File
        /// <summary>
        /// Returns false only when writing the message itself fails; failures while pruning or
        /// size-rotating are swallowed or printed, and true is still returned. maxLogfile is how
        /// many files of this type, current plus renamed, survive a prune.
        /// </summary>
        public static bool WriteToFile(string fileType, string Message, int maxLogfile)
        {
            // The trailing separator matters because later paths are joined by plain
            // concatenation, e.g. fileType ErrorLog gives Logs/ErrorLog.log.
            string logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs") + Path.DirectorySeparatorChar;
            string logFile = logPath + fileType + ".log";

            if (!Directory.Exists(logPath))
            {
                Directory.CreateDirectory(logPath);
            }

            {
                // Create a file to write to.
                if (!File.Exists(logFile))
                {
                    try
                    {
                        using (StreamWriter sw = File.CreateText(logFile))
                        {
                            sw.WriteLine(Message);
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Function 'WriteToFile'" + ex.StackTrace);
                        return false;
                    }
                }
                else
                {
                    try
                    {
                        DateTime lastModifiedDate = File.GetLastWriteTime(logFile);
                        // if currentday is same oldest file then continu append content
                        if (lastModifiedDate.ToString("ddMMyyyy").CompareTo(DateTime.Now.ToString("ddMMyyyy")) == 0)
                        {
                            using (StreamWriter w = File.AppendText(logFile))
                            {
                               
                                w.WriteLine(Message);
                                // Update the underlying file.
                                w.Close();
                               

                            }
                        }
                        else
                        {
                            // The counter is one more than the number of files whose path contains
                            // fileType plus the old file's last-write date as yyyyMMdd, so a third
                            // rotation for that date gives ErrorLog<date>_3.log. The date is that
                            // of the old content, not today.
                            int i = Directory.GetFiles(logPath).Count((string file) => file.Contains(fileType + lastModifiedDate.ToString("yyyyMMdd"))) + 1;
                            File.Move(logFile, logPath + fileType +  lastModifiedDate.ToString("yyyyMMdd") + "_" + i + ".log");

                            // The new current file starts with the message, so it is written
                            // exactly once whichever branch runs.
                            using (StreamWriter sw = File.CreateText(logFile))
                            {
                                sw.WriteLine(Message);
                            }
                            // if exceed max file then delete
                            try
                            {
                                // Create Directory info on data folder
                                DirectoryInfo dirInfo = new DirectoryInfo(logPath);
                                // order files by last modified date
                                List<FileInfo> logFiles = dirInfo.GetFiles(fileType + ".log").Concat(dirInfo.GetFiles(fileType + "????????_*.log")).OrderByDescending(x => x.LastWriteTime).ToList();
                                // delete the files beyond maxLogfile
                                if (logFiles.Count > maxLogfile)
                                    for (int idx = maxLogfile; idx < logFiles.Count; idx++)
                                    {
                                        // Files are sorted newest first, so indices from
                                        // maxLogfile on are the oldest: with maxLogfile 3 and five
                                        // matching files, indices 3 and 4 go. This prune runs only
                                        // on a day change, never after a size rotation.
                                        logFiles[idx].Delete();
                                    }

                            }
                            catch { }
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Function 'WriteToFile'" + ex.StackTrace);
                        return false;
                    }
                }

                // kiem tra ko qua 5Mb thi tao file moi
                try
                {
                    // 5242880 bytes is 5 × 1024 × 1024. The check runs after the write, so the
                    // line that crosses the limit stays in the renamed file and the next call,
                    // finding no current file, creates a new one.
                    if ((new FileInfo(logFile).Length >= 5242880)) // 5Mb
                    {
                        DateTime lastModifiedDate = DateTime.Now;
                        // Unlike the daily rotation, this name uses today's date; the same counter
                        // gives a second size rotation in one day the next number.
                        int i = Directory.GetFiles(logPath).Count((string file) => file.Contains(fileType + lastModifiedDate.ToString("yyyyMMdd"))) + 1;
                        File.Move(logFile, logPath + fileType  + lastModifiedDate.ToString("yyyyMMdd") + "_" + i + ".log");
                    }
                }
                catch (Exception ex)
                {
                    // The message was already written, so a failed size rotation only prints and
                    // still leads to true.
                    Console.WriteLine(ex.Message + "|" + ex.StackTrace);
                }
               
            }
            return true;
        }

        /// <summary>
        /// Same quote-doubling as in SaleCommand: each ' becomes '' and null stays null.
        /// </summary>
        private static string EscapeSql(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Returns whatever string DBUtils.executeSQL returns; the id passed by reference is not
        /// read afterwards. Because concatenating null yields nothing, a null string argument is
        /// stored as an empty literal, not SQL null.
        /// </summary>
        public static string WriteToDatabase(string eventCode, string eventName, string eventDescription, string eventGroupCode, Int64 refID, string refNo, int eventState)
        {


            // D takes BOSL.localsetting.SQLgetDate() through ToString and SQLD the same source
            // formatted by ValidationUtil.getDateTimeString with "EN"; SQLgetDate is called once
            // per column.
            string sql = "INSERT INTO S3EvtLog (  \tD, SQLD, ECode, EName, EDesc, EGCode, RefID, RefNo, EvtState)VALUES(" +
     BOSL.localsetting.SQLgetDate().ToString() + ", N'" +
     ValidationUtil.getDateTimeString(BOSL.localsetting.SQLgetDate(),"EN") + "', '" +
         EscapeSql(eventCode) + "', N'" +
         EscapeSql(eventName) + "', N'" +
         EscapeSql(eventDescription) + "', '" +
        EscapeSql(eventGroupCode) + "', " +
        refID.ToString() + ", '" +
        EscapeSql(refNo) + "', " +
        eventState.ToString() +
        " )";

            
            Int64 newId = 0;
            return DBUtils.executeSQL("WriteToDatabase",sql, "S3EvtLog", ref newId, "I");
            
        }


        #endregion

        #region Event log
        public static bool WriteEventLog(String eventName, string eventDescription)
        {            
            // Stamps with DateTime.Now; the overload below takes the time from the caller. Event
            // lines share the format timestamp EVENT: [name] - description and keep 20 files.
            return WriteToFile("EventLog",  DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " EVENT: [" + eventName + "] - " + eventDescription,20);
        }
        public static bool WriteEventLog(DateTime dateTime, String eventName, string eventDescription)
        {
            return WriteToFile("EventLog",dateTime.ToString("yyyy-MM-dd HH:mm:ss.fff") + " EVENT: [" + eventName + "] - " + eventDescription,20);
        }
         public static bool WriteEventLogNotDB(DateTime dateTime, String eventName, string eventDescription)
        {
            // Same line format as WriteEventLog, but in its own WriteEventLogNotDB file.
            return WriteToFile("WriteEventLogNotDB",dateTime.ToString("yyyy-MM-dd HH:mm:ss.fff") + " EVENT: [" + eventName + "] - " + eventDescription,20); 
        }
        public static bool WriteEventLog(Int64 Pump,DateTime dateTime, String eventName, string eventDescription)
        {
            // Each pump gets its own file type, e.g. Pump 7 writes PumpLog7.log, and only 3 files
            // per pump are kept.
            return WriteToFile("PumpLog" + Pump.ToString(), dateTime.ToString("yyyy-MM-dd HH:mm:ss.fff") + " EVENT: [" + eventName + "] - " + eventDescription, 3);
        }
        public static bool WriteSQLEventLog(EventLog eventLog, bool debugMode)
        {
            // debugMode is not read; this is a plain WriteEventLog with the EventLog's time, name
            // and description.
            return WriteEventLog(eventLog.eventTime, eventLog.eventName, eventLog.eventDescription);
        }
        #endregion

        #region Error log
        public static bool WriteErrorLog(string description)
        {
            // Without a name the tag is |Error|; the overload below writes |Error name|.
            return WriteToFile("ErrorLog", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " |Error| " + description, 20);
        }
        public static bool WriteErrorLog(DateTime dateTime, string description,string name)
        {
            return WriteToFile("ErrorLog",dateTime.ToString("yyyy-MM-dd HH:mm:ss.fff") + " |Error " + name + "| " + description,20);
        }
        public static bool WriteErrorLogNotDB(DateTime dateTime, string description, string name)
        {
            // A separate file type that keeps 10 files instead of 20.
            return WriteToFile("WriteErrorLogNotDB", dateTime.ToString("yyyy-MM-dd HH:mm:ss.fff") + " |Error " + name + "| " + description, 10);
        }
        public static bool WriteSQLErrorLog(ErrorLog errorLog, bool debugMode)
        {
            // debugMode is ignored here too; the fields map to WriteErrorLog's time, description,
            // name order.
            return WriteErrorLog(errorLog.errorTime, errorLog.description, errorLog.Name);
            }
        #endregion

        #region Socket log
        public static bool WriteSocketLog(DateTime dateTime, String eventName, string eventDescription)
        {
            return WriteToFile("SocketLog",dateTime.ToString("yyyy-MM-dd HH:mm:ss.fff") + " EVENT: [" + eventName + "] - " + eventDescription,20);
        }
        #endregion

        #region SQL Log
        public static bool WriteSQLLog(DateTime logTime, string logStatus, string logSQL)
        {
            // Line format is timestamp: [status] - sql, with 20 files kept.
            return WriteToFile("SQLLog",logTime.ToString("yyyy-MM-dd HH:mm:ss.fff") + ": [" + logStatus + "] - " + logSQL, 20);
        }
        #endregion

        /// <summary>
        /// Deletes each file directly in folderPath, not in subfolders, whose full path, not just
        /// its name, contains fileType. The first exception, such as a missing folder or a locked
        /// file, ends the loop and is printed, so later files stay.
        /// </summary>
        public static void DeleteAllFile(string folderPath, string fileType)
        {

            try
            {

                

                foreach (string file in Directory.GetFiles(folderPath))
                {
                    if (file.Contains(fileType))
                    {
                        
                        File.Delete(file);

                    }

                    
                }
               

            }
            catch (Exception ex)
            {
                Console.Write(ex.Message + ex.StackTrace);
            }


        }
    }
}
