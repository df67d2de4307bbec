/*
 * Converts between DateTime values, formatted strings and millisecond or second counts since the
 * 1970 epoch. It also measures the absolute distance between two DateTimes in days, hours or
 * minutes, or as an hh:mm:ss string. The epoch conversions treat time zones differently: some go
 * through UTC, some through the machine's local zone, and one adds a fixed eight hours. A value
 * should therefore be converted back with the method that matches the one that produced it.
 */
using System;
using System.Globalization;
using System.Management.Instrumentation;
using System.Windows.Forms;

namespace com.zalsalio.kabala.commons {
    public class KTimeTools {
        /// <summary>
        /// Has DateTimeKind.Unspecified; subtracting it from a UTC value compares the raw clock
        /// readings, which gives the offset from the UTC epoch.
        /// </summary>
        private static readonly DateTime EPOCH = new DateTime(1970, 1, 1, 0, 0, 0);

		//实例初始化时，设置实例为UTC时间，后面的所有操作都是对确定时间取类型
        private static DateTime Jan1st1970 = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        
        public static string getTimeString() {
            return String.Format("{0:yyyy-MM-dd HH:mm:ss}", DateTime.Now);
        }

        public static string getDateString() {
            return String.Format("{0:yyyy-MM-dd}", DateTime.Now);
        }

        /// <summary>
        /// format is spliced into a composite format item, so it takes a custom DateTime pattern
        /// such as "HH:mm".
        /// </summary>
        public static string getTimeString(string format) {
            return String.Format("{0:" + format + "}", DateTime.Now);
        }

        public static Int64 ConvertDateTimeToUnix(DateTime time) {
            // The epoch is shifted into local clock time, so a local DateTime yields milliseconds
            // since the UTC epoch. Dividing by 10000 turns 100-nanosecond ticks into milliseconds.
            DateTime startTime = TimeZone.CurrentTimeZone.ToLocalTime(EPOCH);
            return (time.Ticks - startTime.Ticks) / 10000;   //除10000调整为13位   
        }

        public static long getJavaLongTime() {
            DateTime converted = DateTime.UtcNow;

            TimeSpan span = (converted - Jan1st1970);
            // The cast drops fractional milliseconds.
            double time = span.TotalMilliseconds;

            return (long)time;
        }

        /**
* javalongtime 的含义是从1970年1月1日8点开始的毫秒数
* 构造函数DateTime构造函数传入的是tick(一般来说是指从此刻过了多少 毫秒)
* @param javaLongTime
* @return 自定义的日期格式
*/
        public static DateTime javaLongTime2DateTime(long javaLongTime) {
            // Multiplying by 10000 turns milliseconds into ticks, and eight hours are then added
            // to the clock time; the result's Kind is Unspecified.
            return new DateTime(Jan1st1970.Ticks + (javaLongTime * 10000)).AddHours(8);
        }

        /**
* javalongtime 的含义是从1970年1月1日8点开始的毫秒数
* 构造函数DateTime构造函数传入的是tick(一般来说是指从此刻过了多少 毫秒)
* @param javaLongTime
* @return 自定义的日期格式
*/
        public static DateTime javaLongTime2GMT(long javaLongTime) {
            // The same tick conversion without an hour shift gives the UTC clock time as an
            // Unspecified DateTime; 1000 gives one second past the epoch.
            long ticks = Jan1st1970.Ticks + (javaLongTime * 10000);
            return new DateTime(ticks);
        }

        public static long dateTime2JavaTime(DateTime date) {
            // ToUniversalTime treats Local and Unspecified inputs as local time and leaves Utc
            // inputs unchanged, so the result is milliseconds since the UTC epoch.
            TimeSpan span = new TimeSpan(date.ToUniversalTime().Ticks - Jan1st1970.Ticks);
            return (span.Ticks / 10000L);
        }
        public static String DateDiff(DateTime DateTime1, DateTime DateTime2) {
            string dateDiff = null;
            try {
                // Duration makes the order of the two arguments irrelevant. Only hours, minutes
                // and seconds are printed, so a gap of 1 day 2 hours gives "02:00:00".
                TimeSpan ts1 = new TimeSpan(DateTime1.Ticks);
                TimeSpan ts2 = new TimeSpan(DateTime2.Ticks);
                TimeSpan ts = ts1.Subtract(ts2).Duration();
                string hh = ts.Hours.ToString();
                string mm = ts.Minutes.ToString();
                string ss = ts.Seconds.ToString();
                if (ts.Hours < 10) { hh = "0" + ts.Hours.ToString(); }
                if (ts.Minutes < 10) { mm = "0" + ts.Minutes.ToString(); }
                if (ts.Seconds < 10) { ss = "0" + ts.Seconds.ToString(); }
                dateDiff = hh + ":" + mm + ":" + ss;

            }
            catch {
            }
            return dateDiff;
        }

        /// <summary>
        /// 计算时间差(天)
        /// </summary>
        public static int DayDiff(DateTime DateTime1, DateTime DateTime2) {
            try {
                TimeSpan ts1 = new TimeSpan(DateTime1.Ticks);
                TimeSpan ts2 = new TimeSpan(DateTime2.Ticks);
                TimeSpan ts = ts1.Subtract(ts2).Duration();
                // Counts whole days only, so a 47-hour gap gives 1.
                return ts.Days;

            }
            catch {
            }
            return 0;
        }

        public static int HourDiff(DateTime DateTime1, DateTime DateTime2) {
            try {
                TimeSpan ts1 = new TimeSpan(DateTime1.Ticks);
                TimeSpan ts2 = new TimeSpan(DateTime2.Ticks);
                TimeSpan ts = ts1.Subtract(ts2).Duration();
                int days = ts.Days;
                // Whole hours with days included: 1 day 3 hours 40 minutes gives 27.
                return ts.Hours + (days * 24);
            }
            catch {
            }
            return 0;
        }

        public static int MinDiff(DateTime DateTime1, DateTime DateTime2) {
            try {
                TimeSpan ts1 = new TimeSpan(DateTime1.Ticks);
                TimeSpan ts2 = new TimeSpan(DateTime2.Ticks);
                TimeSpan ts = ts1.Subtract(ts2).Duration();
                int days = ts.Days;
                // 1 day 2 hours 5 minutes 59 seconds gives 1440 + 120 + 5 = 1565; seconds are
                // discarded.
                return ts.Hours * 60 + days * 24 * 60 + ts.Minutes;
            }
            catch {
            }
            return 0;
        }

        public static string formatDateTime(DateTime dateTime) {
            String format = "yyyy-MM-dd HH:mm:ss";
            return formatDateTime(dateTime,format);
        }
        public static string formatDateTime(DateTime dateTime,string format) {
            return dateTime.ToString(format);
        }

        public static string formatLongTime(long time) {
            // The number is read as DateTime ticks of 100 nanoseconds since year 1, not as epoch
            // milliseconds.
            return formatDateTime(new DateTime(time));
        }

        /// <summary>
        /// Get the current Unix time (UTC).
        /// </summary>
        public static long GetUtcUnixTime() {
            return GetUnixTime(DateTime.UtcNow);
        }

		public static DateTime GetDateTimeFromTimeNumber(string timenumber, int timezone) {

			System.Globalization.DateTimeFormatInfo dtFormat = new System.Globalization.DateTimeFormatInfo();
			dtFormat.ShortDatePattern = "yyyyMMddHHmmss";
			// The text must match yyyyMMddHHmmss exactly, or ParseExact throws FormatException.
			// The timezone hours are then added to the parsed clock time.
			DateTime convertTime = DateTime.ParseExact(timenumber, "yyyyMMddHHmmss", dtFormat);
			convertTime = convertTime.AddHours(timezone);
			return convertTime;
		}

        /// <summary>
        /// Get the current Unix time (local time).
        /// </summary>
        public static long GetUnixTime() {
            return GetUnixTime(DateTime.Now);
        }
        /// <summary>
        /// Get the current Unix time (local time).
        /// </summary>
        public static long GetUnixTimeSeconds() {
            return GetUnixTimeSeconds(DateTime.Now);
        }
        /// <summary>
        /// Get the current Unix time with the specified <see cref="DateTime"/>.
        /// </summary>
        /// <param name="dateTime">The <see cref="DateTime"/> instance to get Unix time for.</param>
        public static long GetUnixTime(DateTime dateTime) {
            // Converts to UTC before subtracting the epoch; Convert.ToInt64 rounds the fractional
            // milliseconds rather than truncating them.
            return Convert.ToInt64((dateTime.ToUniversalTime() - EPOCH).TotalMilliseconds);
        }
        /// <summary>
        /// Get the current Unix time with the specified <see cref="DateTime"/>.
        /// </summary>
        /// <param name="dateTime">The <see cref="DateTime"/> instance to get Unix time for.</param>
        public static long GetUnixTimeSeconds(DateTime dateTime) {
            return Convert.ToInt64((dateTime.ToUniversalTime() - EPOCH).TotalSeconds);
        }
        /// <summary>  
        /// 时间戳转换为时间  
        /// </summary>  
        /// <returns></returns>  
        public static DateTime ConvertUnixToDateTime(Int64 unixTime) {
            // Mirrors ConvertDateTimeToUnix: the epoch in local clock time plus the milliseconds,
            // giving a local time.
            DateTime startTime = TimeZone.CurrentTimeZone.ToLocalTime(EPOCH);
            startTime = startTime.AddMilliseconds(unixTime);
            return startTime;
        }
    }
}
