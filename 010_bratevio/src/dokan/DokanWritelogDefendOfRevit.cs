/*
 * Watches Revit models on the virtual drive, keeps their server lock while Revit has them loaded,
 * and uploads each model once Revit releases it. Models enter the watch list through TryAppendlog
 * (writes to .rvt files) or joinMonitoring (a Revit process opening a .rvt). RedoByOnDefendlogs is
 * then called repeatedly. It asks FileIsLoaded whether the model is loaded, which also locks it on
 * the server the first time it is found, then waits while the file is in use and queues the
 * upload. RvtCentralDetect reads a model's BasicFileInfo stream to tell whether it is a central
 * file, so that such files can be uploaded at once.
 */
using com.zalsalio.kabala.commons;
using kabala.sdk.bean;
using System;
using System.Collections.Generic;
using System.IO.Packaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Text;
using kabala.sdk;

namespace bratevio.dokan
{
    /// <summary>
    /// Revit中心文件编辑守卫
    /// </summary>
    class DokanWritelogDefendOfRevit
    {
        /// <summary>
        /// Key is the normalized virtual-drive path of a .rvt; value is "processid#processname".
        /// Only the first process to register a model is kept.
        /// </summary>
        private static Dictionary<string, string> myWritelogs = new Dictionary<string, string>();
        // dwl file, changed when write
        private static Dictionary<string, string> myWritelocks = new Dictionary<string, string>();
        /// <summary>
        /// Models already seen as loaded, so the shell lookup and the server lock happen once per
        /// registration.
        /// </summary>
        private static Dictionary<string, bool> myRevitLoaded = new Dictionary<string, bool>(); // 是否已经加载
        /// <summary>
        /// 是否Revit程序
        /// </summary>
        /// <returns></returns>
        public static bool isRuning(int processid)
        {
            // The process name has to be exactly "revit" or "revit.exe" as compared by
            // KStringTools.eq. An empty or unknown name gives false.
            string processname = KCommonTools.getPidName(processid);
            return processname != null && processname.Length > 0 && (KStringTools.eq("revit", processname) || KStringTools.eq("revit.exe", processname));
        }
        /// <summary>
        /// 是否已打开
        /// </summary>
        /// <returns></returns>
        public static bool FileIsLoaded(int processid, string localpath)
        {
            string processname = KCommonTools.getPidName(processid);
            if (processname == null || processname.Length == 0)
            {
                return true;
            }
            string virtualpath = DokanPath.ParseVirtualFromLocal(localpath);
            string dokanpath = DokanPath.ParseDokanFromVirtual(virtualpath);
            if (myRevitLoaded.ContainsKey(dokanpath))
            {
                return true;
            }
            // A shell lookup by the model's getPureName decides whether it is loaded. The first
            // hit also locks the model on the server.
            bool loaded = DokanShell.FindFileName(KFileTools.getPureName(localpath));
            if (loaded)
            {
                myRevitLoaded[dokanpath] = true;
                DokanWritelog.kinfo("[RVT守卫] ["+processid + "#"+ processname+"] 发现加载 " + localpath);
                doLockFile(dokanpath);
                return true;
            }
            return false;
        }
        /// <summary>
        /// 非程序过程文件加入守护
        /// </summary>
        public static void joinMonitoring(int processid, string processname, string dokanpath)
        {
            if (!KStringTools.eq(processname, "revit") && !KStringTools.eq(processname, "revit.exe"))
            {
                return;
            }
            String dokanpath_tmp = KFileTools.parsePath(dokanpath);
            if (!KStringTools.eq(KFileTools.getFileExt(dokanpath), "rvt"))
            {
                return;
            }
            // 记录Revit上传
            if ( myWritelogs.ContainsKey(dokanpath_tmp))
            {
                return;
            }
            string processInfo = processid + "#" + processname;
            myWritelogs[dokanpath_tmp] = processInfo;
            myWritelocks[dokanpath_tmp] = "";
            myRevitLoaded.Remove(dokanpath_tmp);
            DokanWritelog.kinfo("[RVT守卫] [" + processid + "#" + processname + "] 打开文件 " + dokanpath_tmp);
        }
        /// <summary>
        /// 守护中心文件
        /// </summary>
        public static void RedoByOnDefendlogs()
        {

            List<string> alldone = new List<string>();
            try
            {
            foreach ( KeyValuePair<string, string> v in myWritelogs)
            {
                var dokannewpath = v.Key;
                string processInfo = v.Value;
                int processid = KStringTools.toInt(processInfo.Split(new char[] { '#' })[0]);
                string localpath = DokanPath.ParseLocalFromDokan(dokannewpath);
                // This call can also take the server lock the first time it sees the model loaded,
                // so locking happens here as a side effect.
                if (!FileIsLoaded(processid, localpath))
                {
                    DokanWritelog.kinfo("[RVT守卫] [" + processInfo + "] 跳过未加载 " + dokannewpath);
                    continue;
                }
                if (DokanWritelog.FileIsUsed(localpath))
                {
                    DokanWritelog.kinfo("[OFFICE守卫]  RVT文件使用中 " + localpath);
                    continue;
                }
                localpath = DokanWritelog.parseFsName(  localpath);

                string spacepath = DokanPath.ParseSpaceFromLocal(localpath);
                // A non-empty result is a conflict copy. It is uploaded instead, under its own
                // name in the model's server folder.
                string picture = DokanIO.GetConfirmFileAndClean(localpath, spacepath);
                if (picture != null && picture.Length > 0)
                {
                    localpath = picture;
                    spacepath = KFileTools.getParentPath(spacepath) + "/" + KFileTools.getName(picture);
                    DokanWritelog.kinfo("[RVT守卫]  处理文件冲突 " + localpath);
                }
                DokanWritelog.AsyncUploadFromCacheWithCheckLock(processid, localpath, spacepath, true, DokanProcess.GetProcessName(processid));
                alldone.Add(dokannewpath);
                DokanWritelog.kinfo("[RVT守卫] [" + processInfo + "] 处理文件 " + dokannewpath);
            }
            }
            finally
            {
            // Uploaded models are dropped from all three maps, also when a later model throws.
            foreach (var v in alldone)
            {
                myWritelocks.Remove(v);
                myWritelogs.Remove(v);
                myRevitLoaded.Remove(v);
            }
            }
            alldone.Clear();
            alldone = null;
        }
        /// <summary>
        /// 锁定文件
        /// </summary>
        private static void doLockFile(string dokanpath)
        {
            string localpath = DokanPath.ParseLocalFromDokan(dokanpath);
            string spacepath = DokanPath.ParseSpaceFromLocal(DokanWritelog.parseFsName(localpath));
            try
            {
                Spacenode outnode = null;
                DokanFile.LockStatus lockstatus = DokanFile.GetLockStatus(spacepath, out outnode);
                if (lockstatus == DokanFile.LockStatus.Othrer)
                {
                    string user = KabalaApis.getUidName(outnode.lockuser);
                    string time = KabalaSession.formatShowTime(outnode.locktime);
                    var format_error = commons.KLanguage.getValue("k.1032");
                    var info = string.Format(format_error, user, time);
                    Tray.ShowErrorInfo(KFileTools.getName(spacepath), user + "(" + time + ") 锁定中暂时无法编辑,待用户解锁后可保存.");
                } else if (lockstatus != DokanFile.LockStatus.Self)
                {
                    if (outnode != null)
                    {
                        DokanFile.LockFile(spacepath, true);
                    }
                }
                // else 自己已经锁定
            }
            catch (Exception ex)
            {
                DokanWritelog.kerror(ex, "Revit 守卫锁定失败", dokanpath);
            }
            // Set even when the lock was refused or failed, so the entry does not go back to the
            // unlocked state.
            myWritelocks[dokanpath] = "Locked";
        }
        /// <summary>
        /// Revit写保护
        /// </summary>
        public static void TryAppendlog(int processid, DokanWritelog.WriteType writeType, string dokanpath, string dokannewpath)
        {
            if (DokanProcess.IsWindowsExplorer(processid) || DokanProcess.IsWindowsCMD(processid))
            {
                return;
            }
            if (writeType.Equals(DokanWritelog.WriteType.WriteFile))
            {
                String dokanpath_tmp =  KFileTools.parsePath(dokanpath);
                if ( KStringTools.eq(KFileTools.getFileExt(dokanpath), "rvt") && !myWritelogs.ContainsKey(dokanpath_tmp))
                {
                    string processInfo = processid + "#" + DokanProcess.GetProcessName(processid);

                      myWritelogs[dokanpath_tmp] = processInfo;
                        myWritelocks[dokanpath_tmp] = "";
                    DokanWritelog.kinfo("[RVT守卫] [" + DokanProcess.GetProcessName(processid) +"] 新增文件 " + dokanpath_tmp + " " + writeType.ToString());
                }
            }
        }
        // residenttools 
        public static bool DetectIsCentralFile(string localpath)
        {
            return RvtCentralDetect.detect(localpath);
        }
        /// <summary>
        /// Queues an upload and shows a success message only when the local model is a central
        /// file. Other models are left alone.
        /// </summary>
        public static void FastUploadCentalFile(int processid, string localpath, string spacepath)
        {
            if ( RvtCentralDetect.detect(localpath) )
            {
                DokanWritelog.kinfo("[RVT守卫] [" + DokanProcess.GetProcessName(processid) + "] 中心文件 " + localpath);
                DokanWritelog.AsyncUploadFromCacheWithCheckLock(processid, localpath, spacepath, true, DokanProcess.GetProcessName(processid));
                Tray.ShowSuccessInfoIgnoreTime(KFileTools.getName(spacepath), commons.KLanguage.getValue("k.1051"));
            }

        }
    }

    /// <summary>
    /// 检测RVT中心文件
    /// </summary>
    class RvtCentralDetect
    {
        /// <summary>
        /// Win32 call that returns 0 (S_OK) when the file is a compound-document structured
        /// storage.
        /// </summary>
        [DllImport("ole32.dll", CharSet = CharSet.Unicode)]
        static extern int StgIsStorageFile([MarshalAs(UnmanagedType.LPWStr)]string pwcsName);

        /// <summary>
        /// Decides whether a model is a central file. The file must be a structured storage with a
        /// non-empty BasicFileInfo stream. That stream is decoded as big-endian UTF-16, cut at NUL
        /// characters and then at line breaks, and each piece is searched for "sharing: Central".
        /// </summary>
        public static bool detect(String localfile)
        {
            if (!IsFileStucturedStorage(localfile))
                return false;

            byte[] buffer = GetRawBasicFileInfo(localfile);
            if (buffer == null || buffer.Length == 0) return false;

            string[] parts = Encoding.BigEndianUnicode.GetString(buffer).Split(new string[] { "\0" }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < parts.Length; i++)
            {
                var infos = parts[i].Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                if ( infos == null || infos.Length == 0)
                {
                    // The test is IndexOf > 0, so a match only counts when some text comes before
                    // it in the same piece.
                    if (parts[i].IndexOf("sharing: Central") > 0)
                    {
                        return true;
                    }
                }else
                {
                    for (int j = 0; j < infos.Length; j++)
                    {
                        if (infos[j].IndexOf("sharing: Central") > 0)
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Calls a member of the internal StorageRoot type in the assembly that defines
        /// StorageInfo, through reflection. With a null target it calls a static member such as
        /// Open; with a storage object it calls an instance member such as Close.
        /// </summary>
        private static object InvokeStorageRootMethod(StorageInfo storageRoot, string methodName, params object[] methodArgs)
        {
            return typeof(StorageInfo).Assembly.GetType("System.IO.Packaging.StorageRoot", true, false).InvokeMember(methodName, BindingFlags.InvokeMethod | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static, null, storageRoot, methodArgs);
        }

        private static byte[] GetRawBasicFileInfo(string revitpath)
        {
            StorageInfo storageRoot = null;
            Stream stream = null;
            try
            {
                // The storage is opened read-only while still letting other readers share the
                // file, so a model that is open in Revit can still be checked.
                storageRoot = (StorageInfo)InvokeStorageRootMethod(null, "Open", new object[] { revitpath, FileMode.Open, FileAccess.Read, FileShare.Read });
                if (!storageRoot.StreamExists("BasicFileInfo"))
                    return null;
                stream = storageRoot.GetStreamInfo("BasicFileInfo").GetStream();
                // The buffer is as long as the stream and is filled with one Read call. A missing
                // stream or any exception gives null.
                byte[] buffer = new byte[(int)stream.Length];
                if (stream.Read(buffer, 0, buffer.Length) != -1)
                    return buffer;
                else
                    return null;
            }
            catch (Exception ex)
            {
                KLogs.error(ex);
                return null;
            }
            finally
            {
                // The stream and then the storage are closed on every path, including the early
                // return when the stream is missing.
                if (stream != null) stream.Close();
                if (storageRoot != null) InvokeStorageRootMethod(storageRoot, "Close");
            }
        }

        // Util
        private static bool IsFileStucturedStorage(string fileName)
        {
            // StgIsStorageFile returns S_OK (0) only for a structured storage file. Any other
            // result counts as not one; the call is Windows-only: where it fails it is logged
            // and the file counts as not one.
            try
            {
                return StgIsStorageFile(fileName) == 0;
            }
            catch (Exception ex)
            {
                KLogs.error(ex, fileName);
                return false;
            }
        }
    }
}
