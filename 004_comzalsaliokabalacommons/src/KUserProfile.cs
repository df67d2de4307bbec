/*
 * Builds the paths of the program's data folders from two static settings, the data root and the
 * account id, and recomputes each path on every call, so a later SetRunDataHome or SetUserAccount
 * changes what the getters return afterwards. Every account path goes through GetAccountWorkHome,
 * and every path through GetUserHome. No folder is created here. NewThreadClearTempFiles fixes its
 * paths and the current week when it is called, then deletes on a background thread.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using com.zalsalio.kabala.commons;

namespace commons
{
    /// <summary>
    /// Data folders: per Windows user &lt;RunDataHome&gt;/&lt;user&gt;/{savedir, temp, recycled} and per
    /// account &lt;RunDataHome&gt;/&lt;user&gt;/accounts/&lt;userid&gt;/{leveldb, sqlite, filedb, temp/&lt;week&gt;}.
    /// RunDataHome defaults to &lt;exe&gt;/datas; before SetUserAccount the account is "default".
    /// </summary>
    public class KUserProfile
    {
        /// <summary>
        /// Null until SetRunDataHome is called; SetRunDataHome(null) brings back the default root
        /// under the exe's folder.
        /// </summary>
        private static string runDataHome;
        private static string userAccount = "";

        public static void SetRunDataHome(string path)
        {
            runDataHome = path;
        }

        public static void SetUserAccount(string userid)
        {
            // Null is stored as "", and GetAccountWorkHome maps "" to "default", so
            // SetUserAccount(null) or SetUserAccount("") returns to the default account.
            userAccount = userid ?? "";
        }

        private static string GetUserHome()
        {
            // Example: with root "/srv/k" and login name "u1", the user home is "/srv/k/u1".
            return (runDataHome ?? KCommonTools.getExeParentPath() + "/datas") + "/" + Environment.UserName;
        }

        public static string GetUserWorkSaved()
        {
            return GetUserHome() + "/savedir";
        }

        public static string GetUserWorkTemp()
        {
            return GetUserHome() + "/temp";
        }

        /// <summary>With a trailing "/": some callers append the date straight to it.</summary>
        public static string GetDeletedRecycled()
        {
            return GetUserHome() + "/recycled/";
        }

        public static string GetAccountWorkHome()
        {
            return GetUserHome() + "/accounts/" + (userAccount.Length > 0 ? userAccount : "default");
        }

        public static string GetAccountTempWeek()
        {
            return GetAccountWorkHome() + "/temp/" + CurrentWeek();
        }

        public static string GetAccountLevelDbHome()
        {
            return GetAccountWorkHome() + "/leveldb";
        }

        public static string GetAccountSQLiteHome()
        {
            return GetAccountWorkHome() + "/sqlite";
        }

        public static string GetAccountFileDbHome()
        {
            return GetAccountWorkHome() + "/filedb";
        }

        /// <summary>
        /// In the background: removes what the user's temp folder has held for over a day and the
        /// account's temp folders of past weeks.
        /// </summary>
        public static void NewThreadClearTempFiles()
        {
            // The paths and the week are taken before the thread starts, so a SetUserAccount made
            // after this call does not change which account's temp folders are swept.
            string userTemp = GetUserWorkTemp();
            string accountTemp = GetAccountWorkHome() + "/temp";
            string week = CurrentWeek();
            var t = new Thread(() =>
            {
                try
                {
                    // The cutoff is one day before now: each file or folder whose last write time
                    // is earlier is deleted.
                    DateTime before = DateTime.Now.AddDays(-1);
                    if (Directory.Exists(userTemp))
                    {
                        foreach (string f in Directory.GetFiles(userTemp))
                            if (File.GetLastWriteTime(f) < before) KFileTools.deleteFile(f);
                        foreach (string d in Directory.GetDirectories(userTemp))
                            if (Directory.GetLastWriteTime(d) < before) KFileTools.deleteDirs(d);
                    }
                    if (Directory.Exists(accountTemp))
                    {
                        // Only the subfolder whose name equals the current week is kept; every
                        // other subfolder is deleted, including names that are not weeks.
                        foreach (string d in Directory.GetDirectories(accountTemp))
                            if (KFileTools.getName(d) != week) KFileTools.deleteDirs(d);
                    }
                }
                catch (Exception e)
                {
                    // The catch wraps both loops, so one failing delete ends the whole sweep and
                    // the remaining entries stay.
                    KLogs.error(e);
                }
            });
            t.IsBackground = true;
            t.Start();
        }

        private static string CurrentWeek()
        {
            DateTime now = DateTime.Now;
            // The week number is not padded, so week 7 gives "<year>-7". The year is the calendar
            // year, so early January days that this rule counts in week 52 or 53 get the new year
            // with 52 or 53.
            return now.Year + "-" + CultureInfo.InvariantCulture.Calendar.GetWeekOfYear(now, CalendarWeekRule.FirstFourDayWeek, DayOfWeek.Monday);
        }
    }
}
