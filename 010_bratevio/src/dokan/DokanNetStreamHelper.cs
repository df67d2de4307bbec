/*
 * Decides, before a cloud-drive file is read, whether the local copy is still current. It keeps
 * per-process, per-path results in static dictionaries keyed by spacepath + "_" + pid.
 * BeforeReadStreamClean first skips files that need no check. It then looks up the cloud node
 * through GetStreamSpacenode, which can cache the node with a deadline. It classifies the local or
 * swap copy as a CACHESTREAM value, and when the copy matches an older cloud version it deletes
 * the local file to the recycle bin. CleanIOCache() drops entries for processes that no longer
 * run, and OnReadStreamError drops one classification so the next read checks again.
 */
using com.zalsalio.kabala.commons;
using kabala.sdk;
using kabala.sdk.bean;
using bratevio.driversystem.hook;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Management;
using System.Windows.Forms;

namespace bratevio.dokan
{
    /// <summary>
    /// FileStream的缓存帮助类
    /// </summary>
    class DokanNetStreamHelper
    {

        /// <summary>
        /// 1. 保存访问IO缓存区所有的进程
        ///     清理已不存在的进程
        /// 2. 保存的进程必须大于4
        /// </summary>
        private static Dictionary<int, int> IOProcess = new Dictionary<int, int>();

        /// <summary>
        /// 缓存不同的进程查询的结果值
        /// </summary>
        private static Dictionary<string, CACHESTREAM> IOCaches = new Dictionary<string, CACHESTREAM>();

        /// <summary>
        /// 根据进程+路径缓存文件流ID信息
        /// </summary>
        private static Dictionary<string, Spacenode> IOSpacenodes = new Dictionary<string, Spacenode>();

        /// <summary>
        /// 根据进程+路径根据保存时间
        /// </summary>
        private static Dictionary<string, long> IOSpacenodeTimeout = new Dictionary<string, long>();

        /// <summary>
        /// 清理已不存在的进程的缓存
        /// </summary>
        public static void CleanIOCache()
        {
            try
            {
                // Dead pids are collected first and removed after the loop, because removing from
                // IOProcess while enumerating it would throw InvalidOperationException.
                List<int> removes = new List<int>();
                foreach (KeyValuePair<int, int> ps in IOProcess)
                {
                    try
                    {
                        // Process.GetProcessById throws when no process with that id is running.
                        // The catch below treats any exception as "process gone".
                        Process process = Process.GetProcessById(ps.Key);
                    }
                    catch (Exception ex)
                    {
                        KLogs.error(ex);
                        // Removes that pid's IOSpacenodes and IOCaches entries before the pid
                        // leaves IOProcess.
                        CleanIOCache(ps.Key);
                        removes.Add(ps.Key);
                    }
                }

                foreach (int key in removes)
                {
                    IOProcess.Remove(key);
                }
            }
            catch (Exception ex)
            {
                KLogs.error(ex);
            }
        }

        /// <summary>
        /// 清理IO缓存
        /// </summary>
        /// <param name="pid"></param>
        public static void CleanIOCache(int pid)
        {
            try
            {
                // The keys are copied into a list so Remove can be called inside the loop. For pid
                // 12, the key "a.dwg_12" matches, while "a.dwg_112" does not, because it ends in
                // "112" and not "_12".
                foreach (string key in new List<string>(IOSpacenodes.Keys))
                {
                    try
                    {
                        if (key.EndsWith("_" + pid.ToString()))
                        {
                            IOSpacenodes.Remove(key);
                        }
                    }
                    catch (Exception ex)
                    {
                        KLogs.error(ex);
                    }
                }

                // Same suffix match as above, applied to the stored classifications.
                foreach (string key in new List<string>(IOCaches.Keys))
                {
                    try
                    {
                        if (key.EndsWith("_" + pid.ToString()))
                        {
                            IOCaches.Remove(key);
                        }
                    }
                    catch (Exception ex)
                    {
                        KLogs.error(ex);
                    }
                }
            }
            catch (Exception ex)
            {
                KLogs.error(ex);
            }
        }


        /// <summary>
        /// 获取云端信息(服务器请求针对进程和路径做缓存)
        /// </summary>
        /// <param name="cacheKey"></param>
        /// <param name="spacepath"></param>
        /// <param name="timeoutSeconds"></param>
        /// <returns></returns>
        public static Spacenode GetStreamSpacenode(string cacheKey, string spacepath, int timeoutSeconds)
        {
            // The cached node is returned only when it has no deadline or the deadline has not
            // passed. Otherwise execution falls through and the node is queried again. A cached
            // null counts as present, so it is also reused.
            if (IOSpacenodes.ContainsKey(cacheKey))
            {

                long cachetimeout = -1;
                if (IOSpacenodeTimeout.ContainsKey(cacheKey))
                {
                    cachetimeout = IOSpacenodeTimeout[cacheKey];
                    if (KTimeTools.GetUnixTime() <= cachetimeout)
                    {
                        return IOSpacenodes[cacheKey];
                    }
                }
                else
                {
                    return IOSpacenodes[cacheKey];
                }
            }
            // An exception from getnode propagates to the caller, and the old entry stays. A
            // timeoutSeconds of 0 or below writes no new deadline.
            IOSpacenodes[cacheKey] = KabalaSpace.getnode(spacepath);
            if ( timeoutSeconds > 0)
            {
                // With a timeout of 10, the deadline is now + 10 × 1000 = now + 10000 in the units
                // GetUnixTime returns.
                IOSpacenodeTimeout[cacheKey] = KTimeTools.GetUnixTime() + (timeoutSeconds * 1000L);
            }
            return IOSpacenodes[cacheKey];
        }


        /// <summary>
        /// 云盘文件系统读流失败的情况下，清理缓存
        /// </summary>
        /// <param name="pid"></param>
        /// <param name="streamid"></param>
        /// <param name="spacepath"></param>
        /// <param name="localpath"></param>
        public static void OnReadStreamError(int pid, string streamid, string spacepath, string localpath)
        {
            // Only the classification is dropped. The cached node and its deadline remain, so the
            // next BeforeReadStreamClean reclassifies but may reuse the node.
            IOCaches.Remove(spacepath + "_" + pid);

            KGlobal.kinfo(KGlobal.streamlogs, "[" + streamid + "] OnReadStreamError Clean");
        }

        /// <summary>
        /// 进程白名单过滤文件类型
        /// </summary>
        /// <param name="pid"></param>
        /// <param name="streamid"></param>
        /// <param name="spacepath"></param>
        /// <param name="localpath"></param>
        /// <returns></returns>
        public static bool whitelistOfProcessFileTypes(int pid, string streamid, string spacepath, string localpath)
        {
            // Returning true means the caller skips the cloud check. PIDs 4 and below (Windows'
            // Idle and System processes) always skip it.
            if (pid <= 4)
            {
                return true;
            }
            string processName = DokanProcess.GetProcessName(pid);
            string fileSpaceExt = KFileTools.getFileExt(spacepath);
            if (DokanProcess.isOfficeApp(processName))
            {
                // Office apps skip the check for files ending in tmp or temp, or with no
                // extension.
                if (KStringTools.eq("tmp", fileSpaceExt.ToLower()) || KStringTools.eq("temp", fileSpaceExt.ToLower()) || fileSpaceExt.Length == 0)
                {
                    return true;
                }
            }


            // 临时文件(~$*、~*)
            string name = KFileTools.getName(localpath);
            // For "~$report.docx", this checks whether "report.docx" exists in the same folder.
            // Such a name also starts with "~", so when that check fails, the next block tries
            // "$report.docx".
            if (name.StartsWith("~$"))
            {
                string tryName = name.Substring(2);
                if (KFileTools.isFile(KFileTools.getParentPath(localpath) + "/" + tryName))
                {
                    return true;
                }
            }

            // Strips one leading "~", so "~data.xlsx" succeeds when "data.xlsx" exists alongside
            // it.
            if (name.StartsWith("~"))
            {
                string tryName = name.Substring(1);
                if (KFileTools.isFile(KFileTools.getParentPath(localpath) + "/" + tryName))
                {
                    return true;
                }
            }

            //资源管理器的打开时必须返回快速的
            if (DokanProcess.IsWindowsExplorer(pid))
            {
                // Explorer reads are never held up by the cloud query.
                return true;
            }
            return false;
        }
        /// <summary>
        /// Result of DetectCachePolicy. FORCE clears the key's cached entries and rechecks, IGNORE
        /// skips the check, and UNKONW applies normal caching.
        /// </summary>
        enum CACHEPOLICY
        {
            UNKONW = 2,
            IGNORE = 4,
            FORCE = 8,
        }
        enum CACHESTREAM
        {
            /// <summary>
            /// The classifications stored in IOCaches, each written by one branch of
            /// BeforeReadStreamClean.
            /// </summary>
            NEWLOCAL = 2, SWAPLAST = 4, SWAPHIST = 8, SWAPUNKNOW = 16, LOCALLAST = 32, LOCALHIST = 64, LOCALUNKNOW = 128, UNKNOW = 256
        }

        private static void Print(int pid, string streamid, string spacepath, string localpath, string msg)
        {
            KGlobal.kinfo(KGlobal.streamlogs, "[" + KFileTools.getName(localpath) + "][" + streamid + "] [" + (pid) + "] [" + DokanProcess.GetProcessName(pid) + "] " + msg);
        }

        private static CACHEPOLICY DetectCachePolicy(int pid, string spaceppath, string localpath)
        {
            string ext = KFileTools.getFileExt(spaceppath);
            if (KStringTools.eq(ext, "dwg"))
            {
                // Only dwg and rvt extensions get a special policy. Every other extension returns
                // UNKONW.
                return DetectDwgIgnoreClean(pid, spaceppath, localpath);
            }
            else if (KStringTools.eq(ext, "rvt"))
            {
                return DetectRvtIgnoreClean(pid, spaceppath, localpath);
            }
            return CACHEPOLICY.UNKONW;
        }


        private static CACHEPOLICY DetectDwgIgnoreClean(int pid, string spaceppath, string localpath)
        {
            // A dwg whose local file KFileTools.isLocked reports as locked is not rechecked.
            if (KFileTools.isLocked(localpath, true))
            {
                return CACHEPOLICY.IGNORE;
            }
            return CACHEPOLICY.UNKONW;
        }

        private static CACHEPOLICY DetectRvtIgnoreClean(int pid, string spaceppath, string localpath)
        {
            if (DokanWritelogDefendOfRevit.DetectIsCentralFile(localpath))
            {
                // A Revit file that DetectIsCentralFile reports as a central file discards its
                // cached results on every read.
                return CACHEPOLICY.FORCE;
            }
            return CACHEPOLICY.UNKONW;
        }

        /// <summary>
        /// 读取前置命令，保证文件一致性
        /// </summary>
        /// <param name="pid"></param>
        /// <param name="streamid"></param>
        /// <param name="spacepath"></param>
        /// <param name="localpath"></param>
        public static void BeforeReadStreamClean(int pid, string streamid, string spacepath, string localpath)
        {
            // Skipped before any cache work: missing local files, desktop.ini, whitelisted reads
            // and hidden files.
            if (!KFileTools.isFile(localpath))
            {
                return;
            }

            if (KFileTools.getName(spacepath).Equals("desktop.ini"))
            {
                return;
            }

            //白名单进程过滤文件类型
            if (whitelistOfProcessFileTypes(pid, streamid, spacepath, localpath))
            {
                Print(pid, streamid, spacepath, localpath, "whitelistOfProcessFileTypes");
                return;
            }

            if (KFileTools.isHidden(localpath))
            {
                Print(pid, streamid, spacepath, localpath, "isHidden");
                return;
            }

            string cacheKey = spacepath + "_" + pid;
            CACHEPOLICY policy = DetectCachePolicy(pid, spacepath, localpath);
            // FORCE removes all three cached entries for the key, so the IOCaches test below
            // misses and GetStreamSpacenode queries the cloud.
            if (policy == CACHEPOLICY.FORCE)
            {
                IOCaches.Remove(cacheKey);
                IOSpacenodes.Remove(cacheKey);
                IOSpacenodeTimeout.Remove(cacheKey);
            }
            else if (policy == CACHEPOLICY.IGNORE)
            {
                Print(pid, streamid, spacepath, localpath, "Ignore Cache");
                return;
            }

            // A classification with no deadline counts as a permanent hit. One with an unexpired
            // deadline returns silently.
            if (IOCaches.ContainsKey(cacheKey))
            {
                if (!IOSpacenodeTimeout.ContainsKey(cacheKey))
                {
                    Print(pid, streamid, spacepath, localpath, "Hit Cache(" + IOCaches[cacheKey].ToString() + ")");
                    return;
                }
                else
                {
                    long cachetimeout = IOSpacenodeTimeout[cacheKey];
                    if (KTimeTools.GetUnixTime() <= cachetimeout)
                    {
                        return;
                    }
                }
            }

            // Registers the pid so CleanIOCache() can later drop its entries.
            IOProcess[pid] = 1;
            Print(pid, streamid, spacepath, localpath, "BeforeReadStreamClean");
            Spacenode localswapinfo = DokanIO.GetLocalSwapInfo(localpath);
            Spacenode spacenode = null;
            try
            {
                // Processes DokanProcess.isImSoft reports on get a 10-second node deadline. Others
                // pass 0, which sets no new deadline, so a cached node without one is reused.
                if (DokanProcess.isImSoft(DokanProcess.GetProcessName(pid)))
                {
                    Print(pid, streamid, spacepath, localpath, "常驻进程缓存10秒");
                    spacenode = GetStreamSpacenode(cacheKey, spacepath, 10);
                }
                else
                {
                    spacenode = GetStreamSpacenode(cacheKey, spacepath, 0);
                }
            }
            catch (Exception ex)
            {
                // On a query failure nothing is written to IOCaches, so the next read of the same
                // file by this process tries again.
                KGlobal.kerror(KGlobal.streamlogs, ex, "[" + streamid + "] 查询文件流信息异常,直接使用本地缓存");
                return;
            }

            // 云端不存在
            if (spacenode == null)
            {
                // No node in the cloud means the local file is treated as new local content and is
                // not deleted.
                Print(pid, streamid, spacepath, localpath, "云端不存在(NEWLOCAL)");
                IOCaches[cacheKey] = CACHESTREAM.NEWLOCAL;
                return;
            }


            // 交换信息不为空的情况下
            if (localswapinfo != null)
            {
                // 交换信息匹配
                if (localswapinfo.datahash.Equals(spacenode.datahash))
                {
                    // The swap info's datahash equals the cloud's current datahash, so the swap
                    // copy is current.
                    Print(pid, streamid, spacepath, localpath, "交换信息为云端最新版本(SWAPLAST)_" + spacenode.datahash);

                    IOCaches[cacheKey] = CACHESTREAM.SWAPLAST;
                    return;
                }

                // The swap hash appears in the cloud's version history, so the local file is older
                // than the cloud and is moved to the recycle bin.
                if (FileSyncCompare.isHistoryVersionMd5(localswapinfo.datahash, spacenode.versions))
                {
                    Print(pid, streamid, spacepath, localpath, "交换信息为云端历史版本(SWAPHIST)_" + localswapinfo.datahash);
                    IOCaches[cacheKey] = CACHESTREAM.SWAPHIST;

                    KLogs.info("删除至回收站-交换信息为云端历史版本", localpath);
                    DokanIO.DeleteFileToRecycled(-1, localpath);
                    return;
                }

                // The swap hash matches neither the current version nor the history. Only the
                // result is recorded and no file is touched.
                Print(pid, streamid, spacepath, localpath, "交换信息与云端不匹配(SWAPUNKNOW)_" + localswapinfo.datahash + "_" + spacenode.datahash);
                IOCaches[cacheKey] = CACHESTREAM.SWAPUNKNOW;
                return;
            }

            // 云端文件是否是本地文件的最新版本
            string localFileMd5 = DokanIO.GetFileDatahash(localpath);
            // With no swap info, the local file's own hash is compared, in the same order: current
            // version, then history, then unknown.
            if (localFileMd5.Equals(spacenode.datahash))
            {
                Print(pid, streamid, spacepath, localpath, "交换信息未知,本地文件位于最新版本(LOCALLAST)_" + localFileMd5);
                IOCaches[cacheKey] = CACHESTREAM.LOCALLAST;
                return;
            }

            // The local file matches an older cloud version, so it is moved to the recycle bin, as
            // in the SWAPHIST branch.
            if (FileSyncCompare.isHistoryVersionMd5(localFileMd5, spacenode.versions))
            {
                IOCaches[cacheKey] = CACHESTREAM.LOCALHIST;
                Print(pid, streamid, spacepath, localpath, "交换信息未知,本地文件位于历史版本(LOCALHIST)_" + localFileMd5);

                KLogs.info("删除至回收站-本地为云端历史版本", localpath);
                DokanIO.DeleteFileToRecycled(-1, localpath);
                return;
            }


            // The local content is unknown to the cloud, so it is kept and only recorded.
            IOCaches[cacheKey] = CACHESTREAM.LOCALUNKNOW;
            Print(pid, streamid, spacepath, localpath, "交换信息未知,本地文件来源未知(LOCALUNKNOW)");
            return;
        }
    }
}
