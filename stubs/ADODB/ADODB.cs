// Stand-in for ADODB (Microsoft ActiveX Data Objects, COM) and the SQL Server behind it, doing the work on SQLite.
//
// Databases: Connection.Open takes the name from Database= or Initial Catalog= and opens the folder of that name
// in the data folder (env KTMS_DATA, else Data/ under the program's folder). A missing database is created from
// Database/<name>.sql under the program's folder (batches split by GO lines; CREATE SCHEMA is skipped), built in a
// temporary folder and moved into place, so that connections opening it at once see it whole.
// Schemas: one SQLite file per schema: CHXD.db is main, dbo, MD, BOS and HQ are attached under their names in that
// order, so an unqualified name resolves CHXD first, then dbo. CHXD.x is rewritten to main.x. Db.Schema.x (e.g.
// Config.dbo.Station) attaches <data>/Db/Schema.db as Db_Schema.
// Views: SQLite views in a non-temp attached file cannot reference other files, so the script's views are kept
// (translated) in the table main.__views and created as TEMP views on each Open; Schema.v_x becomes temp.v_x.
// Values: Field.Value is typed after the column's declared type (DECIMAL/NUMERIC/MONEY -> decimal, INT/BIT -> long,
// FLOAT -> double, DATE/DATETIME -> DateTime, char types -> string), expressions after the value (integer -> long,
// real -> decimal, text -> string, or DateTime when it reads yyyy-MM-dd[ HH:mm[:ss[.fff]]]), NULL -> DBNull.
// Results are read whole on Open; errors are thrown as COMException like ADO's.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace ADODB
{
    public enum ObjectStateEnum { adStateClosed = 0, adStateOpen = 1 }
    public enum CursorTypeEnum { adOpenUnspecified = -1 }
    public enum LockTypeEnum { adLockUnspecified = -1 }
    public enum CommandTypeEnum { adCmdText = 1 }
    public enum DataTypeEnum { adVarWChar = 202 }
    public enum ParameterDirectionEnum { adParamInput = 1 }

    public class Connection
    {
        static readonly object CreateLock = new object();
        static readonly Regex PositionalInsert = new Regex(@"^INSERT\s+INTO\s+([\w.]+)\s+VALUES\s*\(", RegexOptions.IgnoreCase);

        SqliteConnection db;
        string dbName, dataDir;
        bool inTrans;
        readonly HashSet<string> views = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        readonly HashSet<string> attached = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public int State { get { return db == null ? (int)ObjectStateEnum.adStateClosed : (int)ObjectStateEnum.adStateOpen; } }

        /// <summary>
        /// UserID, Password and Options are ignored in this stub, and only Database= or Initial
        /// Catalog= is read from the string; ADO passes the credentials and the other connection
        /// string settings on to the provider.
        /// </summary>
        public void Open(string ConnectionString = "", string UserID = "", string Password = "", int Options = -1)
        {
            if (db != null) throw new COMException("Operation is not allowed when the object is open.");
            string name = null;
            foreach (string part in ConnectionString.Split(';'))
            {
                string[] kv = part.Split('=', 2);
                string key = kv[0].Trim().ToLowerInvariant();
                if (kv.Length == 2 && (key == "database" || key == "initial catalog")) name = kv[1].Trim();
            }
            if (string.IsNullOrEmpty(name)) throw new COMException("No database in the connection string.");
            string data = Environment.GetEnvironmentVariable("KTMS_DATA");
            if (string.IsNullOrEmpty(data)) data = Path.Combine(AppContext.BaseDirectory, "Data");
            Create(data, name);
            OpenFiles(Path.Combine(data, name), name, data);
        }

        public void Close()
        {
            if (db == null) throw new COMException("Operation is not allowed when the object is closed.");
            db.Dispose();
            db = null;
            inTrans = false;
        }

        /// <summary>
        /// Options is ignored, so CommandText always runs as SQL text; ADO uses Options to read it
        /// as a table or stored procedure name instead.
        /// </summary>
        public Recordset Execute(string CommandText, out object RecordsAffected, int Options = -1)
        {
            var rs = new Recordset();
            rs.Load(Run(CommandText, null, out RecordsAffected));
            return rs;
        }

        public int BeginTrans()
        {
            Run("BEGIN IMMEDIATE", null, out _);
            inTrans = true;
            return 1;
        }

        public void CommitTrans()
        {
            Run("COMMIT", null, out _);
            inTrans = false;
        }

        public void RollbackTrans()
        {
            if (inTrans) Run("ROLLBACK", null, out _);
            inTrans = false;
        }

        static void Create(string data, string name)
        {
            string dir = Path.Combine(data, name);
            lock (CreateLock)
            {
                if (Directory.Exists(dir)) return;
                string script = Path.Combine(AppContext.BaseDirectory, "Database", name + ".sql");
                if (!File.Exists(script)) throw new COMException("Cannot open database \"" + name + "\": no " + script);
                string tmp = dir + ".new" + Guid.NewGuid().ToString("N");
                Directory.CreateDirectory(tmp);
                var c = new Connection();
                try
                {
                    c.OpenFiles(tmp, name, data);
                    c.Run("CREATE TABLE main.__views (name TEXT, body TEXT)", null, out _);
                    foreach (string batch in Regex.Split(File.ReadAllText(script), @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase)
                        .Select(b => Regex.Replace(b, @"^\s*--.*$", "", RegexOptions.Multiline)))
                    {
                        Match v = Regex.Match(batch, @"^\s*CREATE\s+VIEW\s+(?:\[?\w+\]?\.)?\[?(\w+)\]?\s+AS\s+(.*?)[\s;]*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                        if (v.Success)
                        {
                            string body = TSql.Translate(v.Groups[2].Value, name, c.views, new List<string>())[0].Sql;
                            c.Sql("CREATE TEMP VIEW " + v.Groups[1].Value + " AS " + body);
                            c.Run("INSERT INTO main.__views VALUES (?, ?)", new List<object> { v.Groups[1].Value, body }, out _);
                            c.views.Add(v.Groups[1].Value);
                        }
                        else if (!Regex.IsMatch(batch, @"^\s*CREATE\s+SCHEMA\b", RegexOptions.IgnoreCase) && batch.Trim().Length > 0)
                            c.Run(batch, null, out _);
                    }
                    c.Close();
                }
                catch
                {
                    if (c.db != null) c.Close();
                    Directory.Delete(tmp, true);
                    throw;
                }
                try { Directory.Move(tmp, dir); }
                catch (IOException) when (Directory.Exists(dir)) { Directory.Delete(tmp, true); }
            }
        }

        void OpenFiles(string dir, string name, string data)
        {
            dbName = name;
            dataDir = data;
            db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = Path.Combine(dir, "CHXD.db"), Pooling = false, DefaultTimeout = 60 }.ToString());
            db.Open();
            db.CreateFunction("GETDATE", () => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture), false);
            db.CreateFunction("CHARINDEX", (string find, string s) => find == null || s == null ? (long?)null : s.IndexOf(find, StringComparison.OrdinalIgnoreCase) + 1);
            // A negative length gives an empty string here, whereas SQL Server's LEFT and RIGHT
            // raise an invalid length error.
            db.CreateFunction("LEFT", (string s, long n) => s?.Substring(0, (int)Math.Max(0, Math.Min(n, s.Length))));
            db.CreateFunction("RIGHT", (string s, long n) => s?.Substring(s.Length - (int)Math.Max(0, Math.Min(n, s.Length))));
            db.CreateFunction("LEN", (string s) => s == null ? (long?)null : s.TrimEnd(' ').Length);
            Sql("PRAGMA busy_timeout = 60000");
            foreach (string schema in TSql.Schemas.Skip(1)) Attach(Path.Combine(dir, schema + ".db"), schema);
            if (Sql("SELECT count(*) FROM sqlite_master WHERE name = '__views'").Equals(0L)) return;
            var list = new List<string[]>();
            using (var cmd = db.CreateCommand())
            {
                cmd.CommandText = "SELECT name, body FROM main.__views";
                using (var r = cmd.ExecuteReader())
                    while (r.Read()) list.Add(new[] { r.GetString(0), r.GetString(1) });
            }
            foreach (string[] v in list)
            {
                Sql("CREATE TEMP VIEW " + v[0] + " AS " + v[1]);
                views.Add(v[0]);
            }
        }

        void Attach(string file, string alias)
        {
            Sql("ATTACH DATABASE '" + file.Replace("'", "''") + "' AS " + alias);
        }

        object Sql(string sql)
        {
            using (var cmd = db.CreateCommand())
            {
                cmd.CommandText = sql;
                return cmd.ExecuteScalar();
            }
        }

        // Runs a T-SQL batch; returns the first rowset (names + rows) or null when no statement returns rows.
        internal Tuple<string[], List<object[]>> Run(string text, IList<object> pars, out object RecordsAffected)
        {
            if (db == null) throw new COMException("Operation is not allowed when the object is closed.");
            var more = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            List<TSql.Stmt> stmts = TSql.Translate(text, dbName, views, more);
            Tuple<string[], List<object[]>> result = null;
            string sql = text;
            try
            {
                foreach (string a in more.Where(a => !attached.Contains(a)))
                {
                    string[] ds = a.Split('.');
                    Create(dataDir, ds[0]);
                    Attach(Path.Combine(dataDir, ds[0], ds[1] + ".db"), ds[0] + "_" + ds[1]);
                    attached.Add(a);
                }
                int before = SQLitePCL.raw.sqlite3_total_changes(db.Handle);
                foreach (TSql.Stmt st in stmts)
                {
                    sql = st.Sql;
                    if (st.Column != null && HasColumn(st.Table, st.Column)) continue;
                    Match m = PositionalInsert.Match(sql);
                    if (m.Success) sql = InsertColumns(m, sql);
                    using (var cmd = db.CreateCommand())
                    {
                        cmd.CommandText = sql;
                        for (int i = 0; pars != null && i < pars.Count; i++)
                            if (Regex.IsMatch(sql, "@p" + (i + 1) + "\\b")) cmd.Parameters.AddWithValue("@p" + (i + 1), pars[i] ?? DBNull.Value);
                        using (var r = cmd.ExecuteReader())
                        {
                            if (r.FieldCount > 0 && result == null)
                            {
                                var names = Enumerable.Range(0, r.FieldCount).Select(r.GetName).ToArray();
                                var rows = new List<object[]>();
                                while (r.Read()) rows.Add(Enumerable.Range(0, r.FieldCount).Select(i => Value(r, i)).ToArray());
                                result = Tuple.Create(names, rows);
                            }
                            while (r.NextResult()) { }
                        }
                    }
                }
                RecordsAffected = SQLitePCL.raw.sqlite3_total_changes(db.Handle) - before;
            }
            catch (SqliteException e)
            {
                throw new COMException(e.Message + " (in: " + sql + ")", e.SqliteErrorCode);
            }
            return result;
        }

        bool HasColumn(string table, string column)
        {
            string[] p = table.Split('.');
            string schema = p.Length > 1 ? ", '" + p[0] + "'" : "";
            return !Sql("SELECT count(*) FROM pragma_table_info('" + p[p.Length - 1] + "'" + schema + ") WHERE name = '" + column + "' COLLATE NOCASE").Equals(0L);
        }

        // INSERT INTO t VALUES (...) without a column list: SQL Server skips the identity column, so name the others.
        string InsertColumns(Match m, string sql)
        {
            string[] p = m.Groups[1].Value.Split('.');
            var cols = new List<string>();
            bool identity = false;
            using (var cmd = db.CreateCommand())
            {
                cmd.CommandText = "SELECT name, type, pk FROM pragma_table_info('" + p[p.Length - 1] + "'" + (p.Length > 1 ? ", '" + p[0] + "'" : "") + ")";
                using (var r = cmd.ExecuteReader())
                    while (r.Read())
                        if (r.GetInt64(2) > 0 && r.GetString(1).Equals("INTEGER", StringComparison.OrdinalIgnoreCase)) identity = true;
                        else cols.Add(r.GetString(0));
            }
            return identity ? "INSERT INTO " + m.Groups[1].Value + " (" + string.Join(", ", cols) + ") VALUES (" + sql.Substring(m.Length) : sql;
        }

        static object Value(SqliteDataReader r, int i)
        {
            if (r.IsDBNull(i)) return DBNull.Value;
            object v = r.GetValue(i);
            CultureInfo inv = CultureInfo.InvariantCulture;
            string t = r.GetDataTypeName(i).ToUpperInvariant();
            if (t.Contains("DECIMAL") || t.Contains("NUMERIC") || t.Contains("MONEY") || t == "REAL")
                return v is string ds ? decimal.Parse(ds, NumberStyles.Float, inv) : Convert.ToDecimal(v, inv);
            if (t.Contains("INT") || t == "BIT") return v is string ls ? long.Parse(ls, inv) : Convert.ToInt64(v, inv);
            if (t.Contains("FLOA") || t.Contains("DOUB")) return Convert.ToDouble(v, inv);
            if (t.StartsWith("DATE") || (t == "TEXT" && Regex.IsMatch((string)v, @"^\d{4}-\d\d-\d\d( \d\d:\d\d(:\d\d(\.\d+)?)?)?$")))
                return v is string dt ? DateTime.Parse(dt, inv) : new DateTime(1900, 1, 1).AddDays(Convert.ToDouble(v, inv));
            return v;
        }
    }

    /// <summary>
    /// Rows are held in memory and read forward only: this stub has no MoveFirst, MovePrevious,
    /// BOF, RecordCount, AddNew or Update, all of which ADO's Recordset has.
    /// </summary>
    public class Recordset
    {
        string[] names;
        List<object[]> rows;
        int pos;

        public dynamic ActiveConnection { get; set; }
        public int State { get { return rows == null ? (int)ObjectStateEnum.adStateClosed : (int)ObjectStateEnum.adStateOpen; } }
        public bool EOF { get { Check(); return pos >= rows.Count; } }
        public Fields Fields { get { return new Fields(this); } }

        /// <summary>
        /// Source is cast to SQL text, and CursorType, LockType and Options are ignored. ADO also
        /// accepts a Command object or a table or procedure name as Source, and a connection string
        /// as ActiveConnection; here a connection string fails with the connection error.
        /// </summary>
        public void Open(object Source, object ActiveConnection = null, CursorTypeEnum CursorType = CursorTypeEnum.adOpenUnspecified, LockTypeEnum LockType = LockTypeEnum.adLockUnspecified, int Options = -1)
        {
            if (rows != null) throw new COMException("Operation is not allowed when the object is open.");
            if (ActiveConnection is Connection c) this.ActiveConnection = c;
            if (!(this.ActiveConnection is Connection conn)) throw new COMException("The connection cannot be used to perform this operation.");
            Load(conn.Run((string)Source, null, out _));
        }

        public void MoveNext()
        {
            if (EOF) throw new COMException("Either BOF or EOF is True, or the current record has been deleted. Requested operation requires a current record.");
            pos++;
        }

        public void Close()
        {
            Check();
            rows = null;
            names = null;
        }

        internal void Load(Tuple<string[], List<object[]>> result)
        {
            names = result?.Item1;
            rows = result?.Item2;
            pos = 0;
        }

        internal object Get(object index)
        {
            Check();
            int i = index is string s ? Array.FindIndex(names, n => n.Equals(s, StringComparison.OrdinalIgnoreCase)) : Convert.ToInt32(index);
            if (i < 0 || i >= names.Length) throw new COMException("Item cannot be found in the collection corresponding to the requested name or ordinal.");
            if (pos >= rows.Count) throw new COMException("Either BOF or EOF is True, or the current record has been deleted. Requested operation requires a current record.");
            return rows[pos][i];
        }

        void Check()
        {
            if (rows == null) throw new COMException("Operation is not allowed when the object is closed.");
        }
    }

    /// <summary>
    /// Only the indexer is offered here, with no Count or enumeration as on ADO's Fields
    /// collection.
    /// </summary>
    public class Fields
    {
        readonly Recordset rs;

        internal Fields(Recordset rs) { this.rs = rs; }

        public Field this[object Index] { get { return new Field(rs, Index); } }
    }

    public class Field
    {
        readonly Recordset rs;
        readonly object index;

        internal Field(Recordset rs, object index) { this.rs = rs; this.index = index; }

        /// <summary>
        /// Value can only be read here, while ADO's Field lets Value be written. Name, Type and the
        /// other Field properties are absent in this stub.
        /// </summary>
        public dynamic Value { get { return rs.Get(index); } }
    }

    public class Command
    {
        public dynamic ActiveConnection { get; set; }
        public CommandTypeEnum CommandType { get; set; }
        public string CommandText { get; set; }
        public Parameters Parameters { get; } = new Parameters();

        /// <summary>
        /// Only Value is kept, and Name, Type, Direction and Size are ignored. Unlike ADO, no
        /// output parameter value comes back.
        /// </summary>
        public Parameter CreateParameter(string Name = "", DataTypeEnum Type = DataTypeEnum.adVarWChar, ParameterDirectionEnum Direction = ParameterDirectionEnum.adParamInput, int Size = 0, object Value = null)
        {
            return new Parameter { Value = Value };
        }

        /// <summary>
        /// CommandType, Options and the Parameters argument are ignored. The text always runs as
        /// SQL with the appended parameters bound by position. ADO would use a passed array in
        /// place of the appended parameters, and would run a stored procedure when CommandType says
        /// so.
        /// </summary>
        public Recordset Execute(out object RecordsAffected, ref object Parameters, int Options = -1)
        {
            if (!(ActiveConnection is Connection conn)) throw new COMException("The connection cannot be used to perform this operation.");
            var rs = new Recordset { ActiveConnection = conn };
            rs.Load(conn.Run(CommandText, this.Parameters.List.Select(p => p.Value).ToList(), out RecordsAffected));
            return rs;
        }
    }

    public class Parameters
    {
        internal readonly List<Parameter> List = new List<Parameter>();

        public void Append(object Object) { List.Add((Parameter)Object); }
    }

    public class Parameter
    {
        internal object Value;
    }
}
