/*
 * Links a local cache folder for a virtual drive to cloud space storage: it queues or runs uploads
 * and downloads through FileJob and FileExecute, keeps per-file lock and swap records in KLeveldb,
 * and moves deleted or stale cache files into a dated recycle folder. Three key-value stores are
 * shared. "lockdata" holds the cloud node a file was locked at, keyed by lowercased space path.
 * "swapnode" holds the cloud node a local file was last paired with, and "localmeta" caches a
 * file's hash with its size and times. Conflict checks read swapnode, compare hashes from
 * GetFileDatahash, and cache verdicts in memory; SetLocalSwapInfo clears a path's cached verdict
 * whenever it writes or clears that path's swap record. Cleanup runs from ClearLocalCache into
 * ClearSpacecache and ClearRecycledcache, and the removals these make go through
 * DeleteFileToRecycled, which also drops each file's swap and metadata records.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using com.zalsalio.kabala.commons;
using kabala.sdk;
using kabala.sdk.bean;
using kabala.sdk.upload;
using bratevio.filesync;

namespace bratevio.dokan
{
    /// <summary>
    /// Dokan IO 操作
    /// </summary>
    class DokanIO
    {
        /// <summary>
        /// 下载
        /// </summary>
        public enum DownloadOp
        {
            /// <summary>
            /// 本地已经存在的文件不下载了
            /// </summary>
            SkipExist = 0,
            /// <summary>
            /// 直接覆盖
            /// </summary>
            Overwrite = 1
        }

        /// <summary>
        /// 锁定检测结果
        /// </summary>
        public enum LockConfirm
        {
            /// <summary>
            /// 未发现锁信息
            /// </summary>
            Ignore,
            /// <summary>
            /// 本地持有了锁 但是云端不存在
            /// </summary>
            None,
            /// <summary>
            /// 本地持有了锁 云端一致
            /// </summary>
            Normal,
            /// <summary>
            /// 本地持有了锁 冲突
            /// </summary>
            Confirm
        }

        /// <summary>
        /// 上传(异步)
        /// </summary>
        /// <param name="process">调用应用程序的名称</param>
        /// <param name="localpath">本地文件路径</param>
        /// <param name="spacepath">空间文件路径</param>
        /// <param name="reportDelegate">如果指定的话就需要指定上传的时候通知更新进度</param>
        /// <param name="onDesktop">是否推送至桌面</param>
        public static void AsyncUploadFromCache(int process, string localpath, string spacepath, bool onDesktop, KabalaUploader.ProgressEventReportDelegate reportDelegate = null)
        {
            // Marks the file as waiting for upload before the string overload runs its
            // CheckUploadedLog test, so the mark is written even when that test declines the
            // upload; the process id becomes a string by concatenation.
            DokanWritelog.setFileWaitUpload(localpath, true);
            AsyncUploadFromCache(process + "", localpath, spacepath, onDesktop, reportDelegate);
        }

        /// <summary>
        /// 上传(异步)
        /// </summary>
        /// <param name="process">调用应用程序的名称</param>
        /// <param name="localpath">本地文件路径</param>
        /// <param name="spacepath">空间文件路径</param>
        /// <param name="reportDelegate">如果指定的话就需要指定上传的时候通知更新进度</param>
        /// <param name="onDesktop">是否推送至桌面</param>
        public static void AsyncUploadFromCache(string process, string localpath, string spacepath, bool onDesktop, KabalaUploader.ProgressEventReportDelegate reportDelegate)
        {
            // Marking, queuing and the tray notice all happen only when CheckUploadedLog returns
            // true; otherwise the method does nothing.
            if (DokanWritelog.CheckUploadedLog(process, localpath, spacepath))
            {
                //写入到上传日志(延时上传) -- 必须立即&实时写入，否则立即关闭 Process.Kill会导致上传中的文件一起中止
                DokanWritelog.setFileWaitUpload(localpath, true);

                //上传队列
                FileJob.addJob(new FileSyncDocument(localpath, spacepath, ConsumerType.UploadFile)
                {
                    showTray = onDesktop,
                    order = ConsumerOrder.WatcherOrder
                });

                //大文件上传提示
                if (onDesktop && KParam.MaxFilembNotify > 0 && KFileTools.getFileSize(localpath) >= KParam.MaxFilembNotify * 1024 * 1024)
                {
                    // The threshold is in megabytes: with MaxFilembNotify at 100 the notice
                    // appears from 104,857,600 bytes (100 × 1024 × 1024) upward, a value of 0 or
                    // less turns it off, and it shows only when onDesktop is set.
                    Tray.ShowSuccessInfo(commons.KLanguage.getValue("k.uploadbigfilenotify"), KFileTools.getName(localpath));
                }
            }
        }

        /// <summary>
        /// 下载入缓存(异步)
        /// </summary>
        /// <param name="localpath">本地文件路径</param>
        /// <param name="spacepath">空间文件路径</param>
        public static void AsyncDownloadToCache(string localpath, string spacepath, Boolean onDesktop)
        {
            // Queues the download with the same watcher order and tray flag the uploads use and
            // returns without waiting for the job.
            FileJob.addJob(new FileSyncDocument(localpath, spacepath, ConsumerType.DownloadFile)
            {
                showTray = onDesktop,
                order = ConsumerOrder.WatcherOrder
            });
        }

        /// <summary>
        /// 上传(同步)
        /// </summary>
        /// <param name="localpath">本地文件路径</param>
        /// <param name="spacepath">空间文件路径</param>
        public static FileJobResult NowUploadFromCache(string localpath, string spacepath, bool onDesktop, KabalaUploader.ProgressEventReportDelegate reportDelegate)
        {
            // Runs the upload through FileExecute on the calling thread, with a fresh
            // DokanFileJobCallback and the caller's progress delegate, and returns the job result
            // instead of queuing it as AsyncUploadFromCache does.
            return FileExecute.execute(new FileSyncDocument(localpath, spacepath, ConsumerType.UploadFile)
            {
                showTray = onDesktop,
                order = ConsumerOrder.WatcherOrder
            }, new DokanFileJobCallback(), reportDelegate);
        }

        /// <summary>
        /// 读取锁定信息
        /// </summary>
        /// <returns></returns>
        public static Spacenode GetLockInfo(string spacepath)
        {
            // With conflict detection off no lock record is read, so GetLockConfirm then always
            // reports Ignore.
            if (!KParam.Driver_UploadDetectionConflict)
                return null;
            // Keys are lowercased, so paths that differ only in letter case share one lock record;
            // SetLockInfo lowercases the same way.
            string v = KLeveldb.get("lockdata", spacepath.ToLower());
            if (v == null || v.Length == 0)
            {
                DokanWritelog.kinfo("冲突锁信息-读取", spacepath, "None");
                return null;
            }
            // The stored value is the JSON that SetLockInfo wrote with Spacenode.toJson.
            var d = KJsonTools.JsonToObject<Spacenode>(v);
            DokanWritelog.kinfo("冲突锁信息-读取", spacepath, d.datahash, d.version);
            return d;
        }

        /// <summary>
        /// 设置锁定信息
        /// </summary>
        /// <param name="snode"></param>
        public static void SetLockInfo(Spacenode snode, Boolean clean)
        {
            if (!KParam.Driver_UploadDetectionConflict)
                return;
            // A null node, which GetConfirmFileAndClean passes when no lock was found, leaves the
            // store untouched.
            if (snode == null)
                return;
            // clean deletes the record keyed by the node's lowercased path; otherwise the node is
            // stored as JSON under that key, replacing any earlier record.
            if (clean)
            {
                KLeveldb.del("lockdata", snode.path.ToLower());
                DokanWritelog.kinfo("冲突锁信息-清理", snode.path, snode.datahash, snode.version);
            }
            else
            {
                KLeveldb.set("lockdata", snode.path.ToLower(), snode.toJson());
                DokanWritelog.kinfo("冲突锁信息-写入", snode.path, snode.datahash, snode.version);
            }
        }

        /// <summary>
        /// 获取冲突确认后的文件路径，并清理锁定信息
        /// </summary>
        /// <returns></returns>
        public static string GetConfirmFileAndClean(string localpath, string spacepath)
        {
            // Returns null when conflict detection is off, an empty string when no confirm file
            // results, and the path of the renamed or already existing confirm file in the Confirm
            // case.
            if (!KParam.Driver_UploadDetectionConflict)
                return null;
            string ret = "";

            Spacenode space = null;
            DokanWritelog.kinfo("检测冲突", localpath, spacepath);
            // space receives the stored lock node, or null when none exists; only the Confirm
            // outcome uses it for renaming.
            var ret_fileConfirm = GetLockConfirm(spacepath, out space);
            if (ret_fileConfirm == LockConfirm.Confirm)
            {
                DokanWritelog.kinfo("本地与云端冲突", localpath, spacepath);
                string ext = KFileTools.getFileExt(localpath);
                // Example: "report.docx" locked at cloud version 3 by session user U becomes
                // "report_U_V3_Confirm.docx" in the same folder; a file without an extension gets
                // no trailing dot.
                string newname = KFileTools.getPureName(localpath)
                    + "_" + KabalaSession.getAccesskeyUserName()
                    + "_V" + space.version.ToString() + "_Confirm";
                if (ext != null && ext.Length > 0)
                    newname += "." + ext;

                string path = KFileTools.getParentPath(localpath) + "/" + newname;
                // If that name already exists, the existing file is reported and the local file is
                // left where it is, not renamed over it.
                if (KFileTools.isFile(path))
                {
                    ret = path;
                }
                else
                {
                    // When the rename fails ret stays empty, so the caller sees no confirm file.
                    if (KFileTools.renameFile(localpath, newname))
                    {
                        ret = path;
                    }
                }
            }
            DokanWritelog.kinfo("冲突清理", localpath, spacepath);
            // The lock record is cleared on every path past the feature check, whatever the
            // outcome; with no lock found space is null and SetLockInfo does nothing.
            SetLockInfo(space, true);
            return ret;

        }

        /// <summary>
        /// 检测冲突信息
        /// </summary>
        /// <param name="spacepath"></param>
        /// <returns></returns>
        public static LockConfirm GetLockConfirm(string spacepath, out Spacenode lock_node)
        {
            // Outcomes: no stored lock gives Ignore; a stored lock with no cloud node gives None;
            // a cloud lock held by this user gives None; otherwise equal versions give Normal and
            // different versions give Confirm.
            lock_node = GetLockInfo(spacepath.ToLower());
            if (lock_node == null)
            {
                return LockConfirm.Ignore;
            }
            Spacenode node = null;
            // GetLockStatus fills node with the current cloud node; its returned status is only
            // compared against Self.
            var ret = DokanFile.GetLockStatus(spacepath, out node);
            if (node == null)
            {
                DokanWritelog.kinfo("冲突锁信息-云端文件不存在", spacepath, lock_node.datahash, lock_node.version);
                return LockConfirm.None;
            }
            //如果本人已经持有了锁则直接忽略，否则比较版本是否一致
            if (ret.Equals(DokanFile.LockStatus.Self))
            {
                DokanWritelog.kinfo("冲突锁信息-持有者为本人", spacepath, lock_node.datahash, lock_node.version);
                return LockConfirm.None;
            }
            else
            {
                // Example: locked at version 4 with the cloud still at version 4 gives Normal;
                // with the cloud at version 5 it gives Confirm, which GetConfirmFileAndClean
                // answers by renaming the local file.
                if (node.version == lock_node.version)
                {
                    DokanWritelog.kinfo("冲突锁信息-锁定版本一致", spacepath, lock_node.datahash, lock_node.version);
                    return LockConfirm.Normal;
                }
                else
                {
                    return LockConfirm.Confirm;
                }
            }
        }

        /// <summary>
        /// 下载入缓存(同步)
        /// </summary>
        /// <param name="localpath">本地文件路径</param>
        /// <param name="spacepath">空间文件路径</param>
        public static FileJobResult NowDownloadToCache(string localpath, string spacepath, KabalaUploader.ProgressEventReportDelegate reportDelegate, bool onDesktop)
        {
            // Download counterpart of NowUploadFromCache; the parameter order differs, with the
            // delegate before onDesktop.
            return FileExecute.execute(new FileSyncDocument(localpath, spacepath, ConsumerType.DownloadFile)
            {
                showTray = onDesktop,
                order = ConsumerOrder.WatcherOrder
            }, new DokanFileJobCallback(), reportDelegate);
        }

        /// <summary>
        /// 批量下载
        /// </summary>
        /// <param name="dirpath"></param>
        public static void DownloadDirectory(string dirpath, bool onDesktop)
        {
            // Walks the cloud folder recursively, one listdir call per folder.
            var children = KabalaSpace.listdir(dirpath, true, true, true);
            if (children != null)
            {
                for (int i = 0; i < children.Count; i++)
                {
                    if (!children[i].isfile)
                    {
                        KLogs.info("InvokeDownloadCommand DownloadDirectory Dir " + children[i].path);
                        // Subfolders recurse with the same tray flag and no depth limit.
                        DownloadDirectory(children[i].path, onDesktop);
                    }
                    else
                    {
                        string localpath = DokanPath.ParseLocalFromSpace(children[i].path);
                        // Files already present locally are skipped, so a repeated run only queues
                        // what is still missing and never refreshes existing copies.
                        if (!KFileTools.isFile(localpath))
                        {
                            KLogs.info("InvokeDownloadCommand DownloadDirectory File " + children[i].path);
                            FileJob.addJob(new FileSyncDocument(localpath, children[i].path, ConsumerType.DownloadFile)
                            {
                                showTray = onDesktop,
                                order = ConsumerOrder.WatcherOrder
                            });
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 删除上传完成的文件
        /// </summary>
        /// <param name="localpath"></param>
        public static void DeleteUploadFile(string localpath)
        {
            //配置不允许则直接返回
            if (!KParam.Driver_UploadedClean)
                return;
            //本地文件不在Dokan虚拟驱动的工作目录不再处理
            if (!DokanPath.InDokanWorkDirectory(localpath))
                return;
            // The swap record is cleared first, which also drops the cached conflict verdict, then
            // the file is deleted outright instead of going to the recycle folder.
            SetLocalSwapInfo(localpath, null);
            KFileTools.deleteFile(localpath);
            KLogs.info("删除上传完成的文件");
        }

        /// <summary>
        /// 删除文件前检测使用检测严格模式如果严格模式开启且服务器上本文件已经被删除则执行本操作否则不删除本地文件
        /// </summary>
        /// <param name="localpath"></param>
        /// <returns></returns>
        public static String DeleteFileToRecycledCheckServer(int processid, string localpath, out Boolean deleted)
        {
            // The local delete happens only when the cloud has no node for the matching space
            // path; deleted tells the caller which case occurred, and an empty string is returned
            // when the file stays.
            var node = KabalaSpace.getnode_strictly(DokanPath.ParseSpaceFromLocal(localpath), true);
            if (node == null)
            {
                KLogs.info("删除文件前检测严格模式,服务器节点不存在本次删除");
                deleted = true;
                return DeleteFileToRecycled(processid, localpath);
            }
            else
            {
                KLogs.info("删除文件前检测严格模式,服务器节点存在本次不删除", node.toJson());
                deleted = false;
                return "";
            }
        }

        /// <summary>
        /// 删除文件到回收站
        /// </summary>
        public static string DeleteFileToRecycled(int processid, string localpath)
        {
            //创建临时回收站目录
            var recycledDir = DokanPath.GetDokanRecycledDirectory();
            // Folders are made on demand: first the recycle root, then a subfolder named by the
            // date string, which ClearRecycledcache removes once it is more than a week old.
            if (!KFileTools.isDir(recycledDir))
                KFileTools.createDirs(recycledDir);
            //按照日期建立回收目录
            var _recycledDir = KFileTools.parseDriverPath(recycledDir + "/" + KTimeTools.getDateString());
            if (!KFileTools.isDir(_recycledDir))
                KFileTools.createDirs(_recycledDir);

            //移动到临时回收站
            var srcfilename = KFileTools.getName(localpath);
            // The target name is prefixed with a time stamp and a random id so repeated deletes of
            // the same name do not collide; if that path still exists, a name with a fresh random
            // id and no time stamp is tried once.
            var recycledpath = _recycledDir + "/" + KTimeTools.getTimeString("yyyyMMddHHmmss") + "_" + KStringTools.randomId() + "_" + KFileTools.getName(localpath);
            if (KFileTools.isFile(recycledpath))
                recycledpath = _recycledDir + "/" + KStringTools.randomId() + "_" + srcfilename;

            try
            {
                //被删除的文件清理(文件夹以此类推)
                List<KFileTools.LFileNode> chils = new List<KFileTools.LFileNode>();

                // Only one of the file and folder branches runs; a path that is neither leaves the
                // list empty and still returns the date folder.
                if (KFileTools.isFile(localpath))
                {
                    // Empty files and Office lock files whose names start with "~$" are deleted
                    // outright instead of being kept; their log lines still name the recycle path.
                    if (KFileTools.getFileSize(localpath) <= 0)
                    {
                        KFileTools.deleteFile(localpath);
                        DokanCtrl.kinfo("虚拟盘文件清理至回收站-删除空文件 " + localpath + " -> " + recycledpath);
                    }
                    else
                    {
                        //兼容 Office 的锁信息文件
                        if (srcfilename.StartsWith("~$") && (srcfilename.EndsWith(".docx") || srcfilename.EndsWith(".doc") || srcfilename.EndsWith(".xlsx") || srcfilename.EndsWith(".xls") || srcfilename.EndsWith(".pptx") || srcfilename.EndsWith(".ppt")))
                        {
                            KFileTools.deleteFile(localpath);
                            DokanCtrl.kinfo("虚拟盘文件清理至回收站-删除Office锁信息文件 " + localpath + " -> " + recycledpath);
                        }
                        else
                        {
                            // A failed move throws into the outer catch, which logs and returns an
                            // empty string, so the records below are not cleared.
                            if (!KFileTools.moveFile(localpath, recycledpath))
                                throw new Exception("移动到回收站失败");
                        }
                    }
                    // The original path is listed so its swap and metadata records are cleared
                    // below, whichever of the three file cases ran.
                    chils.Add(new KFileTools.LFileNode(localpath, false));

                    DokanCtrl.kinfo("虚拟盘文件清理至回收站 " + localpath + " -> " + recycledpath);
                }
                else if (KFileTools.isDir(localpath))
                {
                    // Children are listed before the move, from the old path, so their records
                    // can be cleaned afterwards.
                    chils = KFileTools.FindDirectoryChildren(localpath, false, true, 0L);
                    // Same failure handling as for files: the throw skips record cleanup and gives
                    // an empty result.
                    if (!KFileTools.moveDir(localpath, recycledpath))
                        throw new Exception("移动到回收站失败");

                    DokanCtrl.kinfo("虚拟盘文件夹清理至回收站 " + localpath + " -> " + recycledpath);
                }


                //数据库清理
                try
                {
                    // Each listed path loses its swap record, with its cached conflict verdict,
                    // and its localmeta entry; a failure here is logged and does not change the
                    // return value.
                    for (int i = 0; i < chils.Count; i++)
                    {
                        DokanCtrl.kinfo("数据库清理开始 " + chils[i].path);
                        SetLocalSwapInfo(chils[i].path, null);
                        RemoveLocalFileCache(chils[i].path);
                        DokanCtrl.kinfo("数据库清理完毕 " + chils[i].path);
                    }
                }
                catch (Exception e) { KLogs.error(e); }
                chils.Clear();
                chils = null;
                // Callers get the dated recycle folder, not the full path of the moved item.
                return _recycledDir;
            }
            catch (Exception e)
            {
                DokanCtrl.kerror(e);
                return "";
            }
        }

        /// <summary>
        /// 移动本地文件到指定位置
        /// </summary>
        /// <param name="localpath"></param>
        /// <param name="destpath"></param>
        public static void MoveLocalFile(int processid, string localpath, string destpath)
        {
            // Any exception is logged and swallowed, so the caller cannot tell whether the move
            // happened.
            try
            {
                // Never overwrites: a move onto an existing path is skipped without a message. A
                // rename that changes only letter case is no overwrite.
                if (KFileTools.isFile(localpath) && (!KFileTools.exists(destpath) || string.Equals(localpath, destpath, StringComparison.OrdinalIgnoreCase)))
                {
                    if (KFileTools.moveFile(localpath, destpath))
                    {
                        // After a successful move the swap record is copied to the new path, so
                        // conflict checks there compare against the same cloud node.
                        var node = GetLocalSwapInfo(localpath);
                        if (node != null)
                            SetLocalSwapInfo(destpath, node);
                        DokanCtrl.kinfo("移动虚拟盘文件 " + localpath + " -> " + destpath);
                    }
                }
            }
            catch (Exception e)
            {
                DokanCtrl.kerror(e);
            }
        }

        /// <summary>
        /// Conflict verdicts keyed by the path as KFileTools.parsePath forms it; the dictionary
        /// itself is the lock object, and SetLocalSwapInfo removes a path's entry whenever its swap
        /// record is written or cleared.
        /// </summary>
        private static Dictionary<string, bool> Confilct = new Dictionary<string, bool>();

        /// <summary>
        /// 检测文件是否存在冲突可能性
        /// </summary>
        /// <returns></returns>
        public static bool IsConflictFile(string localpath)
        {
            // Missing files are never conflicts, and that answer is not cached.
            if (!KFileTools.isFile(localpath))
                return false;
            localpath = KFileTools.parsePath(localpath);
            lock (Confilct)
            {
                // A cached verdict, true or false, is returned without reading the file, so a
                // later edit is rechecked only after the entry is removed.
                if (Confilct.ContainsKey(localpath))
                {
                    commons.KCounter.add("ConflictCheckFromCache");
                    return Confilct[localpath];
                }
            }

            // The check runs outside the lock so hashing a large file does not block other
            // lookups.
            var conflict = ConflictCheck(localpath);
            // Another thread may have stored the same key meanwhile; the later result replaces it.
            lock (Confilct)
                Confilct[localpath] = conflict;
            commons.KCounter.add("ConflictCheckFromCheck");
            return conflict;
        }

        /// <summary>
        /// 冲突检测
        /// </summary>
        /// <param name="localpath"></param>
        /// <returns></returns>
        public static bool ConflictCheck(string localpath)
        {
            //本地文件对应的空间文件节点信息
            Spacenode snode = DokanFile.GetSpacenodeFormCache(DokanPath.ParseSpaceFromLocal(localpath));
            // Without a cloud node, or below without a stored swap record, there is no baseline to
            // compare, so the result is false.
            if (snode == null)
                return false;
            //读取本地存储的节点信息
            Spacenode local_snode = GetLocalSwapInfo(localpath);
            if (local_snode == null)
                return false;
            //如果上次保存的空间节点与当前的是一致的则不存在冲突问题
            if (local_snode.datahash.Equals(snode.datahash))
                return false;
            //计算本地文件指纹
            var local_datahash = GetFileDatahash(localpath);
            // Example: swap hash A, cloud hash B, local hash C. C equal to B or to A returns
            // false, as does C found in the cloud's version history; only a C matching none of
            // them returns true.
            if (KStringTools.eq(local_datahash, snode.datahash) || KStringTools.eq(local_datahash, local_snode.datahash))
                return false;
            //判断空间节点的历史版本数据中是否存在相同数值记录
            if (FileSyncCompare.isHistoryVersionMd5(local_datahash, snode.versions))
                return false;
            // 这里为了防止深入判断会影响性能，如果发现可能存在冲突的文件则返回
            return true;
        }


        /// <summary>
        /// 存储历史节点切换历史记录
        /// </summary>
        /// <param name="localpath"></param>
        /// <param name="snode"></param>
        public static void SetLocalSwapInfo(string localpath, Spacenode snode)
        {
            try
            {
                // Paths outside the drive's work directory are ignored entirely, including the
                // conflict cache removal.
                if (!DokanPath.InDokanWorkDirectory(localpath))
                    return;
                // The conflict cache is cleared with the path normalized the same way as its keys.
                lock (Confilct)
                {
                    var conflictKey = KFileTools.parsePath(localpath);
                    if (Confilct.ContainsKey(conflictKey))
                        Confilct.Remove(conflictKey);
                }

                // The store key uses parseDriverPath, a different form from the conflict cache
                // key; GetLocalSwapInfo and InFileSwap read with the same form, and a null node
                // deletes the record.
                localpath = KFileTools.parseDriverPath(localpath);
                if (snode != null)
                    KLeveldb.set(SWAPNODE, localpath, snode.toJson());
                else
                    KLeveldb.del(SWAPNODE, localpath);
            }
            catch (Exception e)
            {
                DokanCtrl.kerror(e);
            }
        }

        /// <summary>
        /// Batch lookup whose paths go to the store as given, without the parseDriverPath step of
        /// the single reads; returns null when nothing is found, and a record that fails to parse
        /// is logged and left out instead of ending the batch.
        /// </summary>
        public static Dictionary<string, Spacenode> GetLocalSwapInfos(List<string> localpaths)
        {
            var infos = KLeveldb.gets(SWAPNODE, localpaths);
            if (infos == null || infos.Count == 0)
                return null;
            Dictionary<string, Spacenode> rets = new Dictionary<string, Spacenode>();
            foreach (var pair in infos)
            {

                try
                {
                    rets.Add(pair.Key, KJsonTools.JsonToObject<Spacenode>(pair.Value));
                }
                catch (Exception e)
                {
                    DokanCtrl.kerror(e);
                }
            }
            infos.Clear();
            return rets;
        }
        /// <summary>
        /// Returns null for no record, an empty record, or any read or parse error, which is
        /// logged.
        /// </summary>
        public static Spacenode GetLocalSwapInfo(string localpath)
        {
            try
            {
                localpath = KFileTools.parseDriverPath(localpath);
                string v = KLeveldb.get(SWAPNODE, localpath);
                if (v == null || v.Length == 0)
                    return null;
                return KJsonTools.JsonToObject<Spacenode>(v);
            }
            catch (Exception e)
            {
                DokanCtrl.kerror(e);
                return null;
            }
        }

        /// <summary>
        /// True only when a non-empty record exists; the JSON is not parsed, so an unreadable
        /// record still counts.
        /// </summary>
        public static Boolean InFileSwap(string localpath)
        {
            try
            {
                localpath = KFileTools.parseDriverPath(localpath);
                string v = KLeveldb.get(SWAPNODE, localpath);
                if (v == null || v.Length == 0)
                    return false;
                return true;
            }
            catch (Exception e)
            {
                DokanCtrl.kerror(e);
                return false;
            }
        }

        /// <summary>
        /// Store name for the cloud node each local file was last paired with, keyed in
        /// parseDriverPath form.
        /// </summary>
        private static string SWAPNODE = "swapnode";

        /// <summary>
        /// Store name for each local file's cached hash, size, modify time and record time.
        /// </summary>
        private static string LOCALMETA = "localmeta";

        private static void RemoveLocalFileCache(string localpath)
        {
            try
            {
                // Errors are logged and ignored.
                KLeveldb.del(LOCALMETA, KFileTools.parseDriverPath(localpath));
            }
            catch (Exception e)
            {
                KLogs.error(e);
            }
        }

        private static String RefershLocalFileCache(string localpath)
        {
            try
            {
                // Hashes the whole file with MD5 and stores it with size, modify time and the
                // current Unix seconds as rtime; returns the hash, or an empty string if any step
                // throws.
                var datahash = KFileTools.getMD5(localpath);
                Dictionary<String, Object> v = new Dictionary<string, object>();
                v.Add("datahash", datahash);
                v.Add("size", KFileTools.getFileSize(localpath));
                v.Add("mtime", KFileTools.getModifyTime(localpath));
                v.Add("rtime", KTimeTools.GetUnixTimeSeconds());
                KLeveldb.set(LOCALMETA, KFileTools.parseDriverPath(localpath), KJsonTools.Map2Json(v));
                return datahash;
            }
            catch (Exception e) { KLogs.error(e, localpath); return ""; }
        }

        /// <summary>
        /// 计算本地文件指纹
        /// </summary>
        /// <param name="localpath"></param>
        /// <returns></returns>
        internal static String GetFileDatahash(string localpath)
        {
            var _local = KFileTools.parseDriverPath(localpath);
            // Empty, missing or non-file paths give an empty string.
            if (_local == null || _local.Length == 0 || !KFileTools.isFile(_local))
                return "";
            try
            {

                //判断本地是否已经存储
                long localFileSize = 0;
                long localMtime = 0;

                Dictionary<string, Object> localv2 = KJsonTools.Json2Map(KLeveldb.get(LOCALMETA, localpath));
                // No stored metadata means the hash is computed and stored now.
                if (localv2 == null || localv2.Count <= 0)
                {
                    return RefershLocalFileCache(_local);
                }

                long size = KFileTools.getFileSize(_local);
                long mtime = KFileTools.getModifyTime(_local);
                localFileSize = KStringTools.toLong(localv2["size"].ToString());
                localMtime = KStringTools.toLong(localv2["mtime"].ToString());
                String datahash = localv2["datahash"].ToString();

                // A change in either size or modify time makes the stored hash stale.
                if (localFileSize != size || localMtime != mtime)
                {
                    return RefershLocalFileCache(_local); ;
                }
                if (datahash == null || datahash.Length == 0)
                {
                    return RefershLocalFileCache(_local);
                }
                long rtime = KStringTools.toLong(localv2["rtime"].ToString());

                // Even when size and time match, a hash stored more than 1,296,000 seconds ago (15
                // × 24 × 3600) is recomputed: stored 10 days ago it is reused, stored 16 days ago
                // the file is hashed again.
                if ((KTimeTools.GetUnixTimeSeconds() - rtime) < 15 * 24 * 3600)//上次存储未超过15天
                {
                    return datahash;
                }
                else
                {
                    return RefershLocalFileCache(_local);
                }
            }
            catch (Exception e) { KLogs.error(e, localpath);
                // On any error, such as a record missing one of the fields read above, the file is
                // hashed directly without updating the store; a second failure gives an empty
                // string.
                try
                {
                    return KFileTools.getMD5(localpath);
                }
                catch (Exception e1) { KLogs.error(e1, localpath); return ""; }
            }
        }

        /// <summary>
        /// 上传完成后的清理动作
        /// </summary>
        /// <param name="spacepath"></param>
        public static void UploadedClearCache(string spacepath, Boolean cleanlocal)
        {
            var oldlocalpath = DokanPath.ParseLocalFromSpace(spacepath);
            // Maps the space path to its local path and asks for the short-path form; when the two
            // differ, a file at the short form is recycled.
            var localpath = DokanPath.TryConvertLocalShortPath(oldlocalpath, false);
            if (!oldlocalpath.Equals(localpath))
            {
                if (KFileTools.isFile(localpath))
                {
                    KLogs.info("上传成功-清理短路径", localpath);
                    DeleteFileToRecycled(-1, localpath);
                }
            }
            // With cleanlocal the file at the original local path is recycled too; in both cases
            // DeleteFileToRecycled also clears its swap and metadata records.
            if (cleanlocal)
            {
                if (KFileTools.isFile(oldlocalpath))
                {
                    DeleteFileToRecycled(-1, oldlocalpath);
                    KLogs.info("上传成功-清理本地缓存", spacepath, oldlocalpath, localpath);
                }
            }
        }

        /// <summary>
        /// 清理缓存
        /// </summary>
        public static void ClearLocalCache()
        {
            var dir = DokanPath.GetDokanWorkDirectory();
            var dirs = KFileTools.getDirList(dir, true, false);
            // Only top-level folders whose name equals one of the session's space names are
            // cleaned, and listspaces is called again for each folder.
            for (var i = 0; i < dirs.Length; i++)
            {
                var _exists = false;
                foreach (var _space in KabalaSession.listspaces())
                {
                    if (KStringTools.eq(_space.spacename, dirs[i][0]))
                    {
                        _exists = true;
                        break;
                    }
                }
                if (_exists)
                {
                    string localpath = KFileTools.parseDriverPath(dir + "/" + dirs[i][0]);

                    KLogs.info("清理缓存文件开始 " + localpath);
                    ClearSpacecache(localpath);
                    KLogs.info("清理缓存文件结束 " + localpath);
                }
            }

            // The recycle folder is pruned after the spaces, even when no space folder matched.
            ClearRecycledcache();
        }

        /// <summary>
        /// 清理回收站文件
        /// </summary>
        private static void ClearRecycledcache()
        {
            var dir = DokanPath.GetDokanRecycledDirectory();
            var dirs = KFileTools.getDirList(dir, true, false);
            // Returns early when the recycle root has no subfolders.
            if (dirs == null || dirs.Length == 0)
                return;
            // The cutoff is the date seven days back (604,800,000, seven days at 1000 units a
            // second), written as yyyyMMdd and read as an integer.
            int week = KStringTools.toInt(KTimeTools.formatDateTime(KTimeTools.ConvertUnixToDateTime(KTimeTools.GetUnixTime() - (1 * 7 * 24 * 3600 * 1000)), "yyyyMMdd"));
            for (var i = 0; i < dirs.Length; i++)
            {
                // Folder names with dashes removed are compared as integers in the same
                // eight-digit form, so a folder dated eight days back sorts below the cutoff and
                // is deleted while one dated six days back is kept.
                if (KStringTools.toInt(dirs[i][0].Replace("-", "")) < week)
                {
                    try
                    {
                        KLogs.info("[" + week + "]清理回收站目录开始 " + dirs[i][0]);
                        KFileTools.deleteDirs(KFileTools.parseDriverPath(dir + "/" + dirs[i][0]));
                        KLogs.info("[" + week + "]清理回收站目录结束 " + dirs[i][0]);
                    }
                    catch (Exception e) { KLogs.error(e); }
                }
            }
        }

        private static void ClearSpacecache(string cachedir)
        {
            // 259,200,000 is three days at 1000 units a second, the same scale as GetUnixTime here
            // and in ClearRecycledcache.
            long threeDays = 3 * 24 * 3600 * 1000;
            long cutoff = KTimeTools.GetUnixTime() - threeDays;

            // Files are gathered against this cutoff; only those with a swap record take part in
            // the cleanup below.
            List<KFileTools.LFileNode> outtimes = KFileTools.FindDirectoryChildren(cachedir, false, true, cutoff);
            if (outtimes == null || outtimes.Count <= 0)
                return;

            Dictionary<String, Spacenode> spacenodes = new Dictionary<string, Spacenode>();
            List<String> paths = new List<string>();
            foreach (var f in outtimes)
            {
                var swapnode = DokanIO.GetLocalSwapInfo(f.path);
                if (swapnode != null)
                {
                    // Keyed by the cloud path in the swap record, so two local files pointing at
                    // one cloud path collapse into one entry while paths still lists it twice.
                    spacenodes[swapnode.path] = swapnode;
                    paths.Add(swapnode.path);
                }
            }
            if (spacenodes != null && spacenodes.Count > 0)
            {
                // Fetches the current cloud nodes for all collected paths at once; each local path
                // is then rebuilt from its cloud path, not taken from the scanned file.
                var infos = KabalaUtils.getspacenodes(paths, 50, false);
                foreach (var e in spacenodes)
                {
                    var localpath = DokanPath.ParseLocalFromSpace(e.Key);
                    if (KFileTools.isFile(localpath))
                    {
                        var snode = KabalaUtils.findSpacenode(infos, e.Key);
                        var thisdatahash = DokanIO.GetFileDatahash(localpath);
                        // Per file: no cloud node and local hash equal to the swap record's hash,
                        // recycle; local hash equal to the cloud hash, recycle unless it is a
                        // recent image; local hash in the cloud's version history, recycle; any
                        // other hash keeps the file.
                        if (snode == null)//云端已不存在
                        {
                            if (thisdatahash.Equals(e.Value.datahash))
                            {
                                DokanIO.DeleteFileToRecycled(-1, localpath);
                                KLogs.info("清理云端已不存在的文件 " + localpath);
                            }
                        }
                        else if (thisdatahash.Equals(snode.datahash))
                        {
                            var ext = KFileTools.getFileExt(localpath);
                            // Images whose last write falls within the last fifteen days
                            // (threeDays × 5) are kept even when identical to the cloud copy.
                            if (KStringTools.eq(ext, "png") || KStringTools.eq(ext, "jpg") || KStringTools.eq(ext, "jpeg") || KStringTools.eq(ext, "gif") || KStringTools.eq(ext, "bmp"))
                            {
                                FileInfo jinfo = new FileInfo(localpath);
                                long mdatetime = KTimeTools.GetUnixTime(jinfo.LastWriteTime);
                                long imageCutoff = KTimeTools.GetUnixTime() - threeDays * 5;
                                if (mdatetime > imageCutoff)
                                {
                                    continue;
                                }
                            }
                            DokanIO.DeleteFileToRecycled(-1, localpath);
                            KLogs.info("清理云端相同文件 " + localpath);
                        }
                        else if (FileSyncCompare.isHistoryVersionMd5(thisdatahash, snode.versions))
                        {
                            DokanIO.DeleteFileToRecycled(-1, localpath);
                            KLogs.info("清理云端历史版本 " + localpath);
                        }
                    }
                }
            }
            paths.Clear();
            paths = null;
            spacenodes.Clear();
            spacenodes = null;


            // A second pass removes empty subfolders; the cache root itself is kept even when
            // empty.
            var dirs = KFileTools.FindDirectoryChildren(cachedir, true, false, 0L);
            if (dirs == null || dirs.Count <= 0)
                return;
            //删除空文件夹
            for (var i = 0; i < dirs.Count; i++)
            {
                if (!KStringTools.eq(dirs[i].path, cachedir))
                {
                    // A folder counts as empty when getDirList returns null or no entries for it.
                    var children = KFileTools.getDirList(dirs[i].path, true, true);
                    if (children == null || children.Length == 0)
                    {
                        KFileTools.deleteDirs(dirs[i].path);
                        KLogs.info("删除空文件夹 " + dirs[i].path);
                    }
                }
            }
        }
    }
}
