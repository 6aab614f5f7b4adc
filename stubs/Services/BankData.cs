// Stand-in for the bank (HDBank): the transactions of a POS work period (KTM_HDB_URL_GET_DATA).
// Reads data.json "hdb" "transactions" (see Bank.cs); valueDate is "dd-MM-yyyy HH:mm:ss".
using System;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Web;
using Newtonsoft.Json.Linq;

namespace Services
{
    public static class BankData
    {
        private static readonly string[] dateFormats = { "dd-MM-yyyy HH:mm:ss", "yyyy-MM-dd HH:mm:ss" };

        /// <summary>
        /// Form body fromDate=yyyyMMddHHmm&amp;toDate=yyyyMMddHHmm&amp;mid=&amp;tid=&amp;wpid=: answers in "data" the transactions of that
        /// merchant, terminal and work period whose valueDate lies in the range.
        /// </summary>
        [Route("POST", "/hdb/data")]
        private static void Data(Ctx c)
        {
            if (!Bank.Authorized(c))
                return;
            NameValueCollection form = HttpUtility.ParseQueryString(c.Body);
            string mid = form["mid"], tid = form["tid"], wpid = form["wpid"];
            DateTime from, to;
            if (!DateTime.TryParseExact(form["fromDate"], "yyyyMMddHHmm", CultureInfo.InvariantCulture, DateTimeStyles.None, out from)
                || !DateTime.TryParseExact(form["toDate"], "yyyyMMddHHmm", CultureInfo.InvariantCulture, DateTimeStyles.None, out to)
                || string.IsNullOrEmpty(mid) || string.IsNullOrEmpty(tid) || string.IsNullOrEmpty(wpid))
            {
                c.Send(new { success = false, code = "02", messages = "Tham số không hợp lệ" }, 400);
                return;
            }
            JArray data = Store.Use("hdb", s => new JArray((s["transactions"] as JArray ?? new JArray()).OfType<JObject>()
                .Where(t => (string)t["merchantId"] == mid && (string)t["terminalId"] == tid && (string)t["workPeriodID"] == wpid)
                .Where(t => DateTime.TryParseExact((string)t["valueDate"], dateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime d)
                    && d >= from && d < to.AddMinutes(1))
                .Select(t => t.DeepClone())));
            c.Send(new { success = true, code = "00", messages = "Thành công", data });
        }
    }
}
