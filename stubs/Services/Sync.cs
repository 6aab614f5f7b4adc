// Stand-in for the EGAS head-office sync server: POST /SYNCH/S3Sync.aspx takes KTMSyncError's batch of S3MErrorLog rows.
// Stores them in data.json "egas" "S3MErrorLog" (I, Name, Description, AyDate, POS, COMCODE; one row per POS and I).
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Services
{
    public static class Sync
    {
        /// <summary>
        /// Form body ClientSQL=AyCompress("I@Insert into S3MErrorLog (...) Values (...)Œ¿...Œ¿COMCODEŒ¿POS"): stores the rows and
        /// answers AyCompress({code: 0, SynLogID: "I;I;..."}) with the ids it stored; a batch it cannot read gets {code: -9} as is.
        /// </summary>
        [Route("POST", "/SYNCH/S3Sync.aspx")]
        private static void S3Sync(Ctx c)
        {
            string[] parts;
            try
            {
                parts = AyDeCompress(HttpUtility.ParseQueryString(c.Body)["ClientSQL"]).Split("Œ¿");
            }
            catch (Exception)
            {
                parts = new string[0];
            }
            if (parts.Length < 3)
            {
                c.Send(new { code = -9, message = "ClientSQL không hợp lệ" });
                return;
            }
            string comCode = parts[parts.Length - 2];
            List<string> ids = new List<string>();
            Store.Use("egas", s =>
            {
                JArray rows = s["S3MErrorLog"] as JArray;
                if (rows == null)
                    s["S3MErrorLog"] = rows = new JArray();
                foreach (string part in parts.Take(parts.Length - 2))
                {
                    int at = part.IndexOf('@');
                    JObject row = at > 0 ? Row(part.Substring(at + 1)) : null;
                    if (row == null || (string)row["I"] != part.Substring(0, at))
                        continue;
                    row["COMCODE"] = comCode;
                    if (!rows.OfType<JObject>().Any(r => (string)r["I"] == (string)row["I"] && (string)r["POS"] == (string)row["POS"]))
                        rows.Add(row);
                    ids.Add((string)row["I"]);
                }
            });
            c.Text(Egas.AyCompress(JsonConvert.SerializeObject(new { code = 0, SynLogID = string.Join(";", ids) })));
        }

        // "Insert into S3MErrorLog (c1, c2, ...) Values (v1, N'v2', ...)" as {c1: v1, ...}; null if it is not one.
        private static JObject Row(string sql)
        {
            Match m = Regex.Match(sql, @"^\s*Insert\s+into\s+S3MErrorLog\s*\(([^)]*)\)\s*Values\s*\((.*)\)\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (!m.Success)
                return null;
            string[] cols = m.Groups[1].Value.Split(',').Select(x => x.Trim()).ToArray();
            List<JToken> values;
            try
            {
                values = Regex.Matches(m.Groups[2].Value, @"\s*(?:N?'((?:[^']|'')*)'|([^,']+?))\s*(?:,|$)").Cast<Match>()
                    .Select(v => v.Groups[1].Success ? new JValue(v.Groups[1].Value.Replace("''", "'")) : JToken.Parse(v.Groups[2].Value.Trim())).ToList();
            }
            catch (JsonReaderException)
            {
                return null;
            }
            if (values.Count != cols.Length)
                return null;
            JObject row = new JObject();
            for (int i = 0; i < cols.Length; i++)
                row[cols[i]] = values[i];
            return row;
        }

        private static string AyDeCompress(string text)
        {
            using (GZipStream gz = new GZipStream(new MemoryStream(Convert.FromBase64String(text.Trim())), CompressionMode.Decompress))
            using (StreamReader reader = new StreamReader(gz, Encoding.UTF8))
                return reader.ReadToEnd();
        }
    }
}
