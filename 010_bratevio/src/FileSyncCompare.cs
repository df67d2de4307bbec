/*
 * Works out which files and folders differ between a local folder and a server folder, and decides
 * for each file whether to upload, download or skip it. A full compare scans every local entry and
 * pages all server directory and file nodes into the FileSyncCompareStat's leveldb store. It then
 * matches the two sides in both directions to fill upload, download and delete lists. An
 * upload-only compare scans only entries changed since its last successful run and looks up just
 * their server paths, in batches. The per-file methods pick a ConsumerType from the sync mode, the
 * local MD5, and the server node's current hash and version history, while SyncDirLastTimes is the
 * only state kept between calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using com.zalsalio.kabala.commons;
using kabala.sdk;
using kabala.sdk.bean;
using bratevio.filesync;

namespace bratevio
{
    class FileSyncCompare
    {
        /// <summary>
        /// Both helpers send their messages and errors to the KGlobal.synclogs channel.
        /// </summary>
        private static void kinfo(string title, params object[] infos)
        {
            KGlobal.kinfo(KGlobal.synclogs, title, infos);
        }
        private static void kerror(Exception e, params object[] infos)
        {
            KGlobal.kerror(KGlobal.synclogs, e, infos);
        }

        /// <summary>
        /// Maps a local folder to the Unix time taken after its last successful upload-only
        /// compare. A missing key counts as 0, so the next scan of that folder includes every
        /// entry. The dictionary is static, so it lasts for the process and is shared by every
        /// call.
        /// </summary>
        private static Dictionary<string, long> SyncDirLastTimes = new Dictionary<string, long>();

        /// <summary>
        /// One local scan result: a path normalized by KFileTools.parsePath, and whether that path
        /// is a directory.
        /// </summary>
        public class  LFileNode
        {
            public LFileNode(string path,bool isdir)
            {
                this.path = path;
                this.isdir = isdir;
            }

            public string path { get; set; }
            public bool isdir { get; set; }
        }
        /// <summary>
        /// 查询本地路径信息列表
        /// </summary>
        public static List<LFileNode> FindDirectoryChildren(string localdir,long unixTime)
        {
            // Collects every directory, then every file, under localdir recursively, skipping
            // ignored paths. Returns an empty list, not null, when localdir is not a directory, so
            // callers can read Count straight away.
            List<LFileNode> childrenlist = new List<LFileNode>();
            if (!KFileTools.isDir(localdir))
            {
                return childrenlist;
            }
            childrenlist.AddRange(Directory.GetDirectories(localdir, "*", System.IO.SearchOption.AllDirectories).Where(path =>
            {
                if (Util.IsIgnorePath(path))
                {
                    return false;
                }
                // A zero or negative time means a full scan: every non-ignored directory is kept
                // without its timestamp being read.
                if(unixTime <= 0)
                {
                    return true;
                }
                // The test is strictly greater: with unixTime 1000, an entry last written at 1000
                // is dropped and one written at 1001 is kept.
                DirectoryInfo dirinfo = new DirectoryInfo(path);
                // Only entries whose last write time is after the given Unix time count as
                // changed since the last scan.
                if (KTimeTools.GetUnixTime(dirinfo.LastWriteTime) > unixTime)
                {
                    return true;
                }
                return false;
            }).Select(path => new LFileNode(KFileTools.parsePath(path), true)).ToList());
            // Files pass the same ignore check and time filter and are appended after all
            // directories, so in the returned list every directory comes before every file.
            childrenlist.AddRange(Directory.GetFiles(localdir, "*", System.IO.SearchOption.AllDirectories).Where(path =>
            {
                if (Util.IsIgnorePath(path))
                {
                    return false;
                }
                if (unixTime <= 0)
                {
                    return true;
                }
                DirectoryInfo dirinfo = new DirectoryInfo(path);
                if (KTimeTools.GetUnixTime(dirinfo.LastWriteTime) > unixTime)
                {
                    return true;
                }
                return false;
            }).Select(path => new LFileNode(KFileTools.parsePath(path),false)).ToList());

            return childrenlist;
        }
        /// <summary>
        /// 查询远端文件夹信息列表并自动保存至levledb本地数据库中
        /// </summary>
        private static void FindServerDirectoryChildrenAndSaved(FileSyncCompareStat stat, string serverdir, bool querydir, bool queryfile)
        {
            // Pages through the server listing of serverdir with a marker. Each page of up to 100
            // nodes is stored in stat's leveldb, and the last node's path becomes the marker for
            // the next request. With both flags set, directories are fetched fully before files.
            if (stat == null)
            {
                return;
            }
            if (serverdir == null)
            {
                return;
            }
            if (!querydir && !queryfile)
            {
                return;
            }
            List<Spacenode> queryList = null;
            // Example: 250 directories give pages of 100, 100 and 50, and the short third page
            // ends the loop without another request.
            int size = 100;
            if (querydir)
            {
                string marker = "";
                while (true)
                {
                    queryList = KabalaSpace.querydirs(serverdir, "", 0, size, marker, "", true, true);
                    if (queryList == null || queryList.Count == 0)
                    {
                        break;
                    }
                    stat.SaveSpaceNodeToLeveldb(queryList);

                    // A page shorter than size is the last one. After a full page another request
                    // is made, and if it comes back empty the check above stops the loop.
                    if (queryList.Count < size)
                    {
                        break;
                    }
                    // The marker has to be read before Clear, because Clear empties the list it is
                    // taken from.
                    marker = queryList[queryList.Count - 1].path;
                    queryList.Clear();
                    // Waits 200 ms before each following page request.
                    System.Threading.Thread.Sleep(200);
                }
                if (queryList != null)
                {
                    queryList.Clear();
                }
            }
            if (queryfile)
            {
                string marker = "";
                while (true)
                {
                    queryList = KabalaSpace.queryfiles(serverdir, "", 0, size, marker, "", true, true);
                    if (queryList == null || queryList.Count == 0)
                    {
                        break;
                    }
                    stat.SaveSpaceNodeToLeveldb(queryList);
                    if (queryList.Count < size)
                    {
                        break;
                    }
                    marker = queryList[queryList.Count - 1].path;
                    queryList.Clear();
                    System.Threading.Thread.Sleep(200);
                }
                if (queryList != null)
                {
                    queryList.Clear();
                    queryList = null;
                }
            }
        }

        /// <summary>
        /// Looks up the given server paths in slices of 100 and stores the returned nodes in stat.
        /// Null or empty input does nothing.
        /// </summary>
        private static void QueryServerPathAndSaved(FileSyncCompareStat stat, List<string> serverpaths)
        {
            if (stat == null)
            {
                return;
            }
            if(serverpaths == null || serverpaths.Count <= 0)
            {
                return;
            }
            int pageno = 1;
            int pagesize = 100;
            int total = serverpaths.Count;
            while (true)
            {
                // Example: 250 paths give slices [0,100), [100,200) and [200,250). On page 3, end
                // is 300 > 250, so linesize becomes 50 and the loop stops. With exactly 200 paths,
                // page 2 ends at 200 and the loop stops without an empty third request.
                int start = (pageno - 1) * pagesize;
                int end = pageno * pagesize;
                int linesize = pagesize;
                if (end > total)
                {
                    linesize = total - start;
                }
                // Each slice is saved as soon as it returns, so nodes from earlier slices stay
                // stored even if a later request throws.
                stat.SaveSpaceNodeToLeveldb(KabalaSpace.getnodes(serverpaths.GetRange(start, linesize), true));
                
                if (end >= total || linesize < pagesize)
                {
                    break;
                }
                pageno++;
            }

        }

        /// <summary>
        /// 整个目录的对比
        /// </summary>
        public static FileSyncCompareStat GetDiffObjectFromDirectoryCompare(string localdir,string serverdir)
        {
            // Full two-way compare that reads all local entries and all server nodes under
            // serverdir, then matches them both ways. Local entries with no server node, local
            // files that also exist as server files, and server nodes with no local match go into
            // the lists handed to setDiffObject. A clash between file and directory goes into none
            // of them.
            List<LFileNode> localChildrenList = null;
            FileSyncCompareStat stat = null;
            KLogs.info("[完整目录对比] 开始");
            try
            {
                List<string> uploadFileList = new List<string>();
                List<string> downloadFileList = new List<string>();
                List<string> downloadEmptyDirList = new List<string>();
                List<string> deleteFileList = new List<string>();
                List<string> deleteEmptyDirList = new List<string>();

                // stat owns the leveldb copy of the server tree, and every lookup below reads from
                // it, so both server queries must finish before matching starts.
                stat = new FileSyncCompareStat();
                kinfo("[完整目录对比] 查询本地节点信息开始", localdir);
                // Time 0 asks for every local entry, not only changed ones.
                localChildrenList = FileSyncCompare.FindDirectoryChildren(localdir,0);
                kinfo("[完整目录对比] 查询本地节点信息结束", localdir, localChildrenList.Count);
                kinfo("[完整目录对比] 查询服务器目录节点信息开始", serverdir);
                FileSyncCompare.FindServerDirectoryChildrenAndSaved(stat, serverdir, true, false);
                kinfo("[完整目录对比] 查询服务器目录节点信息结束", serverdir);
                kinfo("[完整目录对比] 查询服务器文件节点信息开始", serverdir);
                FileSyncCompare.FindServerDirectoryChildrenAndSaved(stat, serverdir, false, true);
                kinfo("[完整目录对比] 查询服务器文件节点信息结束", serverdir);

                kinfo("[完整目录对比] 对比本地列表及云端列表开始");
                string serverpath = "";
                if (localChildrenList != null)
                {
                    foreach (LFileNode lnode in localChildrenList)
                    {
                        // Builds the server path by taking the part of the local path after
                        // localdir, appending it to serverdir, and normalizing the result with
                        // parsePath.
                        serverpath = KFileTools.parsePath(serverdir + "/" + lnode.path.Substring(localdir.Length));
                        Spacenode node = stat.GetSpaceNodeInLeveldb(serverpath);
                        // With no server node, a local directory is added to downloadEmptyDirList
                        // and a local file to uploadFileList.
                        if (node == null)
                        {
                            if (lnode.isdir)
                            {
                                downloadEmptyDirList.Add(lnode.path);
                            }
                            else
                            {
                                uploadFileList.Add(lnode.path);
                            }
                        }
                        else
                        {
                            if (node.isfile)
                            {
                                // Both sides hold a file, so the path goes to downloadFileList
                                // whatever the contents. This compare never reads hashes.
                                if (!lnode.isdir)
                                {
                                    downloadFileList.Add(lnode.path);
                                }
                                else
                                {
                                    // Type conflicts between file and directory are logged, marked
                                    // as in conflict (the overlay) and left out of every list.
                                    kinfo("对比冲突-本地是目录云端是文件", lnode.path, serverpath);
                                    FileSyncStatus.AddOrUpdate(lnode.path, FileStatus.conflict);
                                }
                            }
                            else
                            {
                                // A server directory matching a local directory needs no action;
                                // only a local file in that place is a conflict.
                                if (!lnode.isdir)
                                {
                                    kinfo("对比冲突-本地文件云端是目录", lnode.path, serverpath);
                                    FileSyncStatus.AddOrUpdate(lnode.path, FileStatus.conflict);
                                }
                            }
                        }
                    }
                }
                kinfo("[完整目录对比] 对比本地列表及云端列表结束");

                kinfo("[完整目录对比] 挑选云端存在本地没有的节点开始");

                // The second pass goes over every stored server path to find nodes that have no
                // local entry.
                List<string> filepathList = stat.GetPathsInLeveldb();
                if (filepathList != null && filepathList.Count > 0)
                {
                    foreach (string filepath in filepathList)
                    {
                        Spacenode sn = stat.GetSpaceNodeInLeveldb(filepath);
                        // Reverse of the mapping above: the part of the server path after
                        // serverdir is appended to localdir.
                        string localpath = KFileTools.parsePath(localdir + "/" + sn.path.Substring(serverdir.Length));
                        LFileNode lnode = null;
                        // Matching ignores case under the current culture. A matched entry is
                        // removed, so later server nodes search a shorter list and each local
                        // entry can match only one server node.
                        for (int i = localChildrenList.Count - 1; i >= 0; i--)
                        {
                            if (localChildrenList[i].path.Equals(localpath, StringComparison.CurrentCultureIgnoreCase))
                            {
                                lnode = localChildrenList[i];
                                localChildrenList.RemoveAt(i);
                                break;
                            }
                        }
                        // Server nodes with no local match go to the delete lists, split by file
                        // or directory.
                        if (lnode == null)
                        {
                            if (sn.isfile)
                            {
                                deleteFileList.Add(sn.path);
                            }
                            else
                            {
                                deleteEmptyDirList.Add(sn.path);
                            }
                        }
                    }
                }
                kinfo("[完整目录对比] 挑选云端存在本地没有的节点结束");
                // Argument order matters: downloadFileList comes first and uploadFileList second,
                // which is not the order in which the lists were declared.
                stat.setDiffObject(downloadFileList, uploadFileList, deleteFileList, downloadEmptyDirList, deleteEmptyDirList);
                filepathList.Clear();
                filepathList = null;
                localChildrenList.Clear();
                localChildrenList = null;

                return stat;
            }
            catch (Exception e)
            {
                kerror(e, localdir, serverdir);
                // On failure, the partly filled stat is cleared before the exception is rethrown,
                // so the caller gets the exception and no stat.
                if (stat != null)
                {
                    stat.Clear();
                }
                throw e;
            }
            finally
            {
                // Runs on both success and failure, so the end of the compare is always logged.
                kinfo("[完整目录对比] 结束");
            }
        }


        public static FileSyncCompareStat DiffSubNodeOnlyUpload(string localdir, string serverdir)
        {
            
            // Incremental compare for upload-only sync. It scans only local entries written since
            // the last successful run for localdir, fetches just their server nodes, and sorts
            // them as the full compare does. Server-only nodes are never looked for.
            List<LFileNode> localChildrenList = null;
            List<string> queryServerPathList = new List<string>();
            FileSyncCompareStat stat = new FileSyncCompareStat();
            string serverpath = "";
            // The caught exception is held here rather than thrown from catch, so the cleanup in
            // finally and the end log run before it is rethrown below.
            Exception e1 = null;
            try
            {
                

                // The first call for a folder gets 0, which makes the scan below include every
                // entry.
                long lastUpTime = SyncDirLastTimes.ContainsKey(localdir) ? SyncDirLastTimes[localdir] : 0;
                kinfo("[上传对比] 查询本地路径信息开始,上次查询时间=" + KTimeTools.ConvertUnixToDateTime(lastUpTime));
                localChildrenList = FileSyncCompare.FindDirectoryChildren(localdir, SyncDirLastTimes.ContainsKey(localdir) ? SyncDirLastTimes[localdir] : 0);
                kinfo("[上传对比] 查询本地路径信息结束，查询个数=" + localChildrenList.Count);
                // Taken right after the local scan, but stored only once the compare has
                // succeeded, so the entries of a failed run are scanned again next time.
                long scanTime = KTimeTools.GetUnixTime();
                kinfo("[上传对比] 将本地路径转换为服务器路径");
                if (localChildrenList != null)
                {
                    foreach (LFileNode lnode in localChildrenList)
                    {
                        string localpath = lnode.path;
                        // Only entries under localdir get a server path to query; any others are
                        // left out of the batch.
                        if (localpath.StartsWith(localdir))
                        {
                            serverpath = KFileTools.parsePath(serverdir + "/" + localpath.Substring(localdir.Length));
                            queryServerPathList.Add(serverpath);
                        }
                    }
                }

                kinfo("[上传对比] 分批查询服务器节点信息开始,查询个数=" + queryServerPathList.Count);
                // After this, stat holds nodes only for the queried paths, so a null lookup below
                // means the server returned no node for that path.
                QueryServerPathAndSaved(stat, queryServerPathList);
                kinfo("[上传对比] 分批查询服务器节点信息结束", localdir);

                List<string> uploadFileList = new List<string>();
                List<string> downloadFileList = new List<string>();
                List<string> downloadEmptyDirList = new List<string>();

                // Same sorting as the full compare, including conflict marking, but only over the
                // changed entries.
                if (localChildrenList != null)
                {
                    foreach (LFileNode lnode in localChildrenList)
                    {
                        serverpath = KFileTools.parsePath(serverdir + "/" + lnode.path.Substring(localdir.Length));
                        Spacenode node = stat.GetSpaceNodeInLeveldb(serverpath);
                        if (node == null)
                        {
                            if (lnode.isdir)
                            {
                                downloadEmptyDirList.Add(lnode.path);
                            }
                            else
                            {
                                uploadFileList.Add(lnode.path);
                            }
                        }
                        else
                        {
                            if (node.isfile)
                            {
                                if (!lnode.isdir)
                                {
                                    downloadFileList.Add(lnode.path);
                                }
                                else
                                {
                                    kinfo("对比冲突-本地是目录云端是文件", lnode.path, serverpath);
                                    FileSyncStatus.AddOrUpdate(lnode.path, FileStatus.conflict);
                                }
                            }
                            else
                            {
                                if (!lnode.isdir)
                                {
                                    kinfo("对比冲突-本地文件云端是目录", lnode.path, serverpath);
                                    FileSyncStatus.AddOrUpdate(lnode.path, FileStatus.conflict);
                                }
                            }
                        }
                    }
                }



                // The delete lists are null because this compare never examines server-only nodes.
                stat.setDiffObject(downloadFileList, uploadFileList, null, downloadEmptyDirList, null);
                SyncDirLastTimes[localdir] = scanTime;

            }
            catch (Exception e)
            {
                e1 = e;
                kerror(e, localdir, serverdir);
            }
            finally
            {
                // Both working lists are emptied on success and on failure alike. stat itself is
                // cleared only when an exception was caught.
                if (queryServerPathList != null)
                {
                    queryServerPathList.Clear();
                }
                if (localChildrenList != null)
                {
                    localChildrenList.Clear();
                }
            }
            kinfo("[上传对比] 结束", localdir, serverdir);
            if (e1 != null)
            {
                if (stat != null)
                {
                    stat.Clear();
                }
                
                throw e1;
            }
            return stat;
        }

        /// <summary>
        /// 文件对比
        /// </summary>
        public static ConsumerType DoFileCompareWithFileSyncType(FileSyncType filesyncType, string localfile, string serverfile, Spacenode serverNode)
        {
            // Picks one action for a single file according to the sync mode. Modes other than
            // OnlyUpload and OnlyDownload use the two-way rules of GetFileCompareConsumer.
            if (filesyncType == FileSyncType.OnlyUpload)
            {
                // In upload-only mode, ignored or missing local files lead to no upload.
                if (Util.IsIgnorePath(localfile) || !KFileTools.isFile(localfile))
                {
                    return ConsumerType.Continue;
                }
                ConsumerType ctype = ConsumerType.UploadFile;
                if (serverNode == null)
                {
                    kinfo("[文件对比] [OnlyUpload] [UploadFile] [本地有云端不存在] ".ToUpper() + localfile);
                    ctype = ConsumerType.UploadFile;
                }
                else
                {
                    // A local hash equal to the server's current hash, or to any older version,
                    // leaves nothing to send. Example: with versions [A, B], a local B is skipped,
                    // while a hash matching neither is uploaded.
                    string localfilemd5 = FileSyncInfo.getMd5ForDatabaseOrFile(localfile);
                    if (localfilemd5.Equals(serverNode.datahash, StringComparison.CurrentCultureIgnoreCase))
                    {
                        ctype = ConsumerType.Continue;
                    }
                    else if (isHistoryVersionMd5(localfilemd5, serverNode.versions))
                    {
                        ctype = ConsumerType.Continue;
                    }
                    else
                    {
                        kinfo("[文件对比] [OnlyUpload] [UploadFile] [本地与云端不一致] ".ToUpper() + localfile);
                        ctype = ConsumerType.UploadFile;
                    }
                }

                return ctype;
            }
            else if (filesyncType == FileSyncType.OnlyDownload)
            {
                ConsumerType ctype = ConsumerType.DownloadFile;
                // A missing local file that is not ignored is downloaded even when serverNode is
                // null.
                if (!Util.IsIgnorePath(localfile) && !KFileTools.isFile(localfile))
                {
                    kinfo("[OnlyDownload] [DownloadFile] [本地文件不存在] ".ToUpper() + localfile);
                    return ConsumerType.DownloadFile;
                }
                // Otherwise, no server node means nothing to download, and any hash difference
                // downloads. The version history is not checked in this direction.
                if (serverNode == null)
                {
                    ctype = ConsumerType.Continue;
                }
                else if (FileSyncInfo.getMd5ForDatabaseOrFile(localfile).Equals(serverNode.datahash, StringComparison.CurrentCultureIgnoreCase))
                {
                    ctype = ConsumerType.Continue;
                }
                else
                {
                    kinfo("[OnlyDownload] [DownloadFile] [本地与云端不一致] ".ToUpper() + localfile);
                    ctype = ConsumerType.DownloadFile;
                }

                return ctype;
            }

            return GetFileCompareConsumer(localfile, serverfile, serverNode);
        }

        /// <summary>
        /// 文件对比
        /// </summary>
        public static ConsumerType GetFileCompareConsumer(string localfile, string serverfile, Spacenode serverNode)
        {

            // Two-way decision for one file. Paths are normalized first; ignored paths are
            // skipped, and a missing server node means upload before any hash is read.
            localfile = KFileTools.parsePath(localfile);
            serverfile = KFileTools.parsePath(serverfile);
            if (Util.IsIgnorePath(localfile))
            {
                return ConsumerType.Continue;
            }

            if (serverNode == null)
            {
                return ConsumerType.UploadFile;
            }

            string md5 = FileSyncInfo.getMd5ForDatabaseOrFile(localfile);

            if(KFileTools.isFile(localfile) == false)
            {
                //判断本地为从未出现的文件
                if(FileExecLogs.GetLastSwapDatahash(localfile).Length > 0)
                {
                    return ConsumerType.Continue;
                }
                kinfo("[文件对比-双向同步]-文件从未出现在本地", localfile, serverfile, "DownloadFile");
                return ConsumerType.DownloadFile;
            }

            //判断MD5是否一致
            if (md5.Equals(serverNode.datahash, StringComparison.CurrentCultureIgnoreCase))
            {
                return ConsumerType.Continue;
            }

            // If the local content equals an older server version, the server is newer and the
            // file is downloaded; any other difference is treated as a local change and uploaded.
            if (isHistoryVersionMd5(md5, serverNode.versions))
            {
                kinfo("[文件对比-双向同步]-本地为云端历史版本", localfile, serverfile, md5, "DownloadFile");
                return ConsumerType.DownloadFile;
            }

            kinfo("[文件对比-双向同步]-本地与云端不一致", localfile, serverfile, md5, "UploadFile");
            return ConsumerType.UploadFile;
        }

        public static bool isHistoryVersionMd5(string md5, List<kabala.sdk.bean.Version> versionList)
        {
            // Compares md5 with every version from index 1 on, skipping index 0 and ignoring case.
            // Example: versions [A, B, C] with md5 b returns true, md5 A returns false, and a list
            // of 0 or 1 entries always returns false.
            if (versionList != null && versionList.Count > 1)
            {
                for (int i = 1; i < versionList.Count; i++)
                {
                    if (versionList[i].datahash.Equals(md5, StringComparison.CurrentCultureIgnoreCase))
                    {
                        return true;
                    }
                }
            }
            return false;
        }
        
    }
}
