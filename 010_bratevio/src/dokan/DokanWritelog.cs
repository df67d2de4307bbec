/*
 * Records the file-system write operations each process performs on the virtual drive into
 * per-process log directories, and later replays them as uploads once the process goes idle,
 * exits, or the service restarts. AppendWriteLog appends one JSON line per operation to <work
 * home>/writelogs/<pid>/wlog and keeps an open append stream for each process id. Beside the log
 * sit a pid file with the process name and start time, a lock file listing space paths still held
 * open, and MD5-named upload markers. A background thread started by Init first replays what a
 * previous run left behind. It then checks every directory every 5 seconds, and BeginWritelogRedo
 * renames a qualifying directory to "<pid>.<time>", uploads what it names and deletes it. Files
 * still held go through AsyncUploadFromCacheWithCheckLock, which parks them in the "locked_files"
 * key-value table until reuploadLockedFiles finds them free.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Timers;
using com.zalsalio.kabala.commons;
using kabala.sdk;
using kabala.sdk.upload;

namespace bratevio.dokan
{
    /**
     * 写操作日志处理
     * 清除所有进程的固化处理
     * 
     */
    class DokanWritelog
    {

        /// <summary>
        /// Win32 P/Invoke declaration that sets the minimum and maximum working-set size for a
        /// process handle. Passing -1 for both sizes asks Windows to trim that working set.
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern int SetProcessWorkingSetSize(IntPtr process, int minSize, int maxSize);

        /// <summary>
        /// Kinds of logged operation. The member name is written as the "op" field through
        /// ToString, and ParseWritelogRedo compares it back as a string. Renaming a member
        /// therefore leaves lines already on disk under the old name unmatched.
        /// </summary>
        public enum WriteType
        {
            CreateDirectory, CreateFile, WriteFile, Rename, Move, DeleteFile, DeleteDirectory, NotInDriverEditor
        }


        /// <summary>
        /// Open append stream on each listening process's wlog file, keyed by process id.
        /// AppendWriteLog creates it lazily, and ParseWritelogRedo closes and removes it. Both
        /// methods touch it only under lock on this dictionary.
        /// </summary>
        private static Dictionary<int, FileStream> WriteLogStreams = new Dictionary<int, FileStream>();
        /// <summary>
        /// Process ids already marked as started. AppendWriteLog writes the pid file only when an
        /// id is missing here, and RedoByOnStartup adds surviving ids so their existing pid file is
        /// kept.
        /// </summary>
        private static Dictionary<int, bool> WriteLogEnabled = new Dictionary<int, bool>();
        /// <summary>
        /// Last JSON line written for each process id, used to drop an operation identical to the
        /// one just before it.
        /// </summary>
        private static Dictionary<int, string> WriteLogBuffer = new Dictionary<int, string>();

        /// <summary>
        /// Names currently being replayed. A name is claimed here before replay, so a second caller
        /// for the same name returns at once instead of replaying it twice.
        /// </summary>
        private static Dictionary<String, Object> WriteLogRedoing = new Dictionary<String, Object>();


        // 常驻进程名
        private static String[] ResidentProcess = new string[] { "explorer", "explorer.exe","bratevio", "bratevio.exe" };


        /// <summary>
        /// Sends an info entry to the write-log channel of KGlobal. The methods below use it for
        /// all listening and replay messages.
        /// </summary>
        public static void kinfo(String title, params Object[] infos)
        {
            KGlobal.kinfo(KGlobal.writelogs,title, infos);
        }

        #region 回放

        /// <summary>
        /// Sends an exception and extra values to the same write-log channel as kinfo.
        /// </summary>
        public static void kerror(Exception error, params Object[] infos)
        {
            KGlobal.kerror(KGlobal.writelogs, error, infos);
        }


        #region database目录和文件

        /// <summary>
        /// Root folder holding one subdirectory per listening process id or per renamed replay
        /// name, under the current account's work home.
        /// </summary>
        private static String GetWriteLogWorkHome()
        {
            return commons.KUserProfile.GetAccountWorkHome()+"/writelogs";
        }

        /// <summary>
        /// Builds the directory path for a pid or replay name, normalized by parseDriverPath. With
        /// NotExistCreate true it also creates the directory. Otherwise the path may not exist, and
        /// callers test it with isDir.
        /// </summary>
        private static string GetProcessWriteLogDirectory(string ProcessIdOrRedoName, bool NotExistCreate)
        {
            String home = GetWriteLogWorkHome();

            String processpath = KFileTools.parseDriverPath(home + "/" + ProcessIdOrRedoName);

            if (NotExistCreate)
            {
                if (!KFileTools.isDir(processpath))
                {
                    KFileTools.createDirs(processpath);
                }
            }
            return processpath;
        }

        /// <summary>
        /// Deletes a whole process or replay directory after replay, including its wlog, pid, lock
        /// and marker files. Failures are only logged, so the caller carries on. The info line is
        /// written even when no directory was there.
        /// </summary>
        private static void ReleaseProcessWriteLog(string ProcessIdOrRedoName)
        {
            try
            {
                string savepath = GetProcessWriteLogDirectory(ProcessIdOrRedoName, false);
                if (KFileTools.isDir(savepath))
                {
                    KFileTools.deleteDirs(savepath);
                }
                KGlobal.kinfo(KGlobal.writelogs, "[清理回放数据库] [" + ProcessIdOrRedoName + "] " + savepath);
            }
            catch (Exception e)
            {
                KLogs.error(e);
            }
        }

        /// <summary>
        /// Path of the JSON-lines operation log inside a process or replay directory.
        /// </summary>
        private static String GetProcessWriteLogFile(string ProcessIdOrRedoName, bool NotExistCreate)
        {
            return GetProcessWriteLogDirectory(ProcessIdOrRedoName, NotExistCreate) + "/wlog";
        }

        /// <summary>
        /// Modification time of the wlog file. It stands for the time of the last logged operation
        /// because AppendWriteLog flushes after every line.
        /// </summary>
        private static long GetProcessWriteLogLastTime(string ProcessIdOrRedoName)
        {
            String savepath = KFileTools.parseDriverPath(GetProcessWriteLogDirectory(ProcessIdOrRedoName, false) + "/wlog");
            return KFileTools.getModifyUnixTime(savepath);
            
        }

        /// <summary>
        /// Writes a pid file holding the process's name and its start time as Unix time, so a later
        /// run can tell whether the same id still belongs to the same process. If the process has
        /// already exited, Process.GetProcessById throws and the error is only logged, leaving no
        /// pid file.
        /// </summary>
        private static void SetWriteLogProcessName(int Processid)
        {
            String savepath = GetProcessWriteLogDirectory(Processid + "", true);
            if (!KFileTools.isDir(savepath))
            {
                KFileTools.createDirs(savepath);
            }
            try
            {
                Process process = Process.GetProcessById(Processid);
                Dictionary<string, object> data = new Dictionary<string, object>();
                data.Add("name", process.ProcessName);
                data.Add("time", KTimeTools.ConvertDateTimeToUnix(process.StartTime));

                KFileTools.writeContentUTF8(savepath + "/pid", KJsonTools.Map2Json(data));
            }
            catch (Exception e)
            {
                KLogs.error(e);
            }
        }

        /// <summary>
        /// Returns the name stored in the pid file. Without that file, a name that
        /// KStringTools.toInt turns into a positive number is looked up as a live process through
        /// DokanProcess. Any other name yields an empty string.
        /// </summary>
        private static String GetWriteLogProcessName(string ProcessIdOrRedoName)
        {
            String savepath = GetProcessWriteLogDirectory(ProcessIdOrRedoName, false);
            if (KFileTools.isFile(savepath + "/pid"))
            {
                String jsons = KFileTools.readContentUTF8(savepath + "/pid");

                Dictionary<string, object> data = KJsonTools.Json2Map(jsons);

                return data["name"] + "";
            }
            else
            {
                if (KStringTools.toInt(ProcessIdOrRedoName) > 0)
                {
                    return DokanProcess.GetProcessName(KStringTools.toInt(ProcessIdOrRedoName));
                }
                
            }
            return "";
        }

        /// <summary>
        /// Start time from the pid file, or -1 when the file is absent. RedoByOnStartup compares it
        /// with the live process's start time.
        /// </summary>
        private static long GetWriteLogProcessStartTime(string ProcessIdOrRedoName)
        {
            String savepath = GetProcessWriteLogDirectory(ProcessIdOrRedoName, false);
            if (KFileTools.isFile(savepath + "/pid"))
            {
                String jsons = KFileTools.readContentUTF8(savepath + "/pid");

                Dictionary<string, object> data = KJsonTools.Json2Map(jsons);

                return KStringTools.toLong(data["time"] + "");
            }
            return -1;
        }

        /// <summary>
        /// Overload that records an empty string as the locked path.
        /// </summary>
        public static void SetWriteLogLocked(int Processid)
        {
            SetWriteLogLocked(Processid, "");
        }

        /// <summary>
        /// Adds a space path to the process's lock list, a JSON array of space paths, appending it
        /// only if it is not already there; the file is deleted and rewritten. A non-empty list
        /// makes RegistWriteProcessDestoryListenerByCrash and FindLockFileProcess treat the process
        /// as still holding those files.
        /// </summary>
        public static void SetWriteLogLocked(int Processid, string spacepath)
        {
            String savepath = GetProcessWriteLogDirectory(Processid + "", true);

            // Existing entries, or null when no lock file exists yet. In that case the array
            // starts with only the new path.
            String[] msgs = GetWriteLogLockFiles(Processid + "");
            if (msgs == null || msgs.Length == 0)
            {
                msgs = new String[] { spacepath };
            }else
            {
                List<String> list = msgs.ToList();

                if (!list.Contains(spacepath))
                {
                    list.Add(spacepath);
                }

                msgs = list.ToArray();
            }
            
            String flockpath = KFileTools.parseDriverPath(savepath + "/lock");
            if (KFileTools.isFile(flockpath))
            {
                KFileTools.deleteFile(flockpath);
            }
            KFileTools.writeContentUTF8(savepath + "/lock", KJsonTools.Array2Json(msgs));
        }

        /// <summary>
        /// Replaces the lock list with exactly the given space paths. A null or empty array deletes
        /// the lock file, so the directory no longer lists anything as held.
        /// </summary>
        private static void RestWriteLogLockFiles(string ProcessIdOrRedoName, String[] spacepaths)
        {
            String savepath = KFileTools.parseDriverPath(GetProcessWriteLogDirectory(ProcessIdOrRedoName, true) + "/lock");
            
            if (spacepaths == null||spacepaths.Length==0)
            {
                if (KFileTools.isFile(savepath))
                {
                    KFileTools.deleteFile(savepath);
                }
                return;
            }

            if (KFileTools.isFile(savepath))
            {
                KFileTools.deleteFile(savepath);
            }
            KFileTools.writeContentUTF8(savepath, KJsonTools.Array2Json(spacepaths));
        }

        /// <summary>
        /// 获取锁定的文件
        /// </summary>
        /// <param name="Processid"></param>
        /// <returns></returns>
        private static String[]GetWriteLogLockFiles(string ProcessIdOrRedoName)
        {
            // Returns the lock list parsed from the trimmed JSON array, or null when the directory
            // has no lock file.
            String savepath = GetProcessWriteLogDirectory(ProcessIdOrRedoName, false);
            if (KFileTools.isFile(savepath + "/lock"))
            {
                String jsons = KFileTools.readContentUTF8(savepath + "/lock").Trim();

                return KJsonTools.Json2Array(jsons);
            }

            return null;
        }

        /// <summary>
        /// 找到所有锁定了该文件的进程
        /// </summary>
        /// <param name="localpath"></param>
        /// <returns></returns>
        private static List<String> FindLockFileProcess(String spacepath)
        {
            // Scans every process and replay directory and returns the names of those whose lock
            // list contains this space path, compared with KStringTools.eq. A name is added once
            // per matching entry. Returns null rather than an empty list when the work home has no
            // subdirectories; AsyncUploadFromCacheWithCheckLock treats that the same as no match.
            String[][] dirs = KFileTools.getDirList(GetWriteLogWorkHome(), true, false);
            if (dirs == null || dirs.Length == 0) return null;

            List<String> results = new List<String>();

            for (int i = 0; i < dirs.Length; i ++)
            {
                String[] locks = GetWriteLogLockFiles(dirs[i][0]);
                if (locks != null && locks.Length > 0)
                {

                    for (int j=0;j < locks.Length; j++)
                    {
                        if (KStringTools.eq(locks[j],spacepath))
                        {
                            results.Add(dirs[i][0]);
                        }
                    }
                }
            }


            return results;


        }

        #endregion

        /// <summary>
        /// 写操作日志为写操作回放模式
        /// </summary>
        /// <param name="ProcessIdOrRedoName"></param>
        /// <returns></returns>
        private static bool IsRedoWriteLog(String ProcessIdOrRedoName)
        {
            // Listening directories are named by a bare process id, which matches this pattern of
            // an optional sign followed by digits. Replay directories are named
            // "<pid>.<unixtime>", and the dot fails the match. For example, "4120" is a listening
            // log and "4120.123456" is a replay. An empty name also matches and counts as
            // listening.
            if (Regex.IsMatch(ProcessIdOrRedoName, @"^[+-]?\d*$"))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Replays a log at most once at a time per name. The name is claimed under lock on
        /// WriteLogRedoing, the replay runs outside the lock, and the claim is dropped afterwards.
        /// ParseWritelogRedo catches its own exceptions, so the removal after it is always reached.
        /// </summary>
        private static void BeginWritelogRedo(String ProcessIdOrRedoName)
        { 
            //加设进程级别的锁合并重复上的操作
            lock (WriteLogRedoing)
            {
                if(WriteLogRedoing.ContainsKey(ProcessIdOrRedoName))
                {
                    return;
                }
                WriteLogRedoing.Add(ProcessIdOrRedoName, true);
            }

            ParseWritelogRedo(ProcessIdOrRedoName);

            WriteLogRedoing.Remove(ProcessIdOrRedoName);

        }

        /// <summary>
        /// 进程写操作回放配置
        /// </summary>
        /// <param name="processid"></param>
        private static void ParseWritelogRedo(String processid)
        {
            // Replays one log directory. A bare pid is first switched from listening to replay:
            // its stream and per-pid state are dropped and the directory is renamed to
            // "<pid>.<time>", so a later operation from that pid starts a fresh directory. Each
            // wlog line then becomes an upload, a folder creation or an editor upload, with each
            // path handled once. Finally, remaining lock entries trigger shell refreshes and the
            // directory is deleted. An exception ends the replay before deletion, so the directory
            // remains for the next startup replay.
            try
            {
                // A missing directory means there is nothing to replay. Returning here also skips
                // the lock-file and cleanup steps.
                if (!KFileTools.isDir(GetProcessWriteLogDirectory(processid, false)))
                {
                    return;
                }
                String processName = GetWriteLogProcessName(processid);
                // Processes named in ResidentProcess get extra handling below for logged paths
                // that no longer exist: those are matched by file name among renamed folders.
                bool isResident = DokanProcess.includeProcess(ResidentProcess, processName);

                String redoname = processid;
                // isRedo is false for a bare pid, which must first be turned into a replay
                // directory. redoname then tracks the directory actually read and deleted.
                bool isRedo = IsRedoWriteLog(processid);

                KGlobal.kinfo(KGlobal.writelogs, "[写操作回放] [" + processName + "] [" + processid + "] 开始 " + (isRedo ? "回放模式" : "监听模式"));

                if (!isRedo)
                {
                    int pid = KStringTools.toInt(processid);
                    // Under the same lock AppendWriteLog takes, the pid's stream is flushed and
                    // closed, and all three per-pid entries are removed. The next append from this
                    // pid therefore opens a new directory, writes a new pid file, and is not
                    // compared with the old last line.
                    lock (WriteLogStreams)
                    {
                    if (WriteLogStreams.ContainsKey(pid))
                    {
                        try
                        {
                            FileStream os = WriteLogStreams[pid];
                            if (os != null)
                            {
                                os.Flush();
                                os.Close();
                            }
                            kinfo("[写操作回放] [" + processName + "] [" + processid + "] 关闭写操作 ");
                        }
                        catch (Exception e)
                        {
                            kerror(e);
                            kinfo("[写操作回放] [" + processName + "] [" + processid + "] 关闭写操作异常 ");

                        }

                    }
                    else
                    {
                        kinfo("[写操作回放] [" + processName + "] [" + processid + "] 写操作信息不存在 ");
                    }

                    WriteLogStreams.Remove(pid);
                    WriteLogEnabled.Remove(pid);
                    WriteLogBuffer.Remove(pid);
                    }




                    // The rename comes after the stream is closed, so the file is not held open by
                    // this class. If renaming fails, replay stops here and the pid directory stays
                    // in place for a later pass.
                    string oldpath = GetProcessWriteLogDirectory(pid+"",false);
                    redoname = processid + "." + KTimeTools.GetUnixTime();
                    if (!KFileTools.renameDir(oldpath, redoname))
                    {
                        kinfo("[写操作回放] [" + processName + "] [" + processid + "] 重命名回放失败 " + redoname);
                        return;
                    }
                    kinfo("[写操作回放] [" + processName + "] [" + processid + "] 写操作变更为回放 " + redoname);
                }

                // Reads the whole log. Lines are split on CRLF exactly as AppendWriteLog writes
                // them, and empty pieces, such as the one after the final CRLF, are skipped.
                string json = KFileTools.readContentUTF8(GetProcessWriteLogFile(redoname, false)).ToString();

                if (json != null && json.Length > 0)
                {
                    List<string> list = json.Split(new String[] { "\r\n" }, StringSplitOptions.None).ToList();

                    // uploadeds holds Dokan paths already handled, so a path written many times is
                    // processed once. namefs collects file names of missing paths for resident
                    // processes. renames maps each rename target to its source.
                    Dictionary<string, string> uploadeds = new Dictionary<string, string>();

                    Dictionary<string, string> namefs = new Dictionary<string, string>();
                    Dictionary<string, string> renames = new Dictionary<string, string>();


                    for (int i = 0; i < list.Count; i++)
                    {
                        if (list[i] == null || list[i].Length == 0) continue;

                        kinfo("[写操作回放] [" + processName + "] [" + processid + "]  " + list[i].ToString());

                        Dictionary<string, object> data = KJsonTools.Json2Map(list[i]);
                        string type = data["op"] + "";
                        string dokanpath = KFileTools.parseDriverPath(data["path"] + "");

                        // Every logged path is removed from the discovered-cache queue before
                        // upload, so RedoByOnCacheFiles will not upload it a second time.
                        String localpath = DokanPath.ParseLocalFromDokan(dokanpath);

                        //写操作上传前清理
                        CleanLocalCacheFile(localpath);

                        

                        // A Rename line only records its target-to-source mapping here. It also
                        // falls through to the general branch below, which handles the target
                        // because the line carries newpath.
                        if (KStringTools.eq(WriteType.Rename.ToString(), type))
                        {
                            string newpath = data["newpath"] + "";
                            renames[KFileTools.parseDriverPath(newpath)] = dokanpath;
                        }

                        //editor
                        if (KStringTools.eq(type, WriteType.NotInDriverEditor.ToString()))
                        {

                            // For this operation, path holds the short path of a locally edited
                            // file and newpath holds its space path. The file is sent with
                            // DokanIO.NowUploadFromCache, and the callback runs when the upload
                            // reports back.
                            string shortpath = data["path"] + "";
                            string spacepath = data["newpath"] + "";

                            kinfo("[写操作回放][" + processid + "] 尝试上传本地编辑 " + shortpath);
                            // sender is either an Exception or a result map. On a successful
                            // result for a file inside the short-path work directory, the callback
                            // notifies the shell that the virtual path and its parent were removed
                            // and changed, and passes the short-path file to
                            // DokanIO.DeleteFileToRecycled. It also removes the parent folder if
                            // nothing is left in it and recycles the local copy of the virtual
                            // path. The original local path's shell item is refreshed in every
                            // case.
                            DokanIO.NowUploadFromCache(shortpath, spacepath, true, new KabalaUploader.ProgressEventReportDelegate(delegate (Object sender, ProgressEventArgs args)
                            {
                                KLogs.info("本地编辑上传回调", KJsonTools.ObjectToJson(sender));

                                string vpath = DokanPath.ParseVirtualFromSpace(spacepath);
                                String vpath_lp = DokanPath.ParseLocalFromVirtual(vpath);

                                KLogs.info("本地编辑上传路径", vpath, vpath_lp);

                                if (sender is Exception)
                                {
                                    KLogs.info("本地编辑上传错误", ((Exception)sender).Message);
                                }
                                else if (sender is Dictionary<String, Object>)
                                {
                                    // The result is unboxed straight to int, so the map must carry
                                    // a boxed int under "result".
                                    int result = (int)((Dictionary<String, Object>)sender)["result"];

                                    KLogs.info("本地编辑上传结果", shortpath, result);

                                    //上传编辑文件成功后清理数据
                                    if (KabalaUploader.successed(result) && DokanPath.InDokanShortpathWorkDirectory(shortpath))
                                    {

                                        KLogs.info("本地编辑上传清理数据", shortpath);

                                        try
                                        {
                                            //通知+清理
                                            KLogs.info("vpath=" + vpath);
                                            KabalaSystemUI.NotifyItemDeleted(vpath);
                                            KabalaSystemUI.NotifyItemDeleted(KFileTools.getParentPath(vpath));
                                            KabalaSystemUI.NotifyItemChanged(KFileTools.getParentPath(vpath));
                                            KabalaSystemUI.NotifyItemChanged(vpath);
                                            DokanIO.DeleteFileToRecycled(-1, shortpath);
                                            // The parent folder of the short path is listed, and
                                            // an empty or null listing leads to deleting that
                                            // folder.
                                            String[][] _pfs = KFileTools.getDirList(KFileTools.getParentPath(shortpath), true, true);
                                            if (_pfs == null || _pfs.Length == 0)
                                            {
                                                KFileTools.deleteDirs(KFileTools.getParentPath(shortpath));
                                            }
                                            DokanIO.DeleteFileToRecycled(-1, vpath_lp);
                                        }
                                        catch (Exception je)
                                        {
                                            KLogs.error(je);
                                        }



                                    }

                                }
                                //旋转原图标
                                KabalaSystemUI.NotifyItemDeleted(localpath);

                            }));

                            // Marks the Dokan path as handled, so a later line for the same path
                            // is not uploaded again through the general branch.
                            if (!uploadeds.ContainsKey(dokanpath))
                            {
                                uploadeds.Add(dokanpath, "");
                            }

                        }else
                        {

                            // A line carrying newpath is handled by its target path, both for
                            // upload and for the handled-path check.
                            if (data.ContainsKey("newpath"))
                            {
                                dokanpath = KFileTools.parseDriverPath(data["newpath"] + "");
                                localpath = DokanPath.ParseLocalFromDokan(dokanpath);
                            }

                            // Paths already handled are skipped entirely, including the temp check
                            // below.
                            if (!uploadeds.ContainsKey(dokanpath))
                            {
                                //临时文件跳过
                                if (IsTempPath(localpath, processName))
                                {
                                    // Temporary, hidden or system files per IsTempPath are not
                                    // uploaded. For processes that DokanProcess.isOfficeApp
                                    // accepts, the leftover file is also passed to
                                    // DokanIO.DeleteFileToRecycled.
                                    kinfo("[写操作回放][" + processid + "] 隐藏文件跳过上传 " + dokanpath);
                                    if (DokanProcess.isOfficeApp(processName))
                                    {
                                        if (KFileTools.isFile(localpath))
                                        {
                                            DokanIO.DeleteFileToRecycled(-1, localpath);
                                        }
                                    }

                                    continue;

                                }


                                // For an existing file, the upload starts at once when nothing
                                // holds it. Otherwise the file goes to
                                // AsyncUploadFromCacheWithCheckLock, which either uploads it or
                                // parks it in locked_files. The direct path calls
                                // DokanIO.AsyncUploadFromCache with the replay name; the checked
                                // path uses the numeric pid.
                                if (KFileTools.isFile(localpath))
                                {

                                    kinfo("[写操作回放][" + processid + "] 尝试上传 " + dokanpath);


                                    string spacepath = DokanPath.ParseSpaceFromDokan(dokanpath);



                                    if (!FileIsUsed(localpath))
                                    {

                                        DokanIO.AsyncUploadFromCache(redoname, localpath, spacepath, true, null);

                                    }
                                    else
                                    {
                                        AsyncUploadFromCacheWithCheckLock(KStringTools.toInt(processid), localpath, spacepath, true, processName);

                                    }



                                   

                                    if (!uploadeds.ContainsKey(dokanpath))
                                    {
                                        uploadeds.Add(dokanpath, "");
                                    }

                                    // Refreshes the file's shell item after its upload is queued.
                                    KabalaSystemUI.NotifyItemDeleted(localpath);
                                }
                                else if (KFileTools.isDir(localpath))
                                {
                                    // For an existing folder, the folder is created in the space
                                    // with KabalaSpace.mkdir unless DokanProcess marks this
                                    // process name for delayed upload. The path is marked handled
                                    // either way.
                                    if (!DokanProcess.IsDelayUploadProcessByName(processName))
                                    {
                                        try
                                        {
                                            string spacepath = DokanPath.ParseSpaceFromDokan(dokanpath);
                                            try
                                            {
                                                if (KFileTools.isDir(DokanPath.ParseLocalFromDokan(dokanpath)))
                                                {
                                                    KabalaSpace.mkdir(spacepath);
                                                }
                                            }
                                            catch (Exception e)
                                            {
                                                KLogs.error(e);
                                            }


                                            kinfo("[写操作回放][" + processid + "] 延迟创建文件夹 " + dokanpath);
                                        }
                                        catch (Exception e)
                                        {
                                            kerror(e);
                                        }
                                    }

                                    if (!uploadeds.ContainsKey(dokanpath))
                                    {
                                        uploadeds.Add(dokanpath, "");
                                    }
                                }
                                else
                                {
                                    // When the path is gone, resident processes remember its file
                                    // name for the rename search after the loop. For any other
                                    // process the miss is only logged.
                                    if (isResident)
                                    {
                                        namefs[KFileTools.getName(dokanpath)] = "";
                                    }
                                    else
                                    {
                                        kinfo("[写操作回放][" + processid + "] 不存在的路径 " + localpath);
                                    }
                                    

                                }

                            }


                        }
                        
                    }

                    // For resident processes, a file missing at its logged path may have moved
                    // with a later rename of its folder. Each remembered name is searched for with
                    // FindDirectoryChildren in every rename target that is now a folder. Matches
                    // whose Dokan path is not yet handled are uploaded with the lock check.
                    // Example: a file logged as \A\x.txt followed by a rename of \A to \B leaves
                    // x.txt missing, and it is then found under \B.
                    if (isResident)
                    {
                        //处理重名明的情况
                        if (namefs != null && namefs.Count > 0)
                        {

                            foreach (KeyValuePair<string, string> kv in namefs)
                            {


                                string tname = kv.Key;
                                foreach (KeyValuePair<string, string> rkv in renames)
                                {
                                    string fpath = DokanPath.ParseLocalFromDokan(rkv.Key);
                                    if (KFileTools.isDir(fpath))
                                    {

                                        List<KFileTools.LFileNode> lis = KFileTools.FindDirectoryChildren(fpath, false, true);
                                        if (lis != null && lis.Count > 0)
                                        {
                                            for (int mm = 0; mm < lis.Count; mm++)
                                            {
                                                if (KStringTools.eq(tname,KFileTools.getName(lis[mm].path)))
                                                {
                                                    String localpath = lis[mm].path;
                                                    // Converts the found local path back to a Dokan path
                                                    // through the virtual path, so it can be compared
                                                    // with the keys in uploadeds.
                                                    String dpath = DokanPath.ParseDokanFromVirtual(DokanPath.ParseVirtualFromLocal(localpath));
                                                    if (!uploadeds.ContainsKey(dpath))
                                                    {

                                                        kinfo("[写操作回放][" + processid + "] 重名名路径命中 " + localpath);
                                                        AsyncUploadFromCacheWithCheckLock(KStringTools.toInt(processid), localpath, DokanPath.ParseSpaceFromDokan(dpath), true, processName);
                                                        uploadeds.Add(dpath, "");
                                                    }
                                                    
                                                }
                                            }
                                            lis.Clear();
                                            lis = null;
                                        }
                                    }
                                }
                            }


                        }
                    }

                    list.Clear();
                    list = null;
                    uploadeds.Clear();
                    uploadeds = null;
                    renames.Clear();
                    renames = null;
                    namefs.Clear();
                    namefs = null;

                }

                //是否有锁定文件则重新处理
                String[] msgs = GetWriteLogLockFiles(redoname);

                // Lock entries in the replayed directory are dropped together with it. Each
                // entry's parent folder in the virtual view is announced as changed so the shell
                // refreshes it, and a failure on one entry does not stop the others.
                kinfo("[写操作回放][" + processid + "] 待解锁文件 " + KJsonTools.Array2Json(msgs));
                if (msgs != null && msgs.Length > 0)
                {

                    for (int m = 0; m < msgs.Length; m++)
                    {
                        try
                        {
                            KabalaSystemUI.NotifyItemChanged(KFileTools.getParentPath(DokanPath.ParseVirtualFromSpace(msgs[m])));
                        }
                        catch (Exception e)
                        {
                            kerror(e);
                            kinfo("[写操作回放][" + redoname + "] 释放锁异常 " + e.Message);
                        }
                    }
                }

                // Deleting the directory ends the replay, and its lock list and upload markers go
                // with it.
                ReleaseProcessWriteLog(redoname);


                kinfo("[写操作回放][" + redoname + "] 结束");

            }
            catch (Exception e)
            {
                // The name being replayed is logged with the error. Deletion was skipped, so the
                // directory stays.
                kerror(e, processid);
            }
        }


        /// <summary>
        /// 追加写操作
        /// </summary>
        /// <param name="processid"></param>
        /// <param name="type"></param>
        /// <param name="path"></param>
        public static void AppendWriteLog(int processid, WriteType wtype, String dokanpath, String dokannewpath)
        {
            //临时文件处理
            if (dokanpath.EndsWith(".kdownload")|| dokanpath.EndsWith(".kabala"))return;
            //文件固化处理

            DokanWritelogDefendOfRevit.TryAppendlog(processid, wtype, dokanpath, dokannewpath);
            // Paths ending in .kdownload or .kabala have already returned above. Every other
            // operation is offered to the three DokanWritelogDefendOf classes before the general
            // log, whatever the process.
            DokanWritelogDefendOfDwg.TryAppendlog(processid, wtype, dokanpath, dokannewpath);
            DokanWritelogDefendOfOffice.TryAppendlog(processid, wtype, dokanpath, dokannewpath);


            //浏览器上传文件
            if (wtype.Equals(DokanWritelog.WriteType.Rename))
            {
                // A rename done by a web-browser process also uploads its target at once with
                // DokanIO.AsyncUploadFromCache, in addition to being logged.
                if (DokanProcess.IsWebbrowser(processid))
                {
                    string localpath = DokanPath.ParseLocalFromDokan(dokannewpath);
                    string spacepath = DokanPath.ParseSpaceFromDokan(dokannewpath);
                    DokanIO.AsyncUploadFromCache(processid, localpath, spacepath, true);
                }
            }

            // The name is looked up before taking the lock and is used only in log messages.
            String processname = DokanProcess.GetProcessName(processid);

            lock (WriteLogStreams)
            {

            // Everything from here runs under the WriteLogStreams lock, which ParseWritelogRedo
            // also takes when it closes streams. The first operation seen for a pid writes its pid
            // file.
            if (!WriteLogEnabled.ContainsKey(processid))
            {
                kinfo("[写操作日志] [" + processname + "] [" + processid.ToString() + "] 标记写开始 "+dokanpath);
                WriteLogEnabled.Add(processid, true);
                SetWriteLogProcessName(processid);
            }

            // The wlog is opened in Append mode, so lines already in the file are kept.
            // GetProcessWriteLogFile creates the directory if it is missing.
            if (!WriteLogStreams.ContainsKey(processid))
            {
                String savepath = GetProcessWriteLogFile(processid + "", true);
                kinfo("[写操作日志] [" + processname + "] [" + processid.ToString() + "] 写日志数据库创建 ");
                WriteLogStreams.Add(processid, new FileStream(savepath, FileMode.Append));
            }
            FileStream fileos = WriteLogStreams[processid];

            // Each line is a JSON object with op and path, plus newpath only when a non-empty
            // target was given.
            Dictionary<string, object> data = new Dictionary<string, object>();
            data.Add("op", wtype.ToString());
            data.Add("path", dokanpath);
            if (dokannewpath != null && dokannewpath.Length > 0)
            {
                data.Add("newpath", dokannewpath);
            }
            string log = KJsonTools.ObjectToJson(data);

            //合并相邻重复日志
            if (WriteLogBuffer.ContainsKey(processid))
            {
                // Only the immediately previous line is compared. WriteFile on a.txt three times
                // in a row gives one line, but WriteFile a, then b, then a gives three lines.
                string llog = WriteLogBuffer[processid];
                if (log.Equals(llog))
                {
                    return;
                }
            }

            kinfo("[写操作日志] [" + processname + "] [" + processid.ToString() + "] " + log);


            // The line is written as UTF-8 bytes with a CRLF terminator and flushed at once. This
            // keeps the file's modification time, which checkWritelogTimeout reads, at the last
            // operation.
            byte[] buffer = System.Text.Encoding.UTF8.GetBytes(log + "\r\n");
            fileos.Write(buffer, 0, buffer.Length);
            fileos.Flush();


            // Stored only after the write succeeds, for the duplicate check on the next call.
            WriteLogBuffer[processid] = log;
            }

        }



        /// <summary>
        /// 判断是否存在上次
        /// </summary>
        /// <param name="type"></param>
        /// <param name="dokanpath"></param>
        /// <param name="newdokanpath"></param>
        /// <param name="process"></param>
        public static bool CheckUploadedLog(String process, string localpath, string spacepath)
        {
            // process may be a pid or a replay name "<pid>.<time>". The part before the first dot
            // is parsed as the pid, which is used only in messages; for example, "4120.987" gives
            // 4120.
            int processid = KStringTools.toInt(process.IndexOf(".") > 0 ? process.Substring(0,process.IndexOf(".")):process);
            try
            {

                String savepath = GetProcessWriteLogDirectory(process+"", false);
                // Without a log directory there is nothing to compare against, so the upload is
                // allowed.
                if (!KFileTools.isDir(savepath)) return true;

               

                // The marker's file name is the MD5 of the lowercased, parsed local and space
                // paths joined together, so the same pair maps to the same marker whatever its
                // letter case.
                string path = KStringTools.ToMD5(KFileTools.parsePath(localpath).ToLower() + KFileTools.parsePath(spacepath).ToLower());

                String logpath = savepath + "/" + path;

                // The marker content is the file size and modification time joined by "#", for
                // example a 2048-byte file gives "2048#" followed by its time. A marker with the
                // same content means this exact version was already uploaded, and false tells the
                // caller to skip it.
                String logcontent = KFileTools.getFileSize(localpath) + "#" + KFileTools.getModifyTime(localpath);

                if (KFileTools.isFile(logpath) &&
                    KFileTools.readContentUTF8(logpath).Trim().Equals(logcontent))
                {//上传日志中表明已经上传过
                    kinfo("[写操作上传检查] [" + DokanProcess.GetProcessName(processid) + "] [" + processid.ToString() + "] 进程日志已处理,忽略本次上传");
                    return false;
                }

                // Records the current version before returning true, so the next check on the same
                // unchanged file returns false.
                KFileTools.writeContentUTF8(logpath, logcontent);

                return true;
            }
            catch (Exception e) //日志正常处理
            {
                // Errors fall through to true, which allows the upload.
                kerror(e,"[写操作上传检查] [" + DokanProcess.GetProcessName(processid) + "] [" + processid.ToString() + "] 日志上传记录处理异常");
            }
            return true;
        }

        /// <summary>
        /// 
        /// 文件是否在使用中
        /// 
        /// </summary>
        /// <param name="localpath"></param>
        /// <returns></returns>
        public static bool FileIsUsed(String localpath)
        {
            // Tests for write access by default.
            return FileIsUsed(localpath, true);
        }
        /// <summary>
        /// 
        /// 文件是否在使用中
        /// 
        /// </summary>
        /// <param name="localpath"></param>
        /// <param name="writeable"></param>
        /// <returns></returns>
        public static bool FileIsUsed(String localpath, bool writeable)
        {

            // An empty path is never reported as in use.
            if (localpath == null || localpath.Length == 0) return false;

            // A match from DokanShell.FindFileName on the bare file name counts as in use, before
            // any lock test.
            if (DokanShell.FindFileName(KFileTools.getName(localpath)))
            {
                kinfo("[锁定检测] 窗体存活 " + localpath);
                return true;
            }

            //Window系统锁检测

            string workfile = DokanPath.PickCachePath(localpath);

            // Otherwise the cache copy chosen by DokanPath.PickCachePath is tested for an OS-level
            // lock, for writing when writeable is true.
            if (KFileTools.isLocked(workfile, writeable))
            {
                kinfo("[锁定检测] 使用中 " + workfile);

                return true;
            }
            return false;
        }

        /// <summary>
        /// True when the wlog has not been modified for more than timeoutSeconds. Both times are
        /// treated as milliseconds, so 5 means 5000 ms. Example: a last write at t and a call at
        /// t+6000 with 5 returns true.
        /// </summary>
        private static bool checkWritelogTimeout(string process, long timeoutSeconds)
        {
            long lasttime = GetProcessWriteLogLastTime(process);
            return KTimeTools.GetUnixTime() - lasttime > timeoutSeconds * 1000;
        }


        /// <summary>
        /// 监控写操作残留的进程
        /// </summary>
        /// <param name="source"></param>
        /// <param name="e"></param>


        private static object locked = new object();

        /// <summary>
        /// Time each locked path was first seen free while its live process still listed it. The
        /// path is released only on a later pass more than 30 seconds after that.
        /// </summary>
        private static Dictionary<string, long> LockFileTimes = new Dictionary<string, long>();

        /// <summary>
        /// Queue of local cache files found outside any write log, waiting for RedoByOnCacheFiles.
        /// It is guarded by lock on itself.
        /// </summary>
        private static Dictionary<string, string> OnlyLocalCacheFiles = new Dictionary<string, string>();

        /// <summary>
        /// Normalized local paths currently shown as waiting for upload. This dictionary is not
        /// locked.
        /// </summary>
        private static Dictionary<string, string> FileOnlyLocal = new Dictionary<string, string>();

        /// <summary>
        /// Periodic check, called from the Init loop with null arguments, over every listening
        /// directory named by a bare pid; replay directories are skipped. A directory is considered
        /// only once its wlog has been idle for more than 5 seconds. Shell, browser and this
        /// application's own processes are replayed after 30 idle seconds, alive or not. Other
        /// processes are replayed after they exit, and while they run, their locked files are
        /// released one at a time.
        /// </summary>
        private static void RegistWriteProcessDestoryListenerByCrash(Object source, ElapsedEventArgs e)
        {
            try
            {
                String[][] files = KFileTools.getDirList(GetWriteLogWorkHome(),true,false);

                // RedoByOnCacheFiles is reached only here, when the work home has no
                // subdirectories at all.
                if(files==null||files.Length==0)
                {
                    RedoByOnCacheFiles();
                    return;
                }

                for (int i = 0; i < files.Length; i ++)
                {
                    String pid = files[i][0];

                    //忽略已经Redo的进程
                    if(IsRedoWriteLog(pid)) continue;


                    // _process stays null when GetProcessById throws because no process has this
                    // id, and the code below reads that as "exited".
                    int processId = KStringTools.toInt(pid);

                    Process _process = null;
                    try
                    {
                        _process = Process.GetProcessById(processId);
                    }
                    catch (Exception)
                    {
                        
                    }

                    // A directory whose log was written in the last 5 seconds is left alone on
                    // this pass.
                    if (checkWritelogTimeout(pid, 5))// 超时时间跳过
                    {


                        String pname = DokanProcess.GetProcessName(processId);

                        // These processes are not waited on to exit. Their log is replayed after
                        // 30 idle seconds, and their next operation starts a new directory.
                        if(DokanProcess.IsWindowsExplorer(processId) || DokanProcess.IsBrateVio(pname) || DokanProcess.IsWebbrowser(processId))
                        {
                            //检查多文档锁合体
                            if (checkWritelogTimeout(processId + "", 30))
                            {
                                //处理
                                KLogs.info("[写操作恢复] 常驻进程日志恢复处理开始 " + processId + "[" + pname + "]");
                                BeginWritelogRedo(pid);
                                KLogs.info("[写操作恢复] 常驻进程日志恢复处理结束 " + processId + "[" + pname + "]");
                            }
                            continue;
                        }


                        String logname = GetWriteLogProcessName(processId + "");




                        if (_process == null)
                        {



                            // For the one launcher name checked here, replay waits until
                            // DokanProcess.FindCreatedChildProcess returns true for its child;
                            // until then the directory is kept.
                            if (logname.Equals("AcLauncher", StringComparison.CurrentCultureIgnoreCase))
                            {

                                //搜索子进程创建
                                int cpid = 0;
                                if (!DokanProcess.FindCreatedChildProcess("acad", processId, out cpid))
                                {

                                    kinfo("[写操作恢复] 子进程未释放 " + processId + "[" + pname + "] 包含子进程 " + cpid + "[" + KCommonTools.getPidName(cpid) + "]");
                                    continue;
                                }

                                kinfo("[写操作恢复] 子进程释放完毕处理开始 " + pid + "[" + logname + "]");
                                BeginWritelogRedo(pid);
                                kinfo("[写操作恢复] 子进程释放完毕处理结束 " + pid + "[" + logname + "]");


                            }
                            else
                            {
                                //在叫进程退出时需要判断是否锁定文件如果锁定文件将会忽略日志恢复操作
                                //交由锁定文件记录进入后续驱动重启时恢复处理


                                String[] _msgs = GetWriteLogLockFiles(pid);
                                // An exited process with exactly one locked file keeps its log
                                // while that file is still in use, so the file is picked up on a
                                // later pass. With zero or several entries, replay goes ahead
                                // directly.
                                if(_msgs != null && _msgs.Length == 1)
                                {
                                    bool btip = false;

                                    for (int j = 0; j < _msgs.Length; j++)
                                    {
                                        string localpath = DokanPath.ParseLocalFromSpace(_msgs[j]);


                                        if (FileIsUsed(localpath))

                                        {

                                            kinfo("[写操作恢复] 进程已退出,文件处于使用状态 " + localpath);
                                            btip = true;
                                            break;

                                        }

                                    }

                                    if(btip)continue;
                                }

                                kinfo("[写操作恢复] 进程关闭日志恢复处理开始 " + pid + "[" + logname + "]");
                                BeginWritelogRedo(pid);
                                kinfo("[写操作恢复] 进程关闭日志恢复处理开始 " + pid + "[" + logname + "]");
                            }
                        }
                        else  //进程存活时处理文件是否使用中
                        {

                            // For a live process, each locked space path is checked on its own,
                            // and a path still in use stays in the list. A free path is uploaded
                            // through AsyncUploadFromCacheWithCheckLock only more than 30 seconds
                            // after it was first seen free. Example: first seen free at t, it is
                            // skipped at t+5000 and at t+30000, and uploaded at t+35000.
                            String[] msgs = GetWriteLogLockFiles(pid);

                            List<String> locks = new List<String>();

                            bool isupdate = false;

                            if (msgs != null && msgs.Length > 0)
                            {

                                for (int j = 0; j < msgs.Length; j++)
                                {
                                    string localpath = DokanPath.ParseLocalFromSpace(msgs[j]);


                                    //文档存在依赖关系相互影响的情况
                                    if (DokanWritelogDefendOfRevit.isRuning(processId))
                                    {
                                        // When DokanWritelogDefendOfRevit.isRuning reports this
                                        // pid, its guard handles the files and every entry is
                                        // skipped.
                                        KLogs.info("[写操作恢复] Revit由守卫处理");
                                        continue;
                                    }

                                    if (FileIsUsed(localpath))
                                    {

                                        kinfo("[写操作恢复] 进程未退出,文件处于使用状态 " + localpath);
                                        locks.Add(msgs[j]);
                                        continue;
                                    }

                                    if (!LockFileTimes.ContainsKey(localpath))
                                    {
                                        LockFileTimes[localpath] = KTimeTools.GetUnixTime();
                                        kinfo("[写操作恢复] 单进程多文档检测忽略第一次跳过 " + localpath);
                                        continue;
                                    }
                                    if (KTimeTools.GetUnixTime() - LockFileTimes[localpath] <= 30 * 1000)
                                    {
                                        kinfo("[写操作恢复] 单进程多文档检测时间过短,本次跳过 " + localpath);
                                        continue;
                                    }

                                    LockFileTimes.Remove(localpath);

                                    // Uploads the cache copy of the path, with the space path
                                    // taken from the lock entry.
                                    string cachepath = DokanPath.PickCachePath(localpath);

                                    KLogs.info("[写操作恢复] 单进程多文档释放 ", processId, pname, cachepath, msgs[j]);
                                    AsyncUploadFromCacheWithCheckLock(processId, cachepath, msgs[j], true, DokanProcess.GetProcessName(processId));


                                    isupdate = true;

                                }
                            }

                            // The lock file is rewritten only when some path was released, and it
                            // then keeps only the entries found in use on this pass. An empty list
                            // deletes the lock file.
                            if (isupdate)
                            {
                                KLogs.info("[写操作恢复] 单进程多文档重置文件锁信息 ", processId, pname, KJsonTools.ObjectToJson(locks));
                                RestWriteLogLockFiles(processId + "", locks.ToArray());
                            }
                            locks.Clear();
                            locks = null;
                        }
                    }
                }
                


            }
            catch (Exception e1)
            {
                KLogs.error(e1);
            }

            
        }

        /// <summary>
        /// 
        /// 查找路径大小写一致的节点
        /// 未找到相同路径返回原文本
        /// 
        /// </summary>
        /// <param name="localfile"></param>
        /// <returns></returns>
        public static string parseFsName(string localpath)
        {
            // Returns the path with the file name spelled as the directory listing reports it,
            // found by a top-level search that uses the name as the pattern. A missing file
            // returns the input unchanged.
            FileInfo f = new FileInfo(localpath);

            if (f.Exists)
            {
                return KFileTools.parseDriverPath(f.Directory.GetFiles(f.Name, SearchOption.TopDirectoryOnly)[0].FullName);
            }
            return localpath;
        }

        /// <summary>
        /// 判断本地文件是否为等待上传状态
        /// </summary>
        /// <param name="localfile"></param>
        /// <returns></returns>
        public static bool IsOnlyLocalCache(string localfile)
        {
            // Keys are normalized with parseDriverPath both here and in setFileWaitUpload.
            return FileOnlyLocal.ContainsKey(KFileTools.parseDriverPath(localfile));
        }

        /// <summary>
        /// 设置文件等待状态
        /// </summary>
        /// <param name="localfile"></param>
        public static void setFileWaitUpload(string localfile, bool flag)
        {
            // true adds the normalized path to the waiting set and false removes it. The
            // dictionary is not locked.
            if (flag)
            {
                KLogs.info("ICON Waiting Set = " + localfile);
                FileOnlyLocal[KFileTools.parseDriverPath(localfile)] = "1";
            }else
            {
                KLogs.info("ICON Waiting Remove = " + localfile);
                FileOnlyLocal.Remove(KFileTools.parseDriverPath(localfile));
            } 
        }

        /// <summary>
        /// 文件发现激活
        /// </summary>
        /// <param name="cachepath"></param>
        public static void DiscoverLocalCacheFile(string cachepath)
        {
            // Admits a cache file to the upload queue unless it is already queued, hidden, or
            // named like a temp file per DokanProcess.isOfficeTemp, and marks it as waiting. The
            // check and the insert share one lock, so two callers cannot queue the same path
            // twice.
            lock (OnlyLocalCacheFiles)
            {
            if (OnlyLocalCacheFiles.ContainsKey(cachepath))
            {
                kinfo("[发现本地文件][队列中已存在] " + cachepath);
                return;
            }

            if (KFileTools.isHidden(cachepath))
            {
                kinfo("[发现本地文件][跳过隐藏文件] " + cachepath);
                return;
            }
            if (DokanProcess.isOfficeTemp(KFileTools.getName(cachepath)))
            {
                kinfo("[发现本地文件][跳过临时文件] " + cachepath);
                return;
            }

            OnlyLocalCacheFiles[cachepath] = "1";

            //标记此为刚刚加入上传中
            setFileWaitUpload(cachepath, true);

            kinfo("[发现本地文件][加入上传队列] " + cachepath);
            }

        }

        //写操作上传前清理此队列
        public static void CleanLocalCacheFile(string cachepath)
        {
            // Called by replay for every logged path, so a file uploaded through the write log is
            // not uploaded again from the queue.
            lock (OnlyLocalCacheFiles)
            {
            if (OnlyLocalCacheFiles.ContainsKey(cachepath))
            {
                OnlyLocalCacheFiles.Remove(cachepath);
            }
            }
        }

        /// <summary>
        /// Empties the discovered-cache queue in two phases. Under the lock, each entry is
        /// classified, and missing files and temp files are dropped. Files still locked for writing
        /// stay for a later pass, and the rest are collected. The collected files are then uploaded
        /// outside the lock through AsyncUploadFromCacheWithCheckLock with pid -1, each removed
        /// afterwards, so the lock is not held during uploads.
        /// </summary>
        private static void RedoByOnCacheFiles()
        {
            List<String> removes = new List<string>();

            List<String> deletes = new List<string>();

            lock (OnlyLocalCacheFiles)
            {
            foreach (KeyValuePair<String, String> kv in OnlyLocalCacheFiles)
            {
                string cachepath = kv.Key;

                // For an existing file, IsTempPath is called with a name that matches none of its
                // process rules, so only the hidden and system attributes decide.
                if (KFileTools.isFile(cachepath))
                {
                    //处理文件是否被使用中 等待后重新上传
                    if (IsTempPath(cachepath, "kabalacache"))
                    {
                        deletes.Add(cachepath);
                        continue;
                    }

                    if (KFileTools.isLocked(cachepath, true))
                    {
                        continue;
                    }
                    removes.Add(cachepath);

                }
                else
                {
                    deletes.Add(cachepath);
                }
            }

            // Removal happens after the foreach because changing a Dictionary while enumerating it
            // throws.
            foreach (String cachepath in deletes)
            {
                OnlyLocalCacheFiles.Remove(cachepath);
            }
            }

            foreach (String cachepath in removes)
            {
                string spacepath = DokanPath.ParseSpaceFromLocal(cachepath);

                AsyncUploadFromCacheWithCheckLock(-1, cachepath, spacepath, true, "");
                kinfo("[缓存文件上传] [kabalacache] 文件路径 "+ cachepath, spacepath);

                lock (OnlyLocalCacheFiles)
                {
                    OnlyLocalCacheFiles.Remove(cachepath);
                }

            }
            
        }

        /// <summary>
        /// 进程在进程启动之前进行,不补发切换流程
        /// 
        /// 如果程序未启动正常写操作日志应该能追上
        /// 
        /// 如果在程序启动之前写操作记录未残留则高度重复上传,导致数据紊乱
        /// 
        /// 进程记录上传新增进程归属概念
        /// </summary>
        private static void RedoByOnStartup()
        {
           
            // Runs once at startup over all log directories. A bare pid whose process is alive
            // with the name and start time recorded in its pid file keeps listening. Otherwise the
            // id was reused or the process is gone, and the log is replayed. Replay-named
            // directories left from a replay that did not finish are replayed again. Each
            // directory has its own try, so one failure does not stop the rest.
            String[][] files = KFileTools.getDirList(GetWriteLogWorkHome(), true, false);
            if (files == null || files.Length == 0) return;

            for (int i = 0; i < files.Length; i ++)
            {
                String pid = files[i][0];
                try
                {
                    if (!IsRedoWriteLog(pid))
                    {
                        int p = KStringTools.toInt(pid);

                        Process _process = null;
                        try
                        {
                            _process = Process.GetProcessById(p);//可能不存在获取失败

                            //记录进程排查
                            if (_process != null)
                            {
                                // When the process exists, every running process id and name is
                                // written to the log.
                                Process[] _csprocess = Process.GetProcesses();
                                for (int c = 0; c < _csprocess.Length; c++)
                                {
                                    kinfo("[写操作恢复] [" + _csprocess[c].Id.ToString() + "] " + _csprocess[c].ProcessName);
                                }
                            }

                        }
                        catch (Exception e1)
                        {
                            if (e1 != null) {
                                kinfo("[写操作恢复] 进程不存在 " + p.ToString());
                            }
                            
                        }


                        //如果进程存活 判断时间是否与上次时间一致
                        //进程开始时间一致 进程名称一致 则还是本次监听,否则为新进程启动开始监听
                        if (_process != null)
                        {
                            // The start time is converted the same way as when the pid file was
                            // written, so a reused pid with a different start time fails the
                            // match.
                            long starttime = GetWriteLogProcessStartTime(pid);
                            if (KStringTools.eq(GetWriteLogProcessName(pid), _process.ProcessName)
                                && KTimeTools.ConvertDateTimeToUnix(_process.StartTime) == starttime)
                            {

                                // With the pid marked enabled, AppendWriteLog will not rewrite the
                                // pid file, and it opens the append stream on the pid's next
                                // operation if none is open.
                                if (!WriteLogEnabled.ContainsKey(p))
                                {
                                    WriteLogEnabled.Add(p, true);
                                }

                                if (!WriteLogEnabled.ContainsKey(p))
                                {
                                    WriteLogStreams.Add(p, new FileStream(GetProcessWriteLogFile(pid, true), FileMode.Append));
                                }


                                kinfo("[写操作恢复] 进程存活 继续加入队列 " + pid, _process.ProcessName, _process.Responding, _process.HasExited);


                                continue;
                            }
                        }

                        kinfo("[写操作恢复] 原始处理开始 " + pid);
                        BeginWritelogRedo(pid);
                        kinfo("[写操作恢复] 原始处理结束 " + pid);

                    }
                    else
                    {

                        KGlobal.kinfo(KGlobal.writelogs, "[写操作恢复] 回放重启开始 " + pid);
                        BeginWritelogRedo(pid);
                        KGlobal.kinfo(KGlobal.writelogs, "[写操作恢复] 回放重启结束 " + pid);
                    }
                }
                catch (Exception e)
                {
                    kerror(e, pid);
                }
            }
            
        }


        public static void Init()
        {
            // Starts one background thread that never returns. It replays leftovers from the
            // previous run once, then every 5 seconds runs the guard replays, the directory check,
            // the locked-file retry, the I/O cache cleanup and the memory check. Each group has
            // its own try, so an exception does not stop the loop or the later groups. Within the
            // first group, an exception skips that group's remaining calls for the round.
            Thread thread = new Thread(new ThreadStart(delegate ()
            {
                try
                {
                    RedoByOnStartup();
                }
                catch (Exception e)
                {
                    KLogs.error(e);
                }

                while (true)
                {
                    try
                    {
                        Thread.Sleep(5 * 1000);
                    }
                    catch (Exception e)
                    {
                        KLogs.error(e);
                    }
                    
                    try
                    {
                        DokanWritelogDefendOfRevit.RedoByOnDefendlogs();
                        DokanWritelogDefendOfDwg.RedoByOnDefendlogs();
                        DokanWritelogDefendOfOffice.RedoByOnDefendlogs();

                        RegistWriteProcessDestoryListenerByCrash(null, null);

                        
                        reuploadLockedFiles();
                    }
                    catch (Exception e)
                    {
                        kerror(e);
                    }

                    try
                    {
                        DokanNetStreamHelper.CleanIOCache();
                    }
                    catch (Exception e)
                    {
                        kerror(e);
                    }

                    try
                    {
                        DokanWritelog.cleanupMemory();
                    }
                    catch (Exception e)
                    {
                        kerror(e);
                    }
                    
                }
            }));
            // A background thread does not keep the application alive when it exits.
            thread.IsBackground = true;
            thread.Start();
            


        }

        /// <summary>
        /// 检查文件依赖进程是否已经全部退出
        /// </summary>
        /// <param name="localpath"></param>
        /// <param name="processIdOrRedonames"></param>
        /// <returns></returns>
        public static bool DependProcessIsAllRelease(String localpath, String[] processIdOrRedonames)
        {
            
            try
            {
                // Decides whether a file listed by several log directories is free to upload. No
                // list, or a single entry, gives true. Otherwise each entry is looked up with
                // KCommonTools.getPidName, and only entries with a non-empty name are counted; the
                // result is true when at most one remains. Example: ["4120", "5300.987"] with only
                // 4120 running gives one name and true. An exception gives false, which keeps the
                // file waiting.
                if (processIdOrRedonames == null || processIdOrRedonames.Length <= 1) return true;
                List<String> names = new List<string>();
                for (int i = 0; i < processIdOrRedonames.Length; i++)
                {
                    string processId = processIdOrRedonames[i];
                    // A replay name "<pid>.<time>" is cut back to its pid. A name whose first dot
                    // is at position 0 is left as it is.
                    if(processId.IndexOf(".")>0)processId = processId.Substring(0, processId.IndexOf("."));

                    string pname = KCommonTools.getPidName(KStringTools.toInt(processId));
                    kinfo("[" + processIdOrRedonames[i] + "][" + pname + "] 文件锁定进程 " + localpath);
                    if (pname != null && pname.Length > 0)
                    {
                        names.Add(pname);
                    }
                    

                }
                if (names.Count <= 1) return true;
                return false;
            }catch(Exception e)
            {
                KLogs.error(e);
            }

            return false;
        }

        /// <summary>
        /// 上传前检查是否已被其他软件使用中
        /// </summary>
        /// <param name="localpath"></param>
        /// <param name="spacepath"></param>
        /// <returns></returns>
        public static bool AsyncUploadFromCacheWithCheckLock(int processId, String localpath, String spacepath, bool onDesk, String processName)
        {

            // Uploads now or defers. Dependent directories are those whose lock list names this
            // space path. The file is uploaded at once only when FileIsUsed is false and no
            // directory lists it; the method then clears any locked_files record and returns
            // false. Otherwise a record is stored under the local path and true is returned,
            // meaning reuploadLockedFiles will handle the upload.
            List<String> dependprocess = FindLockFileProcess(spacepath);
            kinfo("[" + processId.ToString() + "] 上传前冲突检查 " + localpath,KJsonTools.ObjectToJson(dependprocess));
            if (!FileIsUsed(localpath))
            {

                //之前加入锁定文件但是现在没有锁定但是文件占用没释放的问题
                if (dependprocess == null || dependprocess.Count < 1)
                {
                    //此处过掉固化文件
                    string conflictpath = DokanIO.GetConfirmFileAndClean(localpath, spacepath);
                    // DokanIO.GetConfirmFileAndClean may return another local file to upload
                    // instead. The space path then keeps its folder and takes that file's name;
                    // for example, /d/a.txt with a returned file named a(1).txt becomes
                    // /d/a(1).txt.
                    if(conflictpath != null && conflictpath.Length > 0)
                    {
                        //从名称优先上传新改状态的文件
                        localpath = conflictpath;
                        spacepath = KFileTools.getParentPath(spacepath) + "/" + KFileTools.getName(conflictpath);

                        kinfo("["+ processId.ToString() + "] 从冲突上传 " + localpath, spacepath);
                    }

                    DokanIO.AsyncUploadFromCache(processId, localpath, spacepath, onDesk);
                    KLeveldb.del("locked_files", localpath);
                    
                    return false;
                }

            }

            // The record holds what reuploadLockedFiles needs: both paths, the record time in
            // milliseconds for the 60-second wait, the pid, process name and onDesk, and the
            // dependent directory names as a JSON array when there are any. A later call for the
            // same local path replaces the record and restarts the wait.
            Dictionary<String, Object> data = new Dictionary<string, object>();

            data.Add("localpath", localpath);
            data.Add("spacepath", spacepath);
            data.Add("time", KTimeTools.GetUnixTime());
            data.Add("processId", processId);


            if (dependprocess != null && dependprocess.Count > 0)
            {
                data.Add("dependProcess", KJsonTools.Array2Json(dependprocess.ToArray()));
            }

            data.Add("processName", processName);
            data.Add("onDesk", onDesk);

            KLeveldb.set("locked_files", localpath, KJsonTools.Map2Json(data));
            //记录文件已锁定


            kinfo("向记录中添加锁定信息", localpath, spacepath, processId,processName);
            return true;
        }

        /// <summary>
        /// 上一次驱动运行锁定的文件未完成上传,驱动启动时检测一分钟的等待,未检查是否存活进程
        /// </summary>
        private static void reuploadLockedFiles()
        {
            // Retries every parked upload on each loop pass. A record is skipped while its file is
            // in use, or while DependProcessIsAllRelease reports more than one dependent process
            // alive. Otherwise it is uploaded once at least 60000 ms have passed since it was
            // recorded. Example: recorded at t and free at t+20000, it waits, and it is uploaded
            // on the first pass at or after t+60000. Uploaded keys are collected and deleted after
            // the loop.
            kinfo("锁定文件恢复上传任务开始");

            List<String> removes = new List<String>();
            foreach (KeyValuePair<string, string> kv in KLeveldb.alldatas("locked_files"))
            {
                String localpath = kv.Key;

                Dictionary<String, Object> data = KJsonTools.Json2Map(kv.Value);

                String spacepath = data["spacepath"] + "";
                // Values come back from JSON, so Convert is used rather than casts. A record
                // missing any of these keys throws, which ends this pass and is caught by the Init
                // loop.
                int processId = Convert.ToInt32(data["processId"]);

                bool onDesk = Convert.ToBoolean(data["onDesk"]);
                Int64 localtime = Convert.ToInt64(data["time"]);
                
                if (FileIsUsed(localpath))
                {
                    kinfo("文件锁定占用中 " + localpath);
                    continue;
                }


                if (data.ContainsKey("dependProcess"))
                {
                    String[] processIdOrRedonames = KJsonTools.Json2Array(data["dependProcess"]+"");
                    if (!DependProcessIsAllRelease(localpath, processIdOrRedonames))
                    {
                        kinfo("文件锁定依赖进程未完全释放 " + localpath, data["dependProcess"]);
                        continue;
                    }
                }

                long now = KTimeTools.GetUnixTime();
                if (now - localtime >= 60000)
                {

                    //此处过掉固化文件
                    string conflictpath = DokanIO.GetConfirmFileAndClean(localpath, spacepath);
                    // Same conflict-file substitution as in AsyncUploadFromCacheWithCheckLock.
                    if (conflictpath != null && conflictpath.Length > 0)
                    {
                        //从名称优先上传新改状态的文件
                        localpath = conflictpath;
                        spacepath = KFileTools.getParentPath(spacepath) + "/" + KFileTools.getName(conflictpath);

                        kinfo("[锁定记录][" + processId.ToString() + "] 从冲突上传 " + localpath, spacepath);
                    }

                    DokanIO.AsyncUploadFromCache(processId, localpath, spacepath, onDesk);
                    kinfo("从锁定记录中上传文件", localpath, kv.Value);
                    removes.Add(kv.Key);
                }
            }

            if (removes != null && removes.Count > 0)
            {
                foreach (String rm in removes)
                {
                    KLeveldb.del("locked_files", rm);
                }
            }

            kinfo("锁定文件恢复上传任务结束");
        }



        /// <summary>
        /// Time of the last forced collection in milliseconds. The starting value of 0 lets the
        /// first check run at once.
        /// </summary>
        private static long lastGCTime = 0;

        public static void cleanupMemory()
        {
            // Forces a garbage collection when this process's private memory exceeds
            // KParam.triggerMemoryCleanSize; a size of 0 or less turns the check off. lastGCTime
            // is set only when a collection runs, so after one the check pauses for 3 minutes,
            // while below the threshold it runs on every loop pass. Example: with a 500 MB
            // threshold and 600 MB used, GC.Collect runs and the next 180000 ms are skipped.
            if (KParam.triggerMemoryCleanSize <= 0)
            {
                return;
            }

            if (KTimeTools.GetUnixTime() - lastGCTime <= 3 * 60 * 1000)//3分钟检查一次
            {
                return;
            }

            using (System.Diagnostics.Process process = System.Diagnostics.Process.GetCurrentProcess())
            {
                long usedmem = process.PrivateMemorySize64;

                if (usedmem > KParam.triggerMemoryCleanSize)
                {
                    GC.Collect();

                    KLogs.info("内存清理 " + KStringTools.formatSize(usedmem));
                    lastGCTime = KTimeTools.GetUnixTime();
                }

            }

        }

        public static bool IsTempPath(String localpath, String processName)
        {
            // Classifies a file as temporary and not to be uploaded. Hidden or system files are
            // temporary for any process. Beyond that, rules follow the process name, matched with
            // and without .exe. For the editor groups, a file with no extension or a tmp extension
            // is temporary. A third group adds bak, dwl and dwl2, and a fourth adds those plus
            // rws, dat and slog. The two browser names treat only crdownload as temporary. Any
            // other name uses the attribute check alone.
            String name = KFileTools.getName(localpath);


            String ext = KFileTools.getFileExt(name);

            if (KFileTools.isHidden(localpath) || KFileTools.isSystem(localpath)) return true;


            if (KStringTools.eq(processName, "excel") || KStringTools.eq(processName, "excel.exe")
                  || KStringTools.eq(processName, "et") || KStringTools.eq(processName, "et.exe")
                )
            {
                // The first group also treats names starting with "~" as temporary. For it,
                // "~a.csv" and "a" with no extension are temporary, but "a.csv" is not.
                if ((ext == null || ext.Length == 0) || KStringTools.eq(ext, "tmp") || name.StartsWith("~"))
                {
                    return true;
                }
            }
            else if (KStringTools.eq(processName, "winword") || KStringTools.eq(processName, "winword.exe")
                  || KStringTools.eq(processName, "wps") || KStringTools.eq(processName, "wps.exe")
                )
            {
                if ((ext == null || ext.Length == 0) || KStringTools.eq(ext, "tmp"))
                {
                    return true;
                }
            }
            else if (KStringTools.eq(processName, "POWERPNT") || KStringTools.eq(processName, "POWERPNT.exe"))
            {
                if ((ext == null || ext.Length == 0) || KStringTools.eq(ext, "tmp"))
                {
                    return true;
                }
            }
            else if (KStringTools.eq(processName, "acad") || KStringTools.eq(processName, "acad.exe")
                 || KStringTools.eq(processName, "zwcad") || KStringTools.eq(processName, "zwcad.exe")
                 || KStringTools.eq(processName, "tgstart") || KStringTools.eq(processName, "tgstart.exe")
                )
            {
                if ((ext == null || ext.Length == 0) || KStringTools.eq(ext, "tmp")
                    || KStringTools.eq(ext, "bak") || KStringTools.eq(ext, "dwl") || KStringTools.eq(ext, "dwl2")
                    )
                {
                    return true;
                }
            }
            else if (KStringTools.eq(processName, "revit") || KStringTools.eq(processName, "revit.exe"))
            {
                if ((ext == null || ext.Length == 0) || KStringTools.eq(ext, "tmp")
                  || KStringTools.eq(ext, "bak") || KStringTools.eq(ext, "dwl") || KStringTools.eq(ext, "dwl2")
                  || KStringTools.eq(ext, "rws") || KStringTools.eq(ext, "dat") || KStringTools.eq(ext, "slog")
                  )
                {
                    return true;
                }
            }else if (KStringTools.eq(processName, "chrome") || KStringTools.eq(processName, "chrome.exe"))
            {
                if (KStringTools.eq(ext, "crdownload"))
                {
                    return true;
                }
            }else if (KStringTools.eq(processName, "msedge") || KStringTools.eq(processName, "msedge.exe"))
            {
                if (KStringTools.eq(ext, "crdownload"))
                {
                    return true;
                }
            }



            return false;
        }



        #endregion
    }
}
