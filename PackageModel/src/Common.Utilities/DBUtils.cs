/*
 * Builds database settings and connection strings from a JSON config and a remote EGAS endpoint,
 * and provides JSON lookup, TripleDES string encryption and queued background logging. A DbConfig
 * is first read from the config text, then replaced by the decoded response of an HTTP request
 * that is retried until it succeeds. createConnectionString turns that DbConfig into the static
 * connection strings that OpenDB, OpenDBAgas and executeSQL read, so it must run before any of
 * them. Log objects passed to ThreadWriteToFile.Enqueue go into static queues, which background
 * threads drain by writing each entry and removing it only after the write succeeds.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using BOSL;
using Common.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Common.Utilities
{
	public class DBUtils
	{
		/// <summary>
		/// Passed by reference, together with SCHEMA_NAME, to BOSL.databasesys.SQLExec on every
		/// executeSQL call, so a change here affects all later statements.
		/// </summary>
		public static String SEQUENCE_NAME = "TXN_SEQ"; // vì S3MTransaction lưu Id theo bio_egas với column Id nên phải đổi seq name để không bị lỗi.
		public static String SCHEMA_NAME = "";
		/// <summary>
		/// Filled by createConnectionString from the E_ fields and opened by OpenDB; it stays empty
		/// until that method has run.
		/// </summary>
		public static String connectionString = ""; //Following connectionString in EGAS DB
		/// <summary>
		/// Built by createConnectionString from the A_ fields, with the Provider, Server, Database,
		/// User ID and Password prefixes added there; OpenDBAgas opens it, and so does executeSQL.
		/// </summary>
		public static String connectionStringAgas = "";
		public static String connectionStringAgasCmd = "";
		/// <summary>
		/// The first createDbConfig overload sets this only in its final else branch, and
		/// createConnectionString replaces it with dbConfig.egasServerIP.
		/// </summary>
		public static String ipEgas = "";

		/// <summary>
		/// Hàm khởi tạo dbConfig từ qua EGAS thông qua hàm ajax.
		/// </summary>
		/// <returns></returns>
		public static DbConfig createDbConfig(String jObjectConfig, ThreadWriteToFile threadWriteFile)
		{
			string responseFromServer = "";
			DbConfig dbConfig = new DbConfig();
			JObject jsonDbConfig = new JObject();

			try
			{
				// Starts from the object under the dbConfig key of the passed JSON. If
				// egasServerIP is empty, this object is returned without contacting any server.
				dbConfig = JsonConvert.DeserializeObject<DbConfig>(ReadJson.getValueDataByKeyName(jObjectConfig, "dbConfig"));

				if (dbConfig.egasServerIP != null && dbConfig.egasServerIP != "")
				{
					#region Luồng chạy chính của công ty
					// The first branches pass a fixed host to checkLAN. Any other value must be an
					// absolute URI; otherwise the Uri constructor throws, the outer catch queues
					// the error, and the config read from the file is returned.
					if (dbConfig.egasServerIP.Contains("10.59.254.102:5008"))
					{
						AjaxCall.checkLAN("10.59.254.102", threadWriteFile);
					}
					else if (dbConfig.egasServerIP.Contains("10.59.254.102"))
					{
						AjaxCall.checkLAN("10.59.254.102", threadWriteFile);
					}
					else if (dbConfig.egasServerIP.Contains("192.168.1.101"))
					{
						AjaxCall.checkLAN("192.168.1.101", threadWriteFile);
					}
					else
					{
						ipEgas = new Uri(dbConfig.egasServerIP).Host;

						AjaxCall.checkLAN(ipEgas, threadWriteFile);
					}


					// The loop ends only when webRequest returns something other than -1. There is
					// no attempt limit, so this call blocks until the server answers.
					String responseLAN = "-1";
					int countLoad = 0;
					do
					{
						responseLAN = AjaxCall.webRequest(
								dbConfig.egasServerIP, "", "", "GET", "application/json", 3000, ref responseFromServer);
						// A non-empty responseFromServer counts as a failed attempt. It is queued
						// with the attempt number, the thread waits three seconds, and dbConfig is
						// reloaded from /Config/config.json, so the next request goes to whatever
						// egasServerIP that file now holds.
						if (responseFromServer != "")
						{
							countLoad++;
							threadWriteFile.Enqueue(new ErrorLog("Lỗi trong quá trình load DB Config từ EGAS " 
									+ responseFromServer + ", Load lần: " + countLoad));

							System.Threading.Thread.Sleep(3000);
							dbConfig = JsonConvert.DeserializeObject<DbConfig>(
								ReadJson.getValueDataByKeyName(ConfigUtil.readConfigFile("/Config/config.json"), "dbConfig"));
						}
						responseFromServer = "";
					}
					while (responseLAN == "-1");

					try
					{
						// The response is passed through AyDeCompress and parsed into a new
						// DbConfig. If that throws, the error is queued and the method returns the
						// config last read from the file.
						dbConfig = JsonConvert.DeserializeObject<DbConfig>(BosBase.BUtils.AyDeCompress(ref responseLAN));
						jsonDbConfig = JsonConvert.DeserializeObject<JObject>(BosBase.BUtils.AyDeCompress(ref responseLAN));
					}
					catch (Exception ex)
					{
						threadWriteFile.Enqueue(new ErrorLog("Lỗi không thể đọc DB Config từ EGAS " + ex.Message));
					}

					#endregion
				}
			}
			catch (Exception ex)
			{
				threadWriteFile.Enqueue(new ErrorLog("Lỗi trong quá trình load DB Config từ EGAS " + ex.Message));
			}


			return dbConfig;
		}

		/// <summary>
		/// Hàm khởi tạo dbConfig từ egasServerIP chạy giả lập theo LAN.
		/// egasServerIP giống egasServerIP ở config.json cũ (backup)
		/// EgasConfig có thể bằng null.
		/// </summary>
		/// <returns></returns>
		public static DbConfig createDbConfig(String jObjectConfig, String ipAgas)
		{
			string responseFromServer = "";
			DbConfig dbConfig = new DbConfig();
			JObject jsonDbConfig = new JObject();

			string pathUrlEgas = "";
			string egasHost = "";
			string portEgas = "80";

			string egasConfig = "";

			try
			{
                if (jObjectConfig != "")
                {
                    try
                    {
                        // Any failure while reading or parsing EgasConfig is swallowed, which
                        // leaves the empty DbConfig in place so the fallback host below is used.
                        egasConfig = ReadJson.getValueDataByKeyName(jObjectConfig, "EgasConfig"); // Mặc định của hệ thống EGAS gửi xuống

                        if (!String.IsNullOrEmpty(egasConfig)) // Nếu thành giá trị khác null này là kết thúc lần đầu chạy hệ thống là chắc ăn đúng config của EGAS.
                        {
                            dbConfig = JsonConvert.DeserializeObject<DbConfig>(egasConfig);
                        }
                    }
                    catch
                    {
                    }
                }

                // The saved IP and port are used only when both are non-empty. Otherwise the host
                // becomes ipAgas up to its last dot followed by .101, on port 80. An ipAgas with
                // no dot makes Substring throw into the outer catch, which returns the empty
                // DbConfig.
                if (dbConfig.egasServerIP != null && dbConfig.egasServerIP != "" && dbConfig.egasServerPort != null && dbConfig.egasServerPort != "")
				{
					//lay thong tin config de test
					egasHost = dbConfig.egasServerIP;
					portEgas = dbConfig.egasServerPort;
				}
				else
				{
					//lay thong tin config mac dinh
					egasHost = ipAgas.Substring(0, ipAgas.LastIndexOf('.')) + ".101";
					portEgas = "80";
				}

				pathUrlEgas = "http://" + egasHost + ":" + portEgas + "/EUInfo.aspx";
				if (pathUrlEgas != "")
				{
					String responseLAN = "";
					
					int countLoad = 0;
					// Retries until webRequest returns non-empty text, pausing three seconds only
					// after a pass that produced error text. There is no attempt limit.
					do
					{
						responseLAN = AjaxCall.webRequest(
								pathUrlEgas, "", "", "GET", "application/json", 3000, ref responseFromServer);
						if (responseFromServer != "")
						{
							countLoad++;
							WriteLog.WriteErrorLog(pathUrlEgas + ": Lỗi trong quá trình load DB Config từ EGAS " + responseFromServer + ", Load lần: " + countLoad);
							Console.WriteLine(pathUrlEgas + ": Lỗi trong quá trình load DB Config từ EGAS " + responseFromServer + ", Load lần: " + countLoad);

							System.Threading.Thread.Sleep(3000);
						}
						responseFromServer = "";
					}
					while (responseLAN == "" || responseLAN == null);

					try
					{
						dbConfig = JsonConvert.DeserializeObject<DbConfig>(BosBase.BUtils.AyDeCompress(ref responseLAN));
						// The host and port actually contacted overwrite the decoded values, so
						// createConnectionString later puts this host into the EGAS server name.
						dbConfig.egasServerIP = egasHost;
						dbConfig.egasServerPort = portEgas;

						jsonDbConfig = JsonConvert.DeserializeObject<JObject>(BosBase.BUtils.AyDeCompress(ref responseLAN));
					}
					catch (Exception ex)
					{
						WriteLog.WriteErrorLog("Lỗi không thể đọc DBConfig từ EGAS " + ex.Message);
					}
				}
			}
			catch (Exception ex)
			{
				WriteLog.WriteErrorLog("Lỗi trong quá trình load DBConfig từ EGAS " + ex.Message);
			}

			return dbConfig;
		}

		/// <summary>
		/// Hàm tạo 2 Connection cho EGAS và AGAS.
		/// </summary>
		/// <returns></returns>
		public static void createConnectionString(DbConfig dbConfig)
		{
			#region EGAS CONNECTION
			// The E_ values are joined exactly as given, so each must already carry its own key
			// such as Server=. The A_ values below have their prefixes added here instead.
			string aProvider = dbConfig.E_PROVIDER;
			string aServer = dbConfig.E_SERVER;
			string aDatabase = dbConfig.E_DBNAME;
			string aUserID = dbConfig.E_USERID;
			string aPassward = dbConfig.E_PWD;

			try
			{
				ipEgas = dbConfig.egasServerIP;
				if (ipEgas != "")
				{
					// A local server name (., .\ or (local)) is replaced by the EGAS host. A named
					// local instance such as Server=.\INST is split on .\ and becomes
					// Server=<host>\INST. A name with no .\ makes the [1] index throw, and the
					// empty catch leaves aServer unchanged.
					if (aServer.ToLower() == "server=." || aServer.ToLower() == "server=.\\" || aServer.ToLower() == "server=(local)")
					{
						aServer = "Server=" + ipEgas;
					}
					else
					{
						aServer = aServer.Split(new string[] { ".\\" }, StringSplitOptions.None)[0] + ipEgas + "\\" + aServer.Split(new string[] { ".\\" }, StringSplitOptions.None)[1];
					}
				}
			}
			catch { }

			connectionString = aProvider + ";" + aServer + ";" + aDatabase + ";" + aUserID + ";" + aPassward;
			#endregion

			#region AGAS CONNECTION
			aProvider = "Provider=" + dbConfig.A_PROVIDER;
			aServer = "Server=" + dbConfig.A_SERVER;
			aDatabase = "Database=" + dbConfig.A_DBNAME;
			aUserID = "User ID=" + dbConfig.A_USERID;
			aPassward = "Password=" + dbConfig.A_PWD;

			connectionStringAgas = aProvider + ";" + aServer + ";" + aDatabase + ";" + aUserID + ";" + aPassward;
			connectionStringAgasCmd = "Data Source=" + dbConfig.A_SERVER 
				+ ";Initial Catalog=" + dbConfig.A_DBNAME
				+ ";User id=" + dbConfig.A_USERID
				+ ";Password=" + dbConfig.A_PWD
				+ ";";

			#endregion
		}

		/// <summary>
		/// Each call creates and opens a new ADODB connection on connectionString and stores it in
		/// conn, replacing whatever conn referred to before.
		/// </summary>
		public static void OpenDB(ref ADODB.Connection conn)
		{

			conn = new ADODB.Connection();
			conn.Open(connectionString, "", "", -1);
		}

		/// <summary>
		/// Closes and nulls conn only when it is not already closed. A connection that is already
		/// closed stays referenced, and a null conn throws.
		/// </summary>
		public static void CloseDB(ref ADODB.Connection conn)
		{
			if (conn.State != (int)ADODB.ObjectStateEnum.adStateClosed)
			{
				conn.Close();
				conn = null;
			}
		}

		public static void OpenDBAgas(ref ADODB.Connection conn)
		{

			conn = new ADODB.Connection();
			conn.Open(connectionStringAgas, "", "", -1);
		}

		/// <summary>
		/// Opens a new AGAS connection for each call and runs sqlCommand through SQLExec with the
		/// shared sequence and schema names. The outcome comes back as text: SUCCESSFUL, or ERROR
		/// followed by the full exception string. Id and option are passed through by reference, so
		/// any change SQLExec makes to Id reaches the caller.
		/// </summary>
		public static String executeSQL(String commandCode, String sqlCommand, String tableName, ref long Id, String option)
		{
			String exeResult;

			ADODB.Connection conn = null;
			ADODB.Recordset rs = new ADODB.Recordset();
			Boolean writeLog = false;
			try
			{
				OpenDBAgas(ref conn);
				rs.ActiveConnection = conn;
				BOSL.databasesys.SQLExec(ref rs, ref sqlCommand, ref writeLog, ref SEQUENCE_NAME, ref SCHEMA_NAME, ref tableName, ref Id, ref option);
				exeResult = "SUCCESSFUL";

				rs = null;

			}
			catch (Exception ex)
			{
				exeResult = "ERROR" + ex.ToString();
			}
			finally
			{
				// Runs on both outcomes, so the connection opened for this call is closed before
				// the result is returned.
				if (conn != null)
					CloseDB(ref conn);
			}

			return exeResult;
		}
	}

	public class ReadJson
	{
		/// <summary>
		/// call json file from local storage
		/// </summary>
		/// <param name="jsonPath"></param>
		public static string readFileJson(string jsonPath)
		{
			// Callers must tell three outcomes apart: the file text, the literal string File Not
			// Found for a missing file, or null for any other read error.
			try
			{
				string jsonData = System.IO.File.ReadAllText(jsonPath);
				return jsonData;
			}
			catch (System.IO.FileNotFoundException)
			{
				return "File Not Found";
			}
			catch (Exception)
			{
				return null;
			}

		}

		/// <summary>
		/// Returns the value under keyName as text. A string value comes back without quotes, and
		/// an object or array comes back as JSON text, which the createDbConfig methods then
		/// deserialize. A missing key, or JSON whose root is not an object, gives an empty string.
		/// </summary>
		public static string getValueDataByKeyName(string jsonData, string keyName)
		{
			String valueData = "";
			try
			{
				JObject jsonObject = JObject.Parse(jsonData);
				valueData = System.Convert.ToString(jsonObject[keyName]);
				return valueData;
			}
			catch (NullReferenceException)
			{
				return valueData;
			}
			catch (Newtonsoft.Json.JsonReaderException)
			{
				return valueData;
			}
		}

		/// <summary>
		/// Results follow the order of listKeyName, with an empty string for each missing key. If
		/// jsonData cannot be parsed, the list comes back empty.
		/// </summary>
		public static List<string> getValueDataByListKeyName(string jsonData, List<string> listKeyName)
		{
			List<String> listValueData = new List<String>();
			try
			{
				JObject jsonObject = JObject.Parse(jsonData);

				foreach (string keyName in listKeyName)
				{
					listValueData.Add(System.Convert.ToString(jsonObject[keyName]));
				}

			}
			catch (Newtonsoft.Json.JsonReaderException)
			{
			}
			return listValueData;
		}

		public static string Encrypt(string toEncrypt, string key)
		{
			// With useHashing set, the UTF-8 key is hashed with MD5 to 16 bytes, which TripleDES
			// accepts as its key. The output is the Base64 text of the ECB ciphertext with PKCS7
			// padding.
			bool useHashing = true;

			byte[] keyArray;
			byte[] toEncryptArray = UTF8Encoding.UTF8.GetBytes(toEncrypt);
			//If hashing use get hashcode regards to your key
			if (useHashing)
			{
				MD5CryptoServiceProvider hashmd5 = new MD5CryptoServiceProvider();
				keyArray = hashmd5.ComputeHash(UTF8Encoding.UTF8.GetBytes(key));
			}
			else
				//Otherwise, just use key
				keyArray = UTF8Encoding.UTF8.GetBytes(key);

			TripleDESCryptoServiceProvider tdes = new TripleDESCryptoServiceProvider();
			tdes.Key = keyArray;
			tdes.Mode = CipherMode.ECB;
			tdes.Padding = PaddingMode.PKCS7;

			ICryptoTransform cTransform = tdes.CreateEncryptor();
			byte[] resultArray = cTransform.TransformFinalBlock(toEncryptArray, 0, toEncryptArray.Length);

			return Convert.ToBase64String(resultArray, 0, resultArray.Length);
		}

		/// <summary>
		/// Reverses Encrypt and needs the same key string. Input that is not Base64 throws
		/// FormatException, and a wrong key normally fails the padding check with a
		/// CryptographicException.
		/// </summary>
		public static string Decrypt(string toDecrypt, string key)
		{
			bool useHashing = true;

			byte[] keyArray;
			byte[] toDecryptArray = Convert.FromBase64String(toDecrypt);

			if (useHashing)
			{
				MD5CryptoServiceProvider hashmd5 = new MD5CryptoServiceProvider();
				keyArray = hashmd5.ComputeHash(UTF8Encoding.UTF8.GetBytes(key));
			}
			else
				keyArray = UTF8Encoding.UTF8.GetBytes(key);

			TripleDESCryptoServiceProvider tdes = new TripleDESCryptoServiceProvider();
			tdes.Key = keyArray;
			tdes.Mode = CipherMode.ECB;
			tdes.Padding = PaddingMode.PKCS7;

			ICryptoTransform cTransform = tdes.CreateDecryptor();
			byte[] resultArray = cTransform.TransformFinalBlock(toDecryptArray, 0, toDecryptArray.Length);

			return UTF8Encoding.UTF8.GetString(resultArray);
		}

	}


	/// <summary>
	/// Pump chooses how the ThreadWriteToFile worker writes the event: 0 goes through
	/// WriteSQLEventLog, and any other value goes to WriteEventLog with that pump id.
	/// </summary>
	public class EventLog
	{
		public long Pump { get; set; }
		public DateTime eventTime { get; set; }
		public String eventName { get; set; }
		public String eventDescription { get; set; }
		public String id { get; set; }
		public int Flag { get; set; }

		public EventLog (String eventName, String eventDescription, String Id, int Flag)
		{
			Pump = 0;
			this.eventTime = DateTime.Now;
			this.eventName = eventName;
			this.eventDescription = eventDescription;
			this.id = Id;
			this.Flag = Flag;
		}

		/// <summary>
		/// Hàm chuyển đổi sang log ngay dạng insert SQL để do ProcessS3Mlog thực hiện.
		/// </summary>
		/// <returns></returns>
		public String ToSQLEventLog()
		{
			try
			{
				// The description is cut to at most 990 characters and its single quotes become
				// backticks, while single quotes in id and name are doubled. eventTime is written
				// in the current culture's format, and any exception yields an empty string.
				int length = Math.Min((eventDescription ?? "").Length, 990);
				return "Insert into S3MEventLog (Id, Name, EventTime, AyDate, Des, Flag) Values ('"
					+ (id ?? "").Replace("'", "''") + "', '"
					+ (eventName ?? "").Replace("'", "''") + "', "
					+ "N'" + eventTime.ToString() + "', "
					+ localsetting.SQLgetDate() + ", "
					+ "N'" + (eventDescription ?? "").Substring(0, length).Replace("'", "`") + "', " + Flag.ToString() + ");";
			}
			catch {
				return "";
			}
		}

		/// <summary>
		/// Sets id to "0", Flag to 0 and Pump to 0, so this event is written through the SQL path.
		/// </summary>
		public EventLog(String eventName, String eventDescription)
		{
			this.id = "0";
			Pump = 0;
			this.eventTime = DateTime.Now;
			this.eventName = eventName;
			this.eventDescription = eventDescription;
			this.Flag = 0;
		}

		/// <summary>
		/// A non-zero PumpId sends the event to WriteEventLog with this pump id instead of the SQL
		/// path.
		/// </summary>
		public EventLog(long PumpId, String eventName, String eventDescription)
		{
			this.id = "0";
			Pump = PumpId;
			this.eventTime = DateTime.Now;
			this.eventName = eventName;
			this.eventDescription = eventDescription;
			this.Flag = 0;
		}


	}

	public class SocketLog
	{

		public DateTime eventTime { get; set; } //lay Id khac voi created on. nenlay thoi gian hien tai khi record
		public String eventName { get; set; }
		public String eventDescription { get; set; }

		public SocketLog(String eventName, String eventDescription)
		{
			eventTime = DateTime.Now;
			this.eventName = eventName;
			this.eventDescription = eventDescription;
		}
	}

	public class ErrorLog
	{
		public String description { get; set; }
		public String Name { get; set; }
		public DateTime errorTime;
		public String id { get; set; }

		public ErrorLog(String description)
		{
			this.id = "0";
			this.Name = "";
			this.errorTime = DateTime.Now;
			this.description = description;
		}

		public ErrorLog(String name, String description)
		{
			this.id = "0";
			Name = name;
			this.errorTime = DateTime.Now;
			this.description = description;
		}

		/// <summary>
		/// Hàm chuyển đổi sang log ngay dạng insert SQL để do ProcessS3MlowLog thực hiện.
		/// </summary>
		/// <returns></returns>
		public String ToSQLErrorLog()
		{
			try
			{
				// Follows the same rules as ToSQLEventLog: the description is capped at 990
				// characters with its quotes turned into backticks, quotes in id and Name are
				// doubled, and any exception gives an empty string.
				int length = Math.Min((description ?? "").Length, 990);
				return "Insert into S3MErrorLog (Id, Name, Time, AyDate, Description) Values ('"
					+ (id ?? "").Replace("'", "''") + "', '"
					+ (Name ?? "").Replace("'", "''") + "', "
					+ "N'" + errorTime.ToString() + "', "
					+ localsetting.SQLgetDate() + ", "
					+ "N'" + (description ?? "").Substring(0, length).Replace("'", "`") + "');";
			}
			catch
			{
				return "";
			}
		}
	}

	public class SQLLog
	{
		public DateTime logTime { get; set; }
		public String logStatus { get; set; }
		public String logSQL { get; set; }

		public SQLLog(String logStatus, String logSQL)
		{
			this.logTime = DateTime.Now;
			this.logStatus = logStatus;
			this.logSQL = logSQL;
		}
	}

	/// <summary>
	/// The four queues are static, so every instance shares them, and each constructor call starts
	/// another set of four background drain threads. debugMode belongs to the instance, and each
	/// thread reads the debugMode of the instance that started it.
	/// </summary>
	public class ThreadWriteToFile
	{
		private static Queue<EventLog> queueEventLogs = new Queue<EventLog>();
		private static Queue<ErrorLog> queueErrorLogs = new Queue<ErrorLog>();
		private static Queue<SocketLog> queueSocketLogs = new Queue<SocketLog>();
		private static Queue<SQLLog> queueSQLLogs = new Queue<SQLLog>();

		public bool debugMode { get; set; }

		public ThreadWriteToFile()
		{
			this.debugMode = true;
			doWorkWriteLog("");
		}

		public ThreadWriteToFile(bool debugMode)
		{
			this.debugMode = debugMode;
			doWorkWriteLog("");
		}

		public void doWorkWriteLog(String wsuri)
		{
			try
			{
				Thread eventThread = new Thread(() =>
				{
					while (true)
					{
						// All four loops follow this pattern. Count is checked without the lock,
						// then checked again inside it because another drain thread may have
						// emptied the queue. The head is peeked and dequeued only when its writer
						// returns true, so a failed write is retried after one millisecond and
						// holds back the entries behind it. A null entry is simply dropped.
						if (queueSocketLogs.Count > 0)
						{
							lock (queueSocketLogs)
							{
								if (queueSocketLogs.Count == 0)
									continue;
								// With debugMode off, pending socket logs are discarded instead of
								// written.
								if (debugMode)
								{
									SocketLog socketLog = queueSocketLogs.Peek();
									if (socketLog != null)
									{
										if (WriteLog.WriteSocketLog(socketLog.eventTime, socketLog.eventName, socketLog.eventDescription))
										{
											queueSocketLogs.Dequeue();
										}
									}
									else
									{
										queueSocketLogs.Dequeue();
									}
								}
								else
								{
									queueSocketLogs.Clear();
								}
							}
							Thread.Sleep(1);
						}
						else
						{
							// An empty queue is checked again every two seconds, so a new entry
							// can wait that long before it is written.
							Thread.Sleep(2000);
						}
					}

				});
				eventThread.IsBackground = true;
				eventThread.Start();

				Thread eventThreadS3M = new Thread(() =>
				{
					while (true)
					{
						if (queueEventLogs.Count > 0)
						{
							lock (queueEventLogs)
							{
								if (queueEventLogs.Count == 0)
									continue;
								EventLog eventLog = queueEventLogs.Peek();
								if (eventLog != null) {
									if (eventLog.Pump == 0)
									{
										if (WriteLog.WriteSQLEventLog(eventLog, debugMode))
										{
											queueEventLogs.Dequeue();
										}
									}
									else if (WriteLog.WriteEventLog(eventLog.Pump, eventLog.eventTime, eventLog.eventName, eventLog.eventDescription))
									{
										queueEventLogs.Dequeue();
									}
								}
								else
								{
									queueEventLogs.Dequeue();
								}
							}
							Thread.Sleep(1);
						}
						else
						{
							Thread.Sleep(2000);
						}
					}

				});
				eventThreadS3M.IsBackground = true;
				eventThreadS3M.Start();

				Thread errorThread = new Thread(() =>
				{
					while (true)
					{
						if (queueErrorLogs.Count > 0)
						{
							lock (queueErrorLogs)
							{
								if (queueErrorLogs.Count == 0)
									continue;
								ErrorLog errorLog = queueErrorLogs.Peek();

								if (errorLog != null) {
									if (WriteLog.WriteSQLErrorLog(errorLog, debugMode))
									{
										queueErrorLogs.Dequeue();
									}
								}
								else
								{
									queueErrorLogs.Dequeue();
								}
							}
							Thread.Sleep(1);
						}
						else
						{
							Thread.Sleep(2000);
						}
					}
				});
				errorThread.IsBackground = true;
				errorThread.Start();

				Thread sqlThread = new Thread(() =>
				{
					while (true)
					{
						if (queueSQLLogs.Count > 0)
						{
							lock (queueSQLLogs)
							{
								if (queueSQLLogs.Count == 0)
									continue;
								SQLLog sqlLog = queueSQLLogs.Peek();
								if (sqlLog != null) {
									if (WriteLog.WriteSQLLog(sqlLog.logTime, sqlLog.logStatus, sqlLog.logSQL))
									{
										queueSQLLogs.Dequeue();
									}
								}
								else
								{
									queueSQLLogs.Dequeue();
								}
							}
							Thread.Sleep(1);
						}
						else
						{
							Thread.Sleep(2000);
						}
					}

				});
				sqlThread.IsBackground = true;
				sqlThread.Start();
			}
			catch (Exception ex)
			{
				WriteLog.WriteErrorLog("Function 'doWorkWriteLog': Exception: " + ex.Message + " " + ex.StackTrace);
			}
		}

		/// <summary>
		/// Takes the same lock as the drain thread, so adding an entry never falls between its peek
		/// and dequeue. With debugMode on, the entry is also printed to the console with a
		/// millisecond timestamp.
		/// </summary>
		public void Enqueue(EventLog eventLog)
		{
			lock (queueEventLogs)
				queueEventLogs.Enqueue(eventLog);
			if (debugMode)
				Console.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " EVENT: [" + eventLog.eventName + "] - " + eventLog.eventDescription);
		}

		/// <summary>
		/// Reads Count without taking the lock, so the number is only a momentary snapshot.
		/// </summary>
		public int getNumberEventLogs()
		{
			return queueEventLogs.Count;
		}

		public void Enqueue(ErrorLog errorLog)
		{
			lock (queueErrorLogs)
				queueErrorLogs.Enqueue(errorLog);
			if (debugMode)
				Console.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " ERROR: " + errorLog.description);
		}

		public int getNumberErrorLogs()
		{
			return queueErrorLogs.Count;
		}

		public void Enqueue(SocketLog socketLog)
		{
			lock (queueSocketLogs)
				queueSocketLogs.Enqueue(socketLog);
			if (debugMode)
				Console.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " SOCKET: [" + socketLog.eventName + "] - " + socketLog.eventDescription);
		}

		public int getNumberSocketLogs()
		{
			return queueSocketLogs.Count;
		}

		public void Enqueue(SQLLog sqlLog)
		{
			lock (queueSQLLogs)
				queueSQLLogs.Enqueue(sqlLog);
			if (debugMode)
				Console.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " SQL: [" + sqlLog.logStatus + "] - " + sqlLog.logSQL);
		}

		public int getNumberSQLLogs()
		{
			return queueSQLLogs.Count;
		}
	}
}
