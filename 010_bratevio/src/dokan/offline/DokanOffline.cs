/*
 * Mounts an offline virtual drive through the Dokan library on a background thread and replays the
 * operations it recorded against the remote space (KabalaSpace). DokanInit reads the drive letter
 * from the registry and starts a mount thread. That thread switches to the user's data locations,
 * builds an OfflineFileSystem over the local work folder and blocks inside Dokan until the file
 * system closes. Meanwhile the caller polls for the drive to appear. OfflineSyncHelper loads the
 * offline log as one JSON Logger per line, filters and folds those records into paths, and each
 * DoSync method compares local and remote state to pick a SyncResult that ParseSyncResult turns
 * into display text.
 */
using commons;
using DokanNet;
using DokanNet.Logging;
using kabala.sdk;
using kabala.sdk.bean;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using com.zalsalio.kabala.commons;

namespace bratevio.dokan.offline
{
    /// <summary>
    /// Static entry points only. The two fields below are shared between InitCachePath,
    /// ParseDokanCachePath and the mount thread started by DokanInit.
    /// </summary>
    public class DokanOffline
    {
        /// <summary>
        /// Stays null until DokanInit's mount thread has built it. It holds the adapter handed to
        /// Dokan's Build call.
        /// </summary>
        private static DokanFileSystem dokanfs = null;
        /// <summary>
        /// An empty or null value means "not yet resolved", and InitCachePath fills it on first
        /// use. The mount thread reassigns it after SetUserAccount, so a value read earlier may be
        /// replaced.
        /// </summary>
        private static string cachepath = "";

        /// <summary>
        /// Lazily asks DokanPath for the work directory once, then returns the cached string on
        /// every later call.
        /// </summary>
        private static string InitCachePath()
        {
            if (cachepath == null || cachepath.Length == 0)
            {
                cachepath = DokanPath.GetDokanWorkDirectory();
            }
            return cachepath;
        }

        /// <summary>
        /// The argument is appended with no separator added, so it is expected to start with one.
        /// For example, a cache path "C:/w" and a dokanpath "/a/b.txt" give "C:/w/a/b.txt" before
        /// parseDriverPath runs.
        /// </summary>
        public static string ParseDokanCachePath(string dokanpath)
        {
            // The drive's work folder (the cache the online drive and the sync use).
            return KFileTools.parseDriverPath(InitCachePath() + dokanpath);
        }

        /// <summary>
        /// Treats a path as lying directly under the drive root when its parent comes back null,
        /// empty or "/".
        /// </summary>
        public static bool InDokanRoot(string dokanpath)
        {
            String pdokanpath = KFileTools.getParentPath(dokanpath);
            if (pdokanpath == null || pdokanpath.Length == 0)
            {
                return true;
            }
            return pdokanpath.Equals("") || pdokanpath.Equals("/");
        }

        /// <summary>
        /// Returns early without mounting when the drive letter is already a directory. When the
        /// mount fails it either rethrows or returns quietly, and when the drive does not appear in
        /// time it throws. It opens the drive only after the mount point shows up.
        /// </summary>
        public static void DokanInit(string userid)
        {
            try
            {
                // A failure to read the registry is only logged. DokanPath then keeps whatever
                // driver letter it already held.
                DokanPath.SetDokanDriver(KRegistryTools.GetRegistryValue(RegistryHive.LocalMachine, "SOFTWARE\\bratevio", "DriverLetter"));
            }
            catch (Exception ex)
            {
                KLogs.error(ex);
            }
            // The mount point already existing as a directory means another volume owns the
            // letter. An error dialog is shown and nothing is mounted.
            if (KFileTools.isDir(DokanPath.GetDokanDriver()))
            {
                KDialogTools.Error(DokanPath.GetDokanDriver().Substring(0, 1) + "盘已被使用," +
                "请在磁盘管理器更换磁盘驱动器号后使用本程序.", "错误提示");
                return;
            }
            // This is the only channel from the mount thread back to the polling loop below. The
            // thread sets it when anything in the mount fails.
            Exception mountError = null;
            // The thread body lives as long as the mount itself, because WaitForFileSystemClosed
            // blocks it until the file system is closed.
            Thread mountThread = new Thread(delegate ()
            {
                // The account is set first so the three Get*Home calls and the work directory
                // below resolve for this user. The environment variables are process-wide and are
                // set before any file system object is built.
                KUserProfile.SetUserAccount(userid);
                Environment.SetEnvironmentVariable("leveldb.data.home", KUserProfile.GetAccountLevelDbHome());
                Environment.SetEnvironmentVariable("sqlite.data.home", KUserProfile.GetAccountSQLiteHome());
                Environment.SetEnvironmentVariable("filedb.data.home", KUserProfile.GetAccountFileDbHome());
                cachepath = DokanPath.GetDokanWorkDirectory();
                DokanWin7sp1.clean();
                try
                {
                    DokanOptions opt = DokanOptions.CurrentSession;
                    ILogger consoleLogger = new NullLogger();
                    // With the "dokanlogs" log switch on, the NullLogger is replaced by a console
                    // logger and the DebugMode and CaseSensitive options are added to the session
                    // options.
                    if (KParam.HasLog("dokanlogs"))
                    {
                        consoleLogger = new DokanCtrl.MyDokanConsole();
                        opt = opt | DokanOptions.DebugMode | DokanOptions.CaseSensitive;
                    }
                    Dokan dokan = null;

                    OfflineFsctrl ftrl = new OfflineFsctrl();
                    KFileSystemInterface opfs = new OfflineFileSystem(cachepath, ftrl);
                    // KParam.DriverNativeBuffMode picks the adapter. Only the
                    // UnsafeDokanFileSystem variant also receives the OfflineFsctrl instance that
                    // OfflineFileSystem uses.
                    if (KParam.DriverNativeBuffMode)
                    {
                        dokanfs = new UnsafeDokanFileSystem(opfs, ftrl);
                    }
                    else
                    {
                        dokanfs = new DokanFileSystem(opfs);
                    }
                    try
                    {
                        // The Dokan object is made in this try: without the driver (no dokan2.dll)
                        // its constructor throws, and the catch below starts the repair.
                        using (var inst = new DokanInstanceBuilder(dokan = new Dokan(consoleLogger)).ConfigureLogger(() => consoleLogger)
                        .ConfigureOptions(o => { o.MountPoint = DokanPath.GetDokanDriver(); o.Options = opt; o.SingleThread = KParam.DriverSingleThread; })
                        .Build(dokanfs))
                        {
                            // The registry flag is set to 1 only after Build has succeeded, just
                            // before the thread starts blocking.
                            RuningOffline(true);
                            // The uint.MaxValue timeout keeps this thread parked here until the
                            // drive is unmounted.
                            inst.WaitForFileSystemClosed(uint.MaxValue);
                        }
                    }
                    catch (Exception e)
                    {
                        // The repair runs on a separate thread so this failure path is not held up
                        // by it. The rethrow below then lands in the outer catch, which records
                        // mountError.
                        KLogs.error(e);
                        new Thread(delegate ()
                        {
                            try
                            {
                                DokanCtrl.AdminInstall();
                            }
                            catch (Exception ie)
                            {
                                KLogs.error(ie);
                            }
                        }).Start();
                        throw e;
                    }
                    // Reached only after the file system closed normally. On failure the rethrow
                    // skips this call.
                    dokan.Dispose();
                }
                catch (Exception ex)
                {
                    KLogs.error(ex);
                    mountError = ex;
                }
            });
            mountThread.Start();
            // Polls with 100 ms sleeps while the GetUnixTime difference stays at or below 10000.
            // It leaves early on a mount error or as soon as the drive directory exists.
            int wait_time = 10000;
            long start_time = KTimeTools.GetUnixTime();
            while ((KTimeTools.GetUnixTime() - start_time) <= wait_time)
            {
                // A failed mount (set by the thread above) ends the wait at once.
                if (mountError != null)
                {
                    // On Windows 7, as judged by detectWindows7, the mount error is swallowed and
                    // the method returns without opening the drive. On other systems the error
                    // reaches the caller.
                    if (!DokanWin7sp1.detectWindows7())
                    {
                        throw mountError;
                    }
                    return;
                }
                else if (KFileTools.isDir(DokanPath.GetDokanDriver()))
                {
                    break;
                }
                Thread.Sleep(100);
            }
            // The wait ran out without the drive appearing. AdminInstall runs synchronously here
            // before the exception is thrown, and the mount thread may still be running.
            if (!KFileTools.isDir(DokanPath.GetDokanDriver()))
            {
                DokanCtrl.AdminInstall();
                throw new Exception("虚拟盘注册失败");
            }
            Util.openDriver();
        }

        /// <summary>
        /// Writes the DWORD value "offline" as 1 or 0 under HKCU\SOFTWARE\bratevio. CreateSubKey
        /// opens the key or creates it. The same subkey name under HKLM supplies DriverLetter in
        /// DokanInit.
        /// </summary>
        public static void RuningOffline(bool isruning)
        {
            string runkey = "SOFTWARE\\bratevio";
            using (RegistryKey regKey = Registry.CurrentUser.CreateSubKey(runkey))
            {
                if (regKey != null)
                    regKey.SetValue("offline", isruning ? 1 : 0, RegistryValueKind.DWord);
            }
        }

        /// <summary>
        /// Returns true at once when no offline log file exists. Otherwise it shows the sync window
        /// modally and returns true only if the log file is gone once the window closes.
        /// </summary>
        public static bool CheckOffline()
        {
            String offline_log = KUserProfile.GetUserWorkSaved() + "/offline/offline.log";
            if (!KFileTools.isFile(offline_log))
            {
                return true;
            }
            OfflineSyncWindow window = new OfflineSyncWindow();
            window.ShowDialog();
            return !KFileTools.isFile(offline_log);
        }

        /// <summary>
        /// Marshals onto the main window's UI thread with BeginInvoke, which then starts a
        /// background thread at once, so the caller never waits for the job. spacepaths must hold
        /// at least one entry.
        /// </summary>
        public static void DoDownloads(string[] spacepaths)
        {
            MethodInvoker methodInvoker = new MethodInvoker(delegate () {
                new Thread(delegate ()
                {
                    // Every path must share the local parent folder of the first one. For example,
                    // "/a/x" and "/a/y" pass, but adding "/b/z" shows an error dialog and no job
                    // is started.
                    string localpath = KFileTools.getParentPath(DokanPath.ParseLocalFromSpace(spacepaths[0]));
                    if (spacepaths.Length > 1)
                    {
                        for (int i = 1; i < spacepaths.Length; i++)
                        {
                            string dpath = KFileTools.getParentPath(DokanPath.ParseLocalFromSpace(spacepaths[i]));
                            if (!KStringTools.eq(dpath, localpath))
                            {
                                KDialogTools.Error("缓存路径必须是相同父文件夹", "错误提示");
                                return;
                            }
                        }
                    }
                    DokanCtrl.kinfo("离线缓存任务开始", localpath);
                    // The closing kinfo message is logged only after ShowUI returns.
                    KabalaSystemUI.ShowUI(new OfflineCacheJobImpl(localpath, spacepaths));
                    DokanCtrl.kinfo("离线缓存任务结束", localpath);
                })
                { IsBackground = true }.Start();
            });
            KGlobal.mainWindow.BeginInvoke(methodInvoker);
        }
    }

    /// <summary>
    /// Stateless helpers that turn the offline operation log into sync decisions against
    /// KabalaSpace.
    /// </summary>
    public class OfflineSyncHelper
    {
        /// <summary>
        /// Returned by the DoSync methods and rendered by ParseSyncResult. The inline notes give
        /// each member's display meaning.
        /// </summary>
        public enum SyncResult
        {
            SKIP,                   //已跳过
            LOCALNOTEXIST,          //已忽略-本地文件路径不存在
            EXIST,                  //已跳过-服务器文件已存在
            CREATED,                //已创建-服务器新创建路径
            SAME,                   //已忽略-服务器文件内容一致
            VERSIONABLE,            //已忽略-服务器文件历史版本
            RENAME,                 //已重命名
            MOVE,                   //已移动
            DOWNLOAD,               //已下载
            CONFLICT,               //已冲突-本地文件
            UPLOAD                  //已上传-本地文件
        }

        /// <summary>
        /// Reads the OfflineFsctrl log as UTF-8, one JSON Logger per line, and keeps file order,
        /// which GetFileChangedLoggers depends on. path and newpath are passed through
        /// parseDriverPath on load. An empty file yields an empty list.
        /// </summary>
        public static List<Logger> GetDataFromDatabase()
        {
            List<Logger> loggers = new List<Logger>();
            using (StreamReader fs = new StreamReader(OfflineFsctrl.GetOfflineLog(), Encoding.UTF8))
            {
                string line;
                while ((line = fs.ReadLine()) != null)
                {
                    Logger logger = KJsonTools.JsonToObject<Logger>(line);
                    logger.path = KFileTools.parseDriverPath(logger.path);
                    logger.newpath = KFileTools.parseDriverPath(logger.newpath);
                    loggers.Add(logger);
                }
            }
            return loggers;
        }

        /// <summary>
        /// Returns null for null or empty input. Otherwise it keeps only entries whose processname
        /// is "explorer" and whose op is not "writefile", so the result may be an empty list.
        /// </summary>
        public static List<Logger> GetExplorerLoggers(List<Logger> loggers)
        {
            if (loggers == null || loggers.Count == 0)
            {
                return null;
            }
            List<Logger> rloggers = new List<Logger>();
            for (int i = 0; i < loggers.Count; i++)
            {
                if (KStringTools.eq(loggers[i].processname, "explorer") && !KStringTools.eq(loggers[i].op, "writefile"))
                {
                    rloggers.Add(loggers[i]);
                }
            }
            return rloggers;
        }

        /// <summary>
        /// Folds the log, in order, into a duplicate-free list of the paths that end up changed.
        /// For example, a list holding "/d/x.txt" followed by a directory move of "/d" to "/m/d"
        /// becomes "/m/d/x.txt" and then gains "/m/d".
        /// </summary>
        public static List<string> GetFileChangedLoggers(List<Logger> loggers)
        {
            if (loggers == null || loggers.Count == 0)
            {
                return null;
            }
            List<string> finalpaths = new List<string>();
            for (int i = 0; i < loggers.Count; i++)
            {
                Logger logger = loggers[i];
                string finalpath = logger.path;
                if (KStringTools.eq(logger.op, "rename"))
                {
                    // The list never holds duplicates because of the Contains check below, so
                    // Remove drops the only copy of the old path.
                    finalpaths.Remove(logger.path);
                    finalpath = logger.newpath;
                    // For a directory, entries already recorded beneath it are rewritten so they
                    // follow the new name.
                    if (!logger.isfile)
                    {
                        ChangeFinalPathByRenameDir(finalpaths, logger.path, KFileTools.getName(logger.newpath));
                    }
                }
                else if (KStringTools.eq(logger.op, "move"))
                {
                    finalpaths.Remove(logger.path);
                    finalpath = logger.newpath;
                    if (!logger.isfile)
                    {
                        ChangeFinalPathByMoveDir(finalpaths, logger.path, logger.newpath);
                    }
                }
                // Keeps the list free of duplicates, and each path stays in the position where it
                // first appeared.
                if (!finalpaths.Contains(finalpath))
                {
                    finalpaths.Add(finalpath);
                }
            }
            return finalpaths;
        }

        /// <summary>
        /// Rewrites, in place, entries under oldpath so they sit under a sibling named newname. For
        /// example, if the parent of "/a/b" is "/a", renaming it to "c" turns "/a/b/x" into
        /// "/a/c/x".
        /// </summary>
        private static void ChangeFinalPathByRenameDir(List<string> finalpaths, string oldpath, String newname)
        {
            if (finalpaths == null || finalpaths.Count <= 0)
            {
                return;
            }
            for (int i = 0; i < finalpaths.Count; i++)
            {
                // The trailing "/" keeps a sibling such as "/a/bc" from matching when "/a/b" is
                // renamed. Only the prefix is rewritten.
                if (finalpaths[i].StartsWith(oldpath + "/"))
                {
                    string finalpath = KFileTools.getParentPath(oldpath) + "/" + newname + finalpaths[i].Substring(oldpath.Length);
                    finalpaths[i] = finalpath;
                }
            }
        }

        /// <summary>
        /// Same prefix rewrite as the rename case, but the whole newpath replaces oldpath. For
        /// example, moving "/d" to "/m/d" turns "/d/x" into "/m/d/x", and "/dx" is left alone.
        /// </summary>
        private static void ChangeFinalPathByMoveDir(List<string> finalpaths, string oldpath, String newpath)
        {
            if (finalpaths == null || finalpaths.Count <= 0)
            {
                return;
            }
            for (int i = 0; i < finalpaths.Count; i++)
            {
                if (finalpaths[i].StartsWith(oldpath + "/"))
                {
                    finalpaths[i] = newpath + finalpaths[i].Substring(oldpath.Length);
                }
            }
        }

        /// <summary>
        /// Maps each of the eleven SyncResult members to its own label. The final branch, which
        /// returns the enum name, is reached only by values outside the declared members.
        /// </summary>
        public static String ParseSyncResult(SyncResult result)
        {
            if (result == SyncResult.SKIP)
            {
                return "[跳过]";
            }
            else if (result == SyncResult.LOCALNOTEXIST)
            {
                return "[忽略]本地路径不存在";
            }
            else if (result == SyncResult.EXIST)
            {
                return "[跳过]服务器已存在";
            }
            else if (result == SyncResult.CREATED)
            {
                return "[创建]创建服务器节点";
            }
            else if (result == SyncResult.SAME)
            {
                return "[忽略]文件内容一致";
            }
            else if (result == SyncResult.VERSIONABLE)
            {
                return "[忽略]本地为服务器历史版本";
            }
            else if (result == SyncResult.RENAME)
            {
                return "[重命名]变更服务器";
            }
            else if (result == SyncResult.MOVE)
            {
                return "[移动]变更服务器";
            }
            else if (result == SyncResult.DOWNLOAD)
            {
                return "[下载]从云端下载";
            }
            else if (result == SyncResult.UPLOAD)
            {
                return "[上传]从本地上传";
            }
            else if (result == SyncResult.CONFLICT)
            {
                return "[冲突上传]";
            }
            else
            {
                return result.ToString();
            }
        }

        /******************************************************************************/
        /******************************************************************************/
        /******************************* 同步方法   ************************************/
        /******************************************************************************/
        /******************************************************************************/

        public static SyncResult DoSyncExplorerCreateDirectory(Logger logger)
        {
            // Checks run in order: an existing remote node gives EXIST before the local side is
            // looked at, then a missing local directory gives LOCALNOTEXIST. A mkdir that returns
            // null throws instead of returning a result.
            String spacepath = DokanPath.ParseSpaceFromDokan(logger.path);
            if (KabalaSpace.getnode_strictly(spacepath) != null)
            {
                return SyncResult.EXIST;
            }
            if (!KFileTools.isDir(DokanPath.ParseLocalFromDokan(logger.path)))
            {
                return SyncResult.LOCALNOTEXIST;
            }
            if (KabalaSpace.mkdir(spacepath, null) != null)
            {
                return SyncResult.CREATED;
            }
            throw new Exception("云端目录创建失败");
        }

        /// <summary>
        /// The decision depends on which remote nodes exist. With neither, the local file is
        /// uploaded to the new path (CREATED). With only the new node, the result is EXIST. With
        /// only the old node, the remote node is renamed (RENAME). With both, the entry is skipped.
        /// </summary>
        public static SyncResult DoSyncExplorerRenameFile(Logger logger)
        {
            String newLocalPath = DokanPath.ParseLocalFromDokan(logger.newpath);
            String oldSpacePath = DokanPath.ParseSpaceFromDokan(logger.path);
            String newSpacePath = DokanPath.ParseSpaceFromDokan(logger.newpath);

            Spacenode oldNode = KabalaSpace.getnode_strictly(oldSpacePath, false);
            Spacenode newNode = KabalaSpace.getnode_strictly(newSpacePath, false);
            if (oldNode == null && newNode == null)
            {
                if (!KFileTools.isFile(newLocalPath))
                {
                    return SyncResult.LOCALNOTEXIST;
                }
                // Any Exception delivered through the progress callback is rethrown from inside
                // that callback.
                DokanIO.NowUploadFromCache(newLocalPath, newSpacePath, true, delegate (object obj, kabala.sdk.upload.ProgressEventArgs temp) {
                    if (obj is Exception)
                    {
                        throw (Exception)obj;
                    }
                });
                return SyncResult.CREATED;
            }
            else if (oldNode == null && newNode != null)
            {
                return SyncResult.EXIST;
            }
            else if (oldNode != null && newNode == null)
            {
                // Only the file name is passed, so the remote node keeps its parent folder.
                KabalaSpace.rename(oldNode.path, KFileTools.getName(logger.newpath), null);
                return SyncResult.RENAME;
            }
            else
            {
                return SyncResult.SKIP;
            }
        }

        /// <summary>
        /// Uses the same decision table as DoSyncExplorerRenameFile, but for folders. The "neither
        /// exists" case only creates the remote folder, and the result of mkdir is not checked
        /// here.
        /// </summary>
        public static SyncResult DoSyncExplorerRenameDirectory(Logger logger)
        {
            String newLocalPath = DokanPath.ParseLocalFromDokan(logger.newpath);
            String oldSpacePath = DokanPath.ParseSpaceFromDokan(logger.path);
            String newSpacePath = DokanPath.ParseSpaceFromDokan(logger.newpath);

            Spacenode oldNode = KabalaSpace.getnode_strictly(oldSpacePath, false);
            Spacenode newNode = KabalaSpace.getnode_strictly(newSpacePath, false);
            if (oldNode == null && newNode == null)
            {
                if (!KFileTools.isDir(newLocalPath))
                {
                    return SyncResult.LOCALNOTEXIST;
                }
                KabalaSpace.mkdir(newSpacePath, null);
                return SyncResult.CREATED;
            }
            else if (oldNode == null && newNode != null)
            {
                return SyncResult.EXIST;
            }
            else if (oldNode != null && newNode == null)
            {
                KabalaSpace.rename(oldNode.path, KFileTools.getName(logger.newpath), null);
                return SyncResult.RENAME;
            }
            else
            {
                return SyncResult.SKIP;
            }
        }

        /// <summary>
        /// Uses the same decision table as the rename case, except that an existing old node is
        /// moved by its full new space path, so its parent can change as well as its name.
        /// </summary>
        public static SyncResult DoSyncExplorerMoveFile(Logger logger)
        {
            String newLocalPath = DokanPath.ParseLocalFromDokan(logger.newpath);
            String oldSpacePath = DokanPath.ParseSpaceFromDokan(logger.path);
            String newSpacePath = DokanPath.ParseSpaceFromDokan(logger.newpath);

            Spacenode oldNode = KabalaSpace.getnode_strictly(oldSpacePath, false);
            Spacenode newNode = KabalaSpace.getnode_strictly(newSpacePath, false);
            if (oldNode == null && newNode == null)
            {
                if (!KFileTools.isFile(newLocalPath))
                {
                    return SyncResult.LOCALNOTEXIST;
                }
                DokanIO.NowUploadFromCache(newLocalPath, newSpacePath, true, delegate (object obj, kabala.sdk.upload.ProgressEventArgs temp) {
                    if (obj is Exception)
                    {
                        throw (Exception)obj;
                    }
                });
                return SyncResult.CREATED;
            }
            else if (oldNode == null && newNode != null)
            {
                return SyncResult.EXIST;
            }
            else if (oldNode != null && newNode == null)
            {
                // moves takes parallel lists, and here each holds the single old and new space
                // path.
                List<string> olds = new List<string> { oldSpacePath };
                List<string> news = new List<string> { newSpacePath };
                KabalaSpace.moves(olds, news);
                return SyncResult.MOVE;
            }
            else
            {
                return SyncResult.SKIP;
            }

        }

        /// <summary>
        /// Uses the folder version of the move table. When neither remote node exists, the folder
        /// is created remotely rather than uploaded.
        /// </summary>
        public static SyncResult DoSyncExplorerMoveDirectory(Logger logger)
        {
            String newLocalPath = DokanPath.ParseLocalFromDokan(logger.newpath);
            String oldSpacePath = DokanPath.ParseSpaceFromDokan(logger.path);
            String newSpacePath = DokanPath.ParseSpaceFromDokan(logger.newpath);

            Spacenode oldNode = KabalaSpace.getnode_strictly(oldSpacePath, false);
            Spacenode newNode = KabalaSpace.getnode_strictly(newSpacePath, false);
            if (oldNode == null && newNode == null)
            {
                if (!KFileTools.isDir(newLocalPath))
                {
                    return SyncResult.LOCALNOTEXIST;
                }
                KabalaSpace.mkdir(newSpacePath, null);
                return SyncResult.CREATED;
            }
            else if (oldNode == null && newNode != null)
            {
                return SyncResult.EXIST;
            }
            else if (oldNode != null && newNode == null)
            {
                List<string> olds = new List<string> { oldSpacePath };
                List<string> news = new List<string> { newSpacePath };
                KabalaSpace.moves(olds, news);
                return SyncResult.MOVE;
            }
            else
            {
                return SyncResult.SKIP;
            }
        }

        /// <summary>
        /// Checks run in order: missing local file, missing remote node, then an equal content hash
        /// (SAME). After that come the change counters and the older remote versions, and anything
        /// unmatched falls through to UPLOAD.
        /// </summary>
        public static SyncResult DoSyncChangedFiles(Logger logger)
        {
            String localPath = DokanPath.ParseLocalFromDokan(logger.path);
            if (!KFileTools.isFile(localPath))
            {
                return SyncResult.LOCALNOTEXIST;
            }

            String spacePath = DokanPath.ParseSpaceFromDokan(logger.path);
            Spacenode node = KabalaSpace.getnode_strictly(spacePath, false);
            if (node == null)
            {
                return SyncResult.UPLOAD;
            }

            Spacenode swap = DokanIO.GetLocalSwapInfo(localPath);
            // Set to -1 when GetLocalSwapInfo returns null, so that the counter comparison below
            // still has a value to use.
            long local_cnum = swap != null ? swap.cnum : -1;
            string local_datahash = DokanIO.GetFileDatahash(localPath);
            if (KStringTools.eq(local_datahash, node.datahash))
            {
                return SyncResult.SAME;
            }
            // Matching change counters mean the remote has not moved since the local copy was
            // taken. In that case a swap hash that differs from the remote hash marks the file as
            // a conflict.
            if (local_cnum == node.cnum)
            {
                if (!KStringTools.eq(swap.datahash, node.datahash))
                {
                    return SyncResult.CONFLICT;
                }
                if (KStringTools.eq(local_datahash, swap.datahash))
                {
                    return SyncResult.DOWNLOAD;
                }
                return SyncResult.UPLOAD;
            }
            else if (node.versions.Count > 1)
            {
                for (int i = 1; i < node.versions.Count; i++)
                {
                    if (KStringTools.eq(local_datahash, node.versions[i].datahash))
                    {
                        return SyncResult.DOWNLOAD;
                    }
                }
            }
            return SyncResult.UPLOAD;
        }

        /// <summary>
        /// One record per offline log line. In this file only path, newpath, processname, isfile
        /// and op are read; id, cnum, time, result and execute are carried but not used here.
        /// </summary>
        public class Logger
        {
            public String path
            {
                get;
                set;
            }
            /// <summary>
            /// Read only for "rename" and "move" entries, where it is the target path.
            /// </summary>
            public String newpath
            {
                get;
                set;
            }
            public String processname
            {
                get;
                set;
            }
            /// <summary>
            /// False makes GetFileChangedLoggers rewrite the recorded paths beneath a renamed or
            /// moved folder.
            /// </summary>
            public bool isfile
            {
                get;
                set;
            }
            /// <summary>
            /// Compared against "rename", "move" and "writefile" by the helpers above.
            /// </summary>
            public String op
            {
                get;
                set;
            }
            public String id
            {
                get;
                set;
            }
            public long cnum
            {
                get;
                set;
            }
            public long time
            {
                get;
                set;
            }
            public String result
            {
                get;
                set;
            }
            public String execute
            {
                get;
                set;
            }
        }
    }
}
