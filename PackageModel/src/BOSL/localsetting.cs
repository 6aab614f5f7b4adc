/*
 * Converts between DateTime and BOS long dates and formats those longs as day-first text. Parsing
 * and formatting both go through ToAyDate and FromAyDate, which give each field a fixed slot of
 * seconds so that division and remainder can split the value back out.
 */
using System;
using System.Globalization;

namespace BOSL
{
    /// <summary>
    /// Dates as BOS longs ("AyDate"): seconds = ((year - 1976) * 13 * 32 + month * 32 + day) * 86400 + h * 3600 + m * 60 + s,
    /// the encoding that ValidationUtil.getDateTimeString decodes.
    /// </summary>
    public static class localsetting
    {
        /// <summary>
        /// Months get 32-day slots and years get 13-month slots, so a month of 1 to 12 or a day of
        /// 1 to 31 never carries into the next field; year offset 1, month 1, day 2 at midnight
        /// packs to 35,942,400 + 2,764,800 + 172,800 = 38,880,000.
        /// </summary>
        private const long DAY = 86400L;
        private const long MONTH = 32L * DAY;
        private const long YEAR = 13L * MONTH;

        private static readonly string[] dateFormats = { "d/M/yyyy" };
        private static readonly string[] dateTimeFormats = { "d/M/yyyy H:m:s", "d/M/yyyy H:m", "d/M/yyyy H:m:s.FFFFFFF" };

        public static long SQLgetDate()
        {
            return ToAyDate(DateTime.Now);
        }

        public static long DateParse(ref string s)
        {
            return ToAyDate(DateTime.ParseExact(s.Trim(), dateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None));
        }

        public static long DateTimeParse(ref string s)
        {
            // Accepts day-first text only; fractional seconds parse but ToAyDate drops them, and
            // text that matches no format throws FormatException.
            return ToAyDate(DateTime.ParseExact(s.Trim(), dateTimeFormats, CultureInfo.InvariantCulture, DateTimeStyles.None));
        }

        public static string DateStrVN(long d)
        {
            return FromAyDate(d).ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
        }

        public static string DateTimeStrVN(long d)
        {
            return FromAyDate(d).ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture);
        }

        private static long ToAyDate(DateTime t)
        {
            return (t.Year - 1976) * YEAR + t.Month * MONTH + t.Day * DAY + t.Hour * 3600L + t.Minute * 60L + t.Second;
        }

        private static DateTime FromAyDate(long d)
        {
            long rest = d % YEAR;
            long inDay = rest % MONTH % DAY;
            return new DateTime((int)(1976 + d / YEAR), (int)(rest / MONTH), (int)(rest % MONTH / DAY),
                (int)(inDay / 3600), (int)(inDay % 3600 / 60), (int)(inDay % 60));
        }
    }
}
