/*
 * Static helpers for the desktop drive client. They read session extension settings and decide
 * which local paths the sync and cache logic skips. They move deleted files into a dated recycle
 * folder, launch the separate kwinbrowser and kwinexplorer processes, and register the program to
 * run at logon. For the browser, doBrowserView writes a JSON settings file into the user work temp
 * folder, and startKWinBrowser passes that file's path to the child process as a quoted argument.
 * deleteCache walks a directory depth first and hands each file to deleteFile, which moves it into
 * the recycle folder.
 */
using System;
using System.Collections.Generic;
using com.zalsalio.kabala.commons;
using System.Diagnostics;
using kabala.sdk;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using bratevio.dokan;
using CefSharp;
using System.Threading;
using kabala.sdk.bean;
using System.ServiceProcess;
using CefSharp.WinForms;
using Newtonsoft.Json;
using System.Security.Cryptography.X509Certificates;
using CefSharp.Handler;
using System.Web;
using bratevio.filesync;
using System.Security.Cryptography;
using System.Management;
using EasyHook;
using kwindeamon;
using log4net.Repository.Hierarchy;
using log4net.Config;
using System.Security.AccessControl;
using commons;

namespace bratevio
{
    public class Util
    {

        /// <summary>
        /// Returns the session extension value as a string, or an empty string when the key is
        /// absent, so callers can call string methods on the result without a null check.
        /// </summary>
        public static string getExtParam(string key)
        {
            object val = KabalaSession.getAccessExt(key);
            if (val != null)
            {
                return val.ToString();
            }
            return "";
        }

        /// <summary>
        /// Only an explicit 'false' in any letter case hides the explorer; a missing key yields an
        /// empty string from getExtParam and so defaults to true.
        /// </summary>
        public static bool showKabalaExplorer() {
            if (getExtParam("showkabalaexplorer").Equals("false",StringComparison.CurrentCultureIgnoreCase)) {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Decides whether a local path is left out of processing. Checks run in order and the
        /// first match wins: an empty path after parsing, the .kdownload/.kabala marker names, the
        /// configured extension list, Office lock files starting with '~', and finally hidden or
        /// system attributes.
        /// </summary>
        public static bool IsIgnorePath(string localPath)
        {
            localPath = KStringTools.ParsePath(localPath);
            if (localPath == null || localPath.Length == 0) {
                return true;
            }
            // Both ext and name are lowercased, so an entry in the configured ignore list that
            // contains uppercase letters can never match.
            string ext = KFileTools.getFileExt(localPath).ToLower();
            string name = KFileTools.getName(localPath).ToLower();

            //忽略拷贝文件冲突描文件
            if (name.EndsWith(".kdownload") || name.EndsWith(".kabala")) {
                return true;
            }


            // The ignoretypes setting is split on commas; for example with 'tmp,log' a file named
            // 'a.log' has ext 'log' and is skipped.
            object val = KabalaSession.getAccessExt("ignoretypes");
            if (val!=null)
            {
                string exts = val.ToString();
                if (exts.Length>0) {
                    string[] extss = exts.Split(",".ToCharArray());
                    if (KStringTools.stringExit(extss, ext))
                    {
                        return true;
                    }
                    // The reserved entry kabalanull lets the list match files whose extension is
                    // empty.
                    if (ext.Length==0 && KStringTools.stringExit(extss, "kabalanull"))
                    {
                        return true;
                    }
                    
                }
            }

            //忽略word ppt 文档编辑临时文件
            if (name.StartsWith("~") && KStringTools.stringExit(new string[] { "doc", "docx", "ppt", "pptx", "xls", "xlsx", "tmp", "TMP" }, ext))
            {
                return true;
            }

            // Hidden or system files are skipped whatever their name; this is the only check here
            // that reads file attributes rather than the path string.
            if (KFileTools.isHidden(localPath) || KFileTools.isSystem(localPath))
            {
                return true;
            }
            


            return false;
        }


        /// <summary>
        /// Opens the Dokan driver path through the shell only when it exists as a directory;
        /// otherwise nothing happens.
        /// </summary>
        public static void openDriver() {
            if (KFileTools.isDir(DokanPath.GetDokanDriver())) {
                System.Diagnostics.Process.Start(DokanPath.GetDokanDriver());
                return;
            }
        }

        /// <summary>
        /// Asks the server for a one-time login URL and opens it in kwinbrowser with width and
        /// height 0. An empty URL or any exception ends in a localized message dialog rather than a
        /// thrown exception.
        /// </summary>
        public static void openWeb() {
            try
            {
                string loginurl = KabalaApis.askonceloginurl();
                if (loginurl == null || loginurl.Length == 0)
                {
                    KDialogTools.message(KLanguage.getValue("e.1014"));
                    return;
                }
                string title = KLanguage.getValue("k.drivername");

                Util.doBrowserView(loginurl, title, 0, 0);
            }
            catch (Exception ex)
            {
                KLogs.error(ex);
                KDialogTools.message(KLanguage.getValue("e.500"));
            }
           
        }

        /// <summary>
        /// 排除自动同步的文件夹
        /// </summary>
        internal static bool isSyncPath(string localPath) {
            // A path counts as synced when it equals a sync root, is an ancestor of one, or lies
            // inside one. For root 'C:/a/b', the paths 'C:/a', 'C:/a/b' and 'C:/a/b/c' all match,
            // while 'C:/a/bc' does not because of the appended '/'. Only '/' separators are
            // recognised.
            bool isSync = false;
            List<FileSyncObject> objs = FileSync.fileSyncDrivers;
            if (objs.Count > 0) {
                foreach (FileSyncObject obj in objs) { 
                    if (obj.local.Equals(localPath) || obj.local.StartsWith(localPath + "/") || localPath.StartsWith(obj.local + "/")) {
                        isSync = true;
                        break;
                    }
                }
            }
            return isSync;
        }


        /// <summary>
        /// 取得回收站路径
        /// </summary>
        public static string getRecycleDir()
        {
            // The recycle folder is the user's deleted-recycle root with the current date string
            // appended, so each day gets its own folder, created on demand.
            string recyclepath = KUserProfile.GetDeletedRecycled() + KTimeTools.getDateString();
            recyclepath = KFileTools.parsePath(recyclepath);
            if (!KFileTools.isDir(recyclepath))
            {
                KFileTools.createDirs(recyclepath);
            }
            return recyclepath;
        }

        /// <summary>
        /// Removes a cached file or directory tree by moving its files to the recycle folder. A
        /// directory is deleted only when a second listing after the walk comes back empty, so a
        /// file whose move failed keeps its parent directory in place.
        /// </summary>
        public static void deleteCache(string local)
        {
            KLogs.info("deleteCache=" + local);
            if (KFileTools.isDir(local))
            {
                string[][] dirs = KFileTools.getDirList(local,true,true);
                if (dirs != null)
                {
                    foreach (string[] data in dirs)
                    {
                        // Each getDirList row is read as [name, isDir], with the flag as the
                        // string 'true'; any other value is treated as a file.
                        string filepath = local + "/" + data[0];
                        bool isdir = data[1].Equals("true");
                        if (isdir)
                        {
                            deleteCache(filepath);
                        }
                        else
                        {
                            deleteFile(filepath);
                        }
                    }
                }
                dirs = KFileTools.getDirList(local, true, true);
                if (dirs == null || dirs.Length == 0)
                {
                    KFileTools.deleteDir(local);
                }
                return;
            }
            // Non-directories go to deleteFile, which does nothing for a path that is neither a
            // file nor a directory.
            deleteFile(local);
        }

        /// <summary>
        /// 移动本地开启文件到回收站
        /// </summary>
        public static void deleteFile(string local)
        {
            // Files and directories take the same route: build today's recycle folder, prefix the
            // name with the current millisecond time in brackets, and move. For example 'a.txt'
            // becomes '[123456]a.txt', so two deletions of the same name on one day land under
            // different names unless they fall in the same millisecond.
            if (KFileTools.isFile(local))
            {
                string recyclepath = KUserProfile.GetDeletedRecycled() + KTimeTools.getDateString();
                recyclepath = KFileTools.parsePath(recyclepath);
                if (!KFileTools.isDir(recyclepath))
                {
                    KFileTools.createDirs(recyclepath);
                }

                string recyclename = "[" + KTimeTools.getJavaLongTime().ToString() + "]" + KFileTools.getName(local);
                string recyclefilepath = recyclepath + "/" + recyclename;
                try
                {
                    KLogs.info("moveFile " + local + "-->" + recyclefilepath);
                    // A failed move is logged and swallowed, leaving the original where it was.
                    KFileTools.moveFile(local, recyclefilepath);

                }
                catch (Exception ex)
                {
                    KLogs.error(ex);
                }
            }


            // This is a separate check rather than an else branch; a file moved above no longer
            // exists at this path, so this branch only runs for directories.
            if (KFileTools.isDir(local))
            {
                string recyclepath = KUserProfile.GetDeletedRecycled() + KTimeTools.getDateString();
                recyclepath = KFileTools.parsePath(recyclepath);
                if (!KFileTools.isDir(recyclepath))
                {
                    KFileTools.createDirs(recyclepath);
                }
                string recyclename = "[" + KTimeTools.getJavaLongTime().ToString() + "]" + KFileTools.getName(local);
                string recyclefilepath = recyclepath + "/" + recyclename;
                try
                {
                    KLogs.info("moveDir " + local + "-->" + recyclefilepath);
                    KFileTools.moveDir(local, recyclefilepath);

                }
                catch (Exception ex)
                {
                    KLogs.error(ex);
                }
            }
        }

        internal static string formatSpace(string spacepath)
        {
            // Converts a space path to its display form through the session.
            return KabalaSession.parseShowPathOfSpath(spacepath);
        }

        /// <summary>
        /// Launches kwinbrowser.exe from the executable's folder with four quoted arguments: url,
        /// title, settings file path and the session endpoint. It waits up to two seconds for the
        /// child and then returns whether or not the child exited; errors show a dialog and are
        /// logged.
        /// </summary>
        public static void startKWinBrowser(string url, string title, string filepath) {
            try {
                System.Diagnostics.Process ps = new System.Diagnostics.Process();
                ps.StartInfo.WorkingDirectory = KCommonTools.getExeParentPath();
                ps.StartInfo.FileName = "kwinbrowser.exe";
                ps.StartInfo.Arguments = "\"" + url + "\" \"" + title + "\" \"" + filepath + "\" \"" + KabalaSession.getEndpoint() + "\"";
                ps.Start();
                ps.WaitForExit(2000);
            } catch (Exception ex) {
                KDialogTools.Error(ex.ToString());
                KLogs.error(ex);
            }

        }

        /// <summary>
        /// 开启改写缓存区
        /// </summary>
        public static void OpenCache() {
            try
            {
                // The form is built inside a delegate run through the main window's Invoke, which
                // executes it on the UI thread and blocks until it finishes.
                MethodInvoker action = delegate {

                    CommonForm cache = new CommonForm(KCommonTools.getExeParentPath() + "/page/cache.html", KLanguage.getValue("k.tray.cache"));
                    // Exposes a CacheControl bound to this form to the page's JavaScript under the
                    // name cacheclient.
                    cache.RegisterJsObject("cacheclient", new bratevio.dokan.CacheControl(cache));
                    cache.Width = 1024; cache.Height = 700; cache.TopMost = true;
                    cache.BringToFront(); cache.Show();
                    return;

                };
                KGlobal.mainWindow.Invoke(action);
            }
            catch (Exception ex)
            {
                KLogs.error(ex);
            }
        }

        //开启资源管理器
        public static void startKWinExplorer()
        {
            // When the explorer is disabled this is a no-op.
            if (!KGlobal.enableExplorer)
            {
                return;
            }

            try
            {
                // Runs kwinexplorer.exe hidden, only if it sits beside the executable. It waits at
                // most one second and then releases the handle; Close does not stop the child.
                if (KFileTools.isFile(KCommonTools.getExeParentPath() + "/kwinexplorer.exe"))
                {
                    System.Diagnostics.Process ps = new System.Diagnostics.Process
                    {
                        StartInfo =
                        {
                            CreateNoWindow = true,
                            WindowStyle = ProcessWindowStyle.Hidden,
                            WorkingDirectory = KCommonTools.getExeParentPath(),
                            FileName = "kwinexplorer.exe"
                        }
                    };
                    ps.Start();
                    ps.WaitForExit(1000);
                    ps.Close();
                }
            }
            catch (Exception e)
            {
                KLogs.error(e);
            }
        }

        /// <summary>
        /// 统计文件总数
        /// </summary>
        public static int getAllFiles(string dirpath, int maxcount) {
            // Counts entries, both files and folders, under a space path recursively and stops
            // early once the count passes maxcount, so the result is exact only when it is at most
            // maxcount. For example, with maxcount 100, a first listing of 80 entries and a
            // subfolder holding 30, the count becomes 110 and is returned at once.
            int count = 0;
            List<Spacenode > list = null;
            try
            {
                // A listing failure is swallowed and counts as zero entries.
                list = KabalaSpace.listdir(dirpath, true, true, true);
            }
            catch (Exception ex) { }
            if (list != null && list.Count > 0) {
                count += list.Count;
                foreach (Spacenode node in list) {
                    if (!node.isfile) {
                        count += getAllFiles(node.path, maxcount);
                    }
                    if (count > maxcount) {
                        return count;
                    }
                }
            }
            return count;
        }

        /// <summary>
        /// kwinbrowser
        /// </summary>
        public static void doBrowserView(string op,string title, string spacepath, int width, int height, Dictionary<string, object> map) {

            // Reads the login protocol, server and access values from the user config and decodes
            // them; the base URL is the protocol followed by the server.
            string cfgpath = ConfigManager.getKUserPath();
            string protocol = KCodeTools.desbase64Decrypt(KXmlTools.getElement(cfgpath, "/kabala/login/protocol"));
            string ip = KCodeTools.desbase64Decrypt(KXmlTools.getElement(cfgpath, "/kabala/login/server"));
            string access = KCodeTools.desbase64Decrypt(KXmlTools.getElement(cfgpath, "/kabala/login/access"));
            string url = protocol + ip;
            
            try
            {
             
                // A relative browser URL from the server is appended to the base. An absolute one
                // starting with http is not used, and the base URL stays as it is.
                string browserurl = KabalaApis.getBrowserUrl();
                if (!browserurl.StartsWith("http")) {
                    url += browserurl;
                }
            }
            catch (Exception ex)
            {
                KLogs.error(ex);
                throw new Exception(KLanguage.getValue("e.1014"));
            }
            //请求页面数据
            try
            {
                // This GET only has to succeed; its response is not used, and any failure is
                // rethrown as the localized e.1014 message.
                KHttpClient.doGet(url);
            }
            catch (Exception ex)
            {
                KLogs.error(ex);
                throw new Exception(KLanguage.getValue("e.1014"));
            }

            // Settings handed to kwinbrowser are op, spacepath, access, width and height, then any
            // extra map entries. Dictionary.Add throws on a duplicate key, so map must not repeat
            // these five keys.
            Dictionary<string, object> kwinbrowsersetting = new Dictionary<string, object>();
            kwinbrowsersetting.Add("op", op);
            kwinbrowsersetting.Add("spacepath", spacepath);
            kwinbrowsersetting.Add("access", access);
            kwinbrowsersetting.Add("width", width);
            kwinbrowsersetting.Add("height", height);
            if (map!=null && map.Count>0) { 
                foreach (String key in map.Keys) {
                    kwinbrowsersetting.Add(key, map[key]);
                }
            }

            // Each call writes a fresh file named by a random id, so two launches get separate
            // settings files.
            string temppath = KUserProfile.GetUserWorkTemp() + "/" + KStringTools.randomId();
            if (!KFileTools.isDir(KUserProfile.GetUserWorkTemp()))
            {
                KFileTools.createDirs(KUserProfile.GetUserWorkTemp());
            }
            KFileTools.writeContentUTF8(temppath, KJsonTools.Map2Json(kwinbrowsersetting));
            Util.startKWinBrowser(url, title, temppath);
        }

        public static void doBrowserView(string url, string title)
        {
            // Sizes the window at 80% of the working area, truncated to int; for example,
            // 1920x1040 gives 1536x832.
            int width = (int)(SystemInformation.WorkingArea.Width * 0.8);
            int height = (int)(SystemInformation.WorkingArea.Height * 0.8);
            Dictionary<string, object> map = new Dictionary<string, object>();
            map.Add("width", width);
            map.Add("height", height);
            Util.doBrowserView(url, title, map);
        }

        public static void doBrowserView(string url, string title, int width, int height)
        {
            Dictionary<string, object> map = new Dictionary<string, object>();
            map.Add("width", width);
            map.Add("height", height);
            Util.doBrowserView(url, title, map);
        }

        public static void doBrowserView(string url, string title, Dictionary<string, object> map) {
            // Writes the map as JSON to a temp file and hands kwinbrowser that file's path rather
            // than the JSON itself; the two-argument and four-argument overloads both end here.
            string temppath = KUserProfile.GetUserWorkTemp() + "/" + KStringTools.randomId();
            if (!KFileTools.isDir(KUserProfile.GetUserWorkTemp()))
            {
                KFileTools.createDirs(KUserProfile.GetUserWorkTemp());
            }
            KFileTools.writeContentUTF8(temppath, KJsonTools.Map2Json(map));
            Util.startKWinBrowser(url, title, temppath);
        }
        //注册开机自启动
        public static void registerStartWithPC() {
            // Adds a Run value under the current user's key, holding the quoted executable path
            // plus the bootstart argument, so the program starts at logon with that flag. A
            // full-control rule for the current user is applied to the key first. Each rule step
            // logs its own failure, so the value is still written.
            try
            {
                KLogs.info("注册开启自启动开始");
                /**
                 * 修改注册之前先获取目录的访问权限
                 */
                RegistryAccessRule rules = new RegistryAccessRule(Environment.UserDomainName + "\\" + Environment.UserName, RegistryRights.FullControl, AccessControlType.Allow);
                RegistrySecurity security = new RegistrySecurity();
                try {
                security.AddAccessRule(rules);
                } catch (Exception ex) { KLogs.error(ex); } // Windows accounts only: outside Windows the name maps to no account
                // Created when missing, as in a new (non-Windows) registry; on Windows it opens the existing key.
                Microsoft.Win32.RegistryKey rsg = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run");
                try {
                rsg.SetAccessControl(security);
                } catch (Exception ex) { KLogs.error(ex); } // registry ACLs are Windows only
                rsg.SetValue("bratevio", "\"" + KCommonTools.getExePath() + "\" bootstart");
                rsg.Close();
                KLogs.info("注册开启自启动成功");
            }
            catch (Exception e)
            {
                KLogs.error(e, "注册开启自启动失败");
            }
        }

    }


}
