/*
 * Formats values as SQL literal text for building statements, picks array items by index, checks
 * for all-digit strings, and turns a packed time count into a date-time string.
 */
using System;
using System.Linq;

namespace Common.Utilities
{
	public class ValidationUtil
	{
		/// <summary>
		/// Null or empty gives the bare SQL null; any other value becomes an N'...' literal with
		/// its single quotes doubled.
		/// </summary>
		public static String valOrNull(String obj)
		{
			if (obj == null || obj == "")
			{
				return "null";
			}
			return "N'" + obj.Replace("'", "''") + "'";
		}

		/// <summary>
		/// Null or zero gives an unquoted 0; other values are quoted using the current culture's
		/// ToString, so for example 12.5 becomes '12.5'.
		/// </summary>
		public static String valOrNull(long? obj)
		{
			if (obj == null || obj == 0)
			{
				return "0";
			}
			return "'" + obj + "'";
		}
		public static String valOrNull(decimal? obj)
		{
			if (obj == null || obj == 0)
			{
				return "0";
			}
			return "'" + obj + "'";
		}

		public static String valOrNull(Double? obj)
		{
			if (obj == null || obj == 0)
			{
				return "0";
			}
			return "'" + obj + "'";
		}

		/// <summary>
		/// An index past the end gives an empty string; a negative index still throws.
		/// </summary>
		public static String iifArray(String[] inputArray, int index)
		{
			if (index >= inputArray.Length)
			{
				return "";
			}
			return inputArray[index];
		}

		/// <summary>
		/// Char.IsDigit also accepts non-ASCII decimal digits, an empty string returns true, and
		/// null throws.
		/// </summary>
		public static Boolean checkStringIsNumeric(String input)
		{
			return input.All(Char.IsDigit);
		}

        /// <summary>
        /// Negative input returns null. formatType null, empty or VI gives dd/MM/yyyy HH:mm:ss, EN
        /// gives yyyy-MM-dd HH:mm:ss, and any other value gives an empty string.
        /// </summary>
        public static String getDateTimeString(long input, String formatType)
        {
            if (input < 0)
            {
                return null;
            }
            String retnString = "";
            try
			{
				// The input is split in mixed radix: 60 seconds, 60 minutes, 24 hours, 32 days and
				// 13 months, with whole years added to 1976. Day and month are not shifted and can
				// be 00. For example 5,619,661 = 2×2,764,800 + 86,400 + 3,661 gives month 02, day
				// 01 and 01:01:01, printed as 01/02/1976 01:01:01.
				long nam = 1976 + input / (13 * 32 * 24 * 60 * 60);
				long inputNam = input % (13 * 32 * 24 * 60 * 60);

				long thang = inputNam / (32 * 24 * 60 * 60);
				string thangStr = thang > 9 ? thang.ToString() : ("0" + thang.ToString());
				long inputThang = inputNam % (32 * 24 * 60 * 60);

				long ngay = inputThang / (24 * 60 * 60);
				string ngayStr = ngay > 9 ? ngay.ToString() : ("0" + ngay.ToString());
				long inputNgay = inputThang % (24 * 60 * 60);

				long gio = inputNgay / (60 * 60);
				string gioStr = gio > 9 ? gio.ToString() : ("0" + gio.ToString());
				long inputGio = inputNgay % (60 * 60);

				long phut = inputGio / (60);
				string phutStr = phut > 9 ? phut.ToString() : ("0" + phut.ToString());
				long inputPhut = inputGio % (60);

				long giay = inputPhut;
				string giayStr = giay > 9 ? giay.ToString() : ("0" + giay.ToString());

				if (formatType == null || formatType == "" || formatType == "VI")
				{					
					retnString = retnString + ngayStr + "/" + thangStr + "/" + nam + " " + gioStr + ":" + phutStr + ":" + giayStr;					
				}
				else if (formatType == "EN")
				{					
					retnString = retnString + nam + "-" + thangStr + "-" + ngayStr + " " + gioStr + ":" + phutStr + ":" + giayStr;
				}				

			}
			catch (Exception)
			{
				retnString = null;				
			}

			return retnString;
        }

    }
}
