/*
 * Asks an upgrade endpoint on the given server whether an application version needs upgrading,
 * fetches the package's download address, downloads the package into the user's work-temp folder,
 * and launches it as a silent installer. checkUpgrade decides the upgrade mode. doUpgrade calls
 * getUpgradeUrl and returns the local package path. startUpgradeForInnosetup runs that path. The
 * first three methods log network and IO failures and return a neutral result (no upgrade, or an
 * empty string). The installer launch instead rethrows its exception after logging it.
 */
using com.zalsalio.kabala.commons;
using commons;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Web;
using kabala.sdk;

namespace kwinhelper
{
    public class KUpgrade
    {
        /// <summary>
        /// Mode codes that checkUpgrade returns. The server's integer reply is passed through
        /// unchanged, so these values must agree with the server's codes.
        /// </summary>
        public static int UpgradeModel_NO = 0;
        public static int UpgradeModel_Optional = 1;
        public static int UpgradeModel_Force = 2;
        /// <summary>
        /// 检查当前程序是否需要升级
        /// </summary>
        public static int checkUpgrade(string server, string appname, string version)
        {
            // An empty or missing server means upgrade checking is switched off, so no request is
            // made.
            if (server == null || server.Length == 0)
            {
                return UpgradeModel_NO;
            }
            // An unknown client version is treated as needing a forced upgrade, again without
            // asking the server.
            if (version == null || version.Length == 0)
            {
                return UpgradeModel_Force;
            }
            string url = server + "/kabalaupgrade";
            Dictionary<string, object> req = new Dictionary<string, object>();
            req["op"] = "checkupgrade";
            req["appname"] = appname;
            req["clientversion"] = version;
            try
            {
                // An empty response body is read as "no upgrade".
                string json = KHttpClient.doPost(url, req).getResponseString();
                if (json == null || json.Length == 0)
                {
                    return UpgradeModel_NO;
                }
                // A body that cannot be decoded as an int throws, and the catch below returns
                // UpgradeModel_NO, so a failed check never reads as a required upgrade.
                return ResponseJSON.toData<int>(json);
            }
            catch (Exception e)
            {
                KLogs.error(e, server, version);
                return UpgradeModel_NO;
            }
        }

        /// <summary>
        /// 获取升级地址
        /// </summary>
        public static string getUpgradeUrl(string server, string appname, string version)
        {
            // Uses the same endpoint as checkUpgrade with a different op. Unlike checkUpgrade, it
            // does not test server for null or empty first.
            string url = server + "/kabalaupgrade";
            Dictionary<string, object> req = new Dictionary<string, object>();
            req["op"] = "getupgradepackagedownloadurl";
            req["appname"] = appname;
            req["clientversion"] = version;
            try
            {
                string json = KHttpClient.doPost(url, req).getResponseString();
                if (json == null || json.Length == 0)
                {
                    return "";
                }
                // Callers treat an empty string as "no package available".
                return ResponseJSON.toDataString(json);
            }
            catch (Exception e)
            {
                KLogs.error(e, server);
                return "";
            }
        }

        /// <summary>
        /// 执行升级
        /// </summary>
        /// <returns>返回值即为安装包，目前仅支持inno</returns>
        public static string doUpgrade(string server, string appname, string version)
        {
            var upgradeUrl = getUpgradeUrl(server, appname, version);
            if (upgradeUrl == null || upgradeUrl.Length == 0)
            {
                return "";
            }
            // A relative address is appended to the server string, so "/pkg/setup.exe" becomes
            // server + "/pkg/setup.exe". Anything beginning with "http", including https, is used
            // as is.
            if (!upgradeUrl.StartsWith("http"))
            {
                upgradeUrl = server + upgradeUrl;
            }
            // A time-stamped name down to ten-thousandths of a second keeps repeated downloads
            // from overwriting each other.
            string filename = KTimeTools.getTimeString("MMddHHmmssffff") + "_kabalaupgrade.exe";
            var workTempDir = KUserProfile.GetUserWorkTemp();
            var upgradeExePath = KFileTools.parsePath(workTempDir + "/" + filename);
            if (KFileTools.isDir(workTempDir) == false)
            {
                KFileTools.createDirs(workTempDir);
            }

            // Makes up to three attempts. Each attempt deletes any leftover file first and stops
            // as soon as the file exists. Exceptions are logged and the next attempt follows.
            for (var i = 0; i < 3; i++)
            {
                Stream download = null;
                try
                {
                    if (KFileTools.isFile(upgradeExePath))
                    {
                        KFileTools.deleteFile(upgradeExePath);
                    }
                    download = KHttpClient.doDownload(upgradeUrl);
                    KFileTools.createFile(upgradeExePath, download);

                    if (KFileTools.isFile(upgradeExePath))
                    {
                        break;
                    }
                }
                catch (Exception e)
                {
                    KLogs.error(e, server);
                }
                finally
                {
                    // The download stream is closed even when writing the file failed. Close
                    // errors are logged with the attempt index.
                    try
                    {
                        if (download != null)
                        {
                            download.Close();
                        }
                    }
                    catch (Exception e)
                    {
                        KLogs.error(e, i, upgradeExePath);
                    }
                }
            }


            // Success is judged only by the file existing; an empty string tells the caller
            // nothing was downloaded.
            if (!KFileTools.isFile(upgradeExePath))
            {
                return "";
            }
            return upgradeExePath;
        }

        //安装程序代码
        public static void startUpgradeForInnosetup(string upgradeExePath, string installdir)
        {
            Exception exp = null;
            Process process = null;
            try
            {
                process = new Process();
                process.StartInfo.CreateNoWindow = true;
                process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                process.StartInfo.WorkingDirectory = KCommonTools.getExeParentPath();
                process.StartInfo.FileName = upgradeExePath;
                // The switches run the installer silently, suppress its message boxes and install
                // into installdir. The quotes keep paths containing spaces intact.
                process.StartInfo.Arguments = " /silent  /suppressmsgboxes /dir=\"" + installdir + "\"";
                process.Start();
                // Waits at most half a second, so this returns while the installer is usually
                // still running.
                process.WaitForExit(500);
                process.Close();


            }
            catch (Exception ex)
            {
                exp = ex;
                KLogs.error(ex);

            }
            finally
            {
                if (process != null)
                {
                    process.Close();
                }
            }
            // The exception is held until the finally block has closed the process handle, then
            // rethrown to the caller.
            if (exp != null)
            {
                throw exp;
            }
        }
    }
}
