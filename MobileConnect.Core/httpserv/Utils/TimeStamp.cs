using System;
using System.Globalization;

namespace httpserv.Utils
{
    public class TimeStamp
    {
        private static string[] weekDays ={
            "Sun",
            "Mon",
            "Tue",
            "Wed",
            "Thu",
            "Fri",
            "Sat"
        };

        private static string[] months ={
            "Jan",
            "Feb",
            "Mar",
            "Apr",
            "May",
            "Jun",
            "Jul",
            "Aug",
            "Sep",
            "Oct",
            "Nov",
            "Dec"
        };

        /// <summary>
        /// Builds an RFC 1123 style date from fixed English names and the invariant culture's
        /// calendar and separators, so the current culture cannot change it. The caller must pass
        /// a UTC time, because " GMT" is appended without conversion.
        /// </summary>
        public static string Get(DateTime t)
        {
            // t.Month is 1 to 12, so 1 is subtracted to index months. For example: "Tue, 05 Mar
            // 2024 14:03:09 GMT".
            return weekDays[(int)t.DayOfWeek] + ", " + t.ToString("dd ", CultureInfo.InvariantCulture) + months[t.Month - 1] + t.ToString(" yyyy HH:mm:ss", CultureInfo.InvariantCulture) + " GMT";
        }
    }
}
