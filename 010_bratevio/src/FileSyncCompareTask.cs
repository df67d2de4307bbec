/*
 * Runs a periodic folder synchronisation that compares each configured local folder with its cloud
 * space folder and queues transfer jobs for the differences. A thread-pool loop wakes every ten
 * minutes and calls startCompare. That call uses the shared FileSync.syncTaskRunning flag and the
 * static CompareTime stamp to skip a pass while one is running or while the configured interval
 * has not yet elapsed. For each driver object, compareNodesWithFull picks an upload-only,
 * download-only or two-way routine by syncType. Each routine clears the folder's status records,
 * gets a comparison result, turns its path lists into FileSyncDocument batches for FileJob.addJob,
 * and clears the comparison result in a finally block.
 */
using kabala.sdk;
using bratevio.filesync;
using System;
using System.Collections.Generic;
using System.Threading;

namespace bratevio
{
    /// <summary>
    /// Holds only static members: the scheduling state, the ignore-path rule and the three
    /// comparison strategies with their dispatcher.
    /// </summary>
    class FileSyncCompareTask {
        /// <summary>
        /// Time stamp written at the end of each pass and read by the interval check in
        /// startCompare; it starts at zero, so the first check measures against zero.
        /// </summary>
        static long CompareTime = 0;
	
       public static void startTask()
        {
            // Uses a single pool thread that loops forever with no exit condition, so it is meant
            // to be started once.
            ThreadPool.QueueUserWorkItem(state =>
            {
                while (true)
                {
                    // 600 * 1000 ms is ten minutes; the first pass runs only after the first
                    // sleep, not at start-up.
                    Thread.Sleep(600 * 1000);
                    // Exceptions are logged and swallowed so that one failed pass does not end the
                    // loop.
                    try
                    {
                        startCompare(null,null);
                    }
                    catch (Exception e)
                    {
                        commons.KLogger.info("FileSyncCompareTask", e.ToString());
                    }
                }
            });
        }
        /// <summary>
        /// Writes informational entries to the sync log channel; infos are passed through as extra
        /// values.
        /// </summary>
        private static void kinfo(String title,params object[] infos) {
            KGlobal.kinfo(KGlobal.synclogs, title, infos);
        }
        private static void kerror(Exception e,params object[] infos) {
            KGlobal.kerror(KGlobal.synclogs,e, infos);
        }
        /// <summary>
        /// The signature fits a System.Timers elapsed handler, but neither argument is read; the
        /// background loop passes nulls.
        /// </summary>
        public static void startCompare(object source, System.Timers.ElapsedEventArgs e)
        {
            // A pass already in progress makes this call log and return, so overlapping callers do
            // nothing.
            if (FileSync.syncTaskRunning)
            {
                kinfo("同步任务正在运行中...");
                return;
            }
            // SyncInterval is taken in minutes and converted to milliseconds; with SyncInterval 30
            // the pass is skipped unless at least 1,800,000 ms have passed since CompareTime. The
            // skip log shows CompareTime plus that interval as the next expected run.
            if (com.zalsalio.kabala.commons.KTimeTools.getJavaLongTime() - CompareTime < com.zalsalio.kabala.commons.KParam.SyncInterval * 60 * 1000L)
            {
                kinfo("同步任务预计下次执行时间: "+ com.zalsalio.kabala.commons.KTimeTools.ConvertUnixToDateTime(CompareTime + com.zalsalio.kabala.commons.KParam.SyncInterval * 60 * 1000L));
                return;
            }
            // The flag is set before any work so that a second caller arriving now returns at the
            // check above.
            FileSync.syncTaskRunning = true;
            try{
                // The loop runs over this copy of fileSyncDrivers, taken at the start of the pass.
                List<FileSyncObject> drivers = new List<FileSyncObject>();
                FileSync.fileSyncDrivers.ForEach((x) => {
                    drivers.Add(x);
                });
                foreach (FileSyncObject driverObject in drivers)
                {
                    kinfo("开始同步文件夹", driverObject.local, driverObject.space, driverObject.syncType);
                    // Each folder has its own try block, so a failure is logged with the folder
                    // settings as JSON and the pass moves on to the next folder.
                    try
                    {
                        // Both ends must exist before comparing: a missing local directory or a
                        // missing cloud node throws and skips this folder.
                        if (!com.zalsalio.kabala.commons.KFileTools.isDir(driverObject.local))
                        {
                            throw new Exception("本地文件夹不存在");
                        }

                        if (KabalaSpace.getnode(driverObject.space) == null)
                        {
                            throw new Exception("云端文件夹不存在");
                        }

                        compareNodesWithFull(driverObject);
                    }
                    catch (Exception ee)
                    {
                        kerror(ee, com.zalsalio.kabala.commons.KJsonTools.ObjectToJson(driverObject));
                    }
                    kinfo("同步文件夹结束", driverObject.local, driverObject.space, driverObject.syncType);
                }
            }catch (Exception ex)
            {
                kerror(ex);
            }
            // Reached after the outer catch as well, so the flag is cleared and CompareTime is
            // stamped even when the driver loop itself throws.
            FileSync.syncTaskRunning = false;
            CompareTime = com.zalsalio.kabala.commons.KTimeTools.GetUnixTime();
        }

        /// <summary>
        /// Returns true when the general Util rule matches the path. Otherwise it compares the file
        /// extension with the driver's comma-separated ignoreType list. A path with no extension is
        /// never ignored by type. The list is split on commas only, so "tmp, log" yields " log"
        /// with its space kept.
        /// </summary>
        internal static bool isIgnorePath(FileSyncObject driverobject,String path) {
            if (Util.IsIgnorePath(path)) {
                return true;
            }
            string ext = com.zalsalio.kabala.commons.KFileTools.getFileExt(path);
            if (ext == null || ext.Length == 0) {
                return false;
            }
           return com.zalsalio.kabala.commons.KStringTools.stringExit(driverobject.ignoreType.Split(',') , ext);
        }

        /// <summary>
        /// Convenience overload that syncs the driver's own local and space roots.
        /// </summary>
        public static void compareLocalOnlyUpload(FileSyncObject driverobject) {
            compareLocalOnlyUpload(driverobject,driverobject.local,driverobject.space);
        }
        /// <summary>
        /// Upload-only mode never changes local files. It queues new local directories first, then
        /// new local files, then files present on both sides whose comparison asks for an upload.
        /// </summary>
        public static void compareLocalOnlyUpload(FileSyncObject driverobject,String local,String space) {
            kinfo("[上传同步]-开始",local,space);
            FileSyncCompareStat stat = null;
            try
            {
                /**关键步骤**/
                kinfo("[上传同步]-清理状态");
                // The status records under the local root are cleared before the comparison runs.
                FileSyncStatus.RemoveAllDirStatus(local);

                /**下面代码属于具体的文件操作*/
                kinfo("[上传同步]-开始对比");
                // Uses the upload-specific comparison; only the local-only and both-side lists are
                // read from its result.
                stat = FileSyncCompare.DiffSubNodeOnlyUpload(local, space);
                List<String> LocalFiles = stat.OnlyLocalFiles;
                List<String> LocalFolders = stat.OnlyLocalDirs;
                List<String> BothFiles = stat.BothFiles;
                kinfo("[上传同步]-对比结束","本地新增目录个数:"+LocalFolders.Count+";本地新增个数:"+ LocalFiles.Count + ";双边存在个数:"+ BothFiles.Count, local, space);
                List<FileSyncDocument> tasklist = new List<FileSyncDocument>();
                if (LocalFolders != null && LocalFolders.Count > 0)
                {
                    int index = 0;
                    foreach (String localpath in LocalFolders)
                    {
                        index++;
                        // Maps a local path to the cloud by cutting the local root prefix and
                        // appending the rest to space. For example, local "C:/data", localpath
                        // "C:/data/a/b" and space "/docs" give "/docs//a/b" before parsePath. This
                        // relies on every listed path starting with the local root.
                        String spacepath = com.zalsalio.kabala.commons.KFileTools.parsePath(space + '/' + localpath.Substring(local.Length));
                        FileSyncDocument document = new FileSyncDocument(localpath, spacepath, ConsumerType.CreateDir);
                        tasklist.Add(document);
                        kinfo("[上传同步]-添加新增目录索引[" + index + "]", localpath, spacepath);
                    }
                    // Directory creation is queued as its own batch, ahead of the file batches
                    // built below.
                    FileJob.addJob(tasklist);
                    kinfo("[上传同步]-新增目录任务加入传输队列,个数="+ tasklist.Count);
                    tasklist.Clear();
                }
                if (LocalFiles != null && LocalFiles.Count > 0) {
                    int index = 0;
                    foreach (String localpath in LocalFiles) {
                        index++;
                        // The ignore rule is applied to files only; new directories above were
                        // queued without it.
                        if (isIgnorePath(driverobject,localpath)) {
                            kinfo("[上传同步]-忽略新增文件[" +index + "]", localpath);
                            continue;
                        }
                        String spacepath = com.zalsalio.kabala.commons.KFileTools.parsePath(space + '/' + localpath.Substring(local.Length));
                        // New local files are queued as OnlyUploadFile, the upload-only variant of
                        // the consumer type.
                        FileSyncDocument document = new FileSyncDocument(localpath, spacepath, ConsumerType.OnlyUploadFile);
                        tasklist.Add(document);
                        kinfo("[上传同步]-添加新增文件索引[" + index + "]", localpath, spacepath);
                    }
                    /**加入队列*/
                    FileJob.addJob(tasklist);
                    kinfo("[上传同步]-新增文件任务加入传输队列,个数="+tasklist.Count);
                    tasklist.Clear();
                }
                if (BothFiles != null && BothFiles.Count > 0) {
                    // Collects both-side files that need no transfer; they are still passed to
                    // FileJob, marked Continue.
                    List<FileSyncDocument> donotdolist = new List<FileSyncDocument>(); 
                    int index = 0;
                    foreach (String localpath in BothFiles) {
                        index++;
                        if (isIgnorePath(driverobject, localpath)) {
                            kinfo("[上传同步]-忽略双边文件[" + index + "]", localpath);
                            continue;
                        }
                        String spacepath = com.zalsalio.kabala.commons.KFileTools.parsePath(space + '/' + localpath.Substring(local.Length));
                        // Looks up the cloud node cached in the comparison result; the value is
                        // passed on even if the lookup finds nothing.
                        kabala.sdk.bean.Spacenode spaceNode = stat.GetSpaceNodeInLeveldb(spacepath);
                        // Only an UploadFile result is acted on. Any other result, including
                        // DownloadFile, becomes Continue, so in this mode cloud changes never
                        // overwrite local files.
                        ConsumerType compareType = FileSyncCompare.DoFileCompareWithFileSyncType(FileSyncType.OnlyUpload,localpath, spacepath, spaceNode);
                        if (compareType == ConsumerType.UploadFile)
                        {
                            FileSyncDocument document = new FileSyncDocument(localpath, spacepath, ConsumerType.OnlyUploadFile);
                            tasklist.Add(document);
                            kinfo("[上传同步]-添加双边文件上传索引[" + index + "]", localpath, spacepath);
                        }
                        else {
                            FileSyncDocument document = new FileSyncDocument(localpath, spacepath, ConsumerType.Continue);
                            donotdolist.Add(document);
                        }
                    }

                    FileJob.addJob(tasklist);
                    kinfo("[上传同步]-双边文件任务加入传输队列,个数=" + tasklist.Count);
                    tasklist.Clear();
                    FileJob.addJob(donotdolist);
                    kinfo("[上传同步]-双边文件跳过传输队列,个数=" + donotdolist.Count);
                    donotdolist.Clear();
                }
            }
            catch (Exception e)
            {
                kerror(e, local, space);
            }
            finally
            {
                // stat is still null if the failure happened before the comparison returned;
                // otherwise its data is released whether or not the queueing succeeded.
                if (stat != null)
                    stat.Clear();
            }
            kinfo("[上传同步]-结束" , local,space);
        }

        public static void compareServerOnlyDownload(FileSyncObject driverobject) {
            compareServerOnlyDownload(driverobject, driverobject.local, driverobject.space);
        }
        /// <summary>
        /// Download-only mode reads the local-only lists from the comparison but never acts on
        /// them, so local additions are neither uploaded nor deleted.
        /// </summary>
        public static void compareServerOnlyDownload(FileSyncObject driverobject,String local, String space) {
            FileSyncCompareStat stat = null;
            kinfo("[下载同步]-开始",driverobject.ToString(), local, space);
            try
            {
                /**关键步骤**/
                kinfo("[下载同步]-清理状态",local,space);
                FileSyncStatus.RemoveAllDirStatus(local);

                /**下面代码属于具体的文件操作*/
                List<FileSyncDocument> localtasklist = new List<FileSyncDocument>();
                kinfo("[下载同步]-开始对比", local, space);
                // Uses the same full directory comparison as two-way mode, unlike the upload-only
                // routine.
                stat = FileSyncCompare.GetDiffObjectFromDirectoryCompare(local, space);
                List<String> SpaceFiles = stat.OnlyServerFiles;
                List<String> SpaceFolders = stat.OnlyServerDirs;
                List<String> BothFiles = stat.BothFiles;
                List<String> LocalFiles = stat.OnlyLocalFiles;
                List<String> LocalFolders = stat.OnlyLocalDirs;
                kinfo("[下载同步]-对比结束",
                    "云端新增目录个数:" + SpaceFolders.Count + ";云端新增文件个数:" + SpaceFiles.Count
                    + ";双边存在个数:" + BothFiles.Count,
                    local, space
                    );

               
                /**创建本地文件夹*/
                if (SpaceFolders != null && SpaceFolders.Count > 0)
                {
                    int index = 0;
                    foreach (String spacepath in SpaceFolders)
                    {
                        index++;
                        // Missing directories are created on disk right away rather than queued,
                        // so they exist before any download job for files inside them is added.
                        String localpath = com.zalsalio.kabala.commons.KFileTools.parsePath(local + '/' + spacepath.Substring(space.Length));
                        com.zalsalio.kabala.commons.KFileTools.createDirs(localpath);
                        kinfo("[下载同步]-创建文件夹[" + index + "]", localpath,spacepath );
                    }
                }
                /**文件夹 end*/

                if (SpaceFiles != null && SpaceFiles.Count > 0)
                {
                    int index = 0;
                    foreach (String spacepath in SpaceFiles)
                    {
                        index++;
                        String localpath = com.zalsalio.kabala.commons.KFileTools.parsePath(local + '/' + spacepath.Substring(space.Length));
                        // A cloud-only file is skipped if a local file already exists at the
                        // mapped path or if no cached cloud node is found for it.
                        if (!com.zalsalio.kabala.commons.KFileTools.isFile(localpath))
                        {
                            kabala.sdk.bean.Spacenode spaceNode = stat.GetSpaceNodeInLeveldb(spacepath);
                            if (spaceNode != null)
                            {
                                FileSyncDocument document = new FileSyncDocument(localpath, spacepath, ConsumerType.OnlyDownloadFile);
                                localtasklist.Add(document);
                                kinfo("[下载同步]-添加下载文件索引[" + index + "]", localpath, spacepath);
                            }
                        }
                    }
                    /**加入队列*/
                    FileJob.addJob(localtasklist);
                    kinfo("[下载同步]-添加云端新增下载文件任务",localtasklist.Count);
                    localtasklist.Clear();
                }

                if (BothFiles != null && BothFiles.Count > 0)
                {
                    int index = 0;
                    List<FileSyncDocument> donotdolist = new List<FileSyncDocument>();
                    // Both-side paths are local paths here and are mapped to the cloud; unlike the
                    // other two modes, this loop applies no ignore rule.
                    foreach (String localpath in BothFiles)
                    {
                        index++;
                        String spacepath = com.zalsalio.kabala.commons.KFileTools.parsePath(space + '/' + localpath.Substring(local.Length));
                        kabala.sdk.bean.Spacenode spaceNode = stat.GetSpaceNodeInLeveldb(spacepath);
                        // Only a DownloadFile result leads to a download; any other result is
                        // queued as Continue, so local changes are never uploaded in this mode.
                        ConsumerType compareType = FileSyncCompare.DoFileCompareWithFileSyncType(FileSyncType.OnlyDownload,localpath, spacepath, spaceNode);
                        if (compareType == ConsumerType.DownloadFile)
                        {
                        FileSyncDocument document = new FileSyncDocument(localpath, spacepath, ConsumerType.OnlyDownloadFile);
                        localtasklist.Add(document);
                        kinfo("[下载同步]-添加双边文件下载索引[" + index + "]", localpath, spacepath);
                        }else {
                            FileSyncDocument document = new FileSyncDocument(localpath, spacepath, ConsumerType.Continue);
                            donotdolist.Add(document);
                        }
                    }
                    /**加入队列*/
                    FileJob.addJob(localtasklist);
                    kinfo("[下载同步]-双边下载文件任务",localtasklist.Count);
                    localtasklist.Clear();

                    FileJob.addJob(donotdolist);
                    kinfo("[下载同步]-双边跳过文件任务", donotdolist.Count);
                    donotdolist.Clear();
                }
                /**end*/
            }
            catch (Exception e)
            {
                kerror(e);
            }
            finally
            {
                if(stat != null) 
                    stat.Clear();
            }
        }

        /// <summary>
        /// Chooses the strategy by syncType: OnlyUpload and OnlyDownload get their own routines,
        /// while Cache and any other value use the two-way comparison.
        /// </summary>
        public static void  compareNodesWithFull(FileSyncObject driverobject)
        {
            if (driverobject.syncType == FileSyncType.OnlyUpload)
            {
                compareLocalOnlyUpload(driverobject);
            }
            else if (driverobject.syncType == FileSyncType.Cache)
            {
                compareLocalVsSpace(driverobject);
            }
            else if (driverobject.syncType == FileSyncType.OnlyDownload)
            {
                compareServerOnlyDownload(driverobject);
            }
            else
            {

                compareLocalVsSpace(driverobject);
            }
        }

        /// <summary>
        /// Two-way mode can move files in both directions. Cloud-only items are created or
        /// downloaded locally, local-only items are created or uploaded in the cloud, and both-side
        /// files follow the per-file comparison.
        /// </summary>
        public static void compareLocalVsSpace(FileSyncObject driverobject)
        {
            String local = driverobject.local;
            String space = driverobject.space;
            kinfo("[双向同步]-开始",driverobject.ToString());
            FileSyncCompareStat stat = null;
            try
            {
                /**关键步骤**/
                kinfo("[双向同步]-清理状态",local,space);
                FileSyncStatus.RemoveAllDirStatus(local);

                /**下面代码属于具体的文件操作*/
                kinfo("[双向同步]-开始对比", local, space);
                stat = FileSyncCompare.GetDiffObjectFromDirectoryCompare(local, space);
                List<String> SpaceFiles = stat.OnlyServerFiles;
                List<String> SpaceFolders = stat.OnlyServerDirs;
                List<String> BothFiles = stat.BothFiles;
                List<String> LocalFiles = stat.OnlyLocalFiles;
                List<String> LocalFolders = stat.OnlyLocalDirs;
                kinfo("[双向同步] 对比结果", "云端新增文件个数=" + SpaceFiles.Count, "本地新增文件个数=" + LocalFiles.Count, "双边文件个数=" + BothFiles.Count, "云端新增目录个数=" + SpaceFolders.Count, "本地新增目录个数=" + LocalFolders.Count);

                /**每个任务都要定义一个队列*/
                List<FileSyncDocument> spacetasklist = new List<FileSyncDocument>();
                List<FileSyncDocument> localtasklist = new List<FileSyncDocument>();
                List<FileSyncDocument> donotdolist = new List<FileSyncDocument>();

                /**创建本地文件夹*/
                if (SpaceFolders != null && SpaceFolders.Count > 0)
                {
                    int index = 0;
                    foreach (String spacepath in SpaceFolders)
                    {
                        index++;
                        // Cloud paths are mapped back by cutting the space prefix and appending
                        // the rest to the local root; the directory is created at once.
                        String localpath = com.zalsalio.kabala.commons.KFileTools.parsePath(local + '/' + spacepath.Substring(space.Length));
                        com.zalsalio.kabala.commons.KFileTools.createDirs(localpath);
                        kinfo("[双向同步]-创建本地文件夹[" + index + "]", localpath);
                    }
                }
                /**文件夹 end*/
                
                if (SpaceFiles != null && SpaceFiles.Count > 0)
                {
                    int index = 0;
                    foreach (String spacepath in SpaceFiles)
                    {
                        index++;
                        // Unlike download-only mode, there is no check for an existing local file,
                        // and jobs use the general DownloadFile type.
                        String localpath = com.zalsalio.kabala.commons.KFileTools.parsePath(local + '/' + spacepath.Substring(space.Length));
                        kabala.sdk.bean.Spacenode spaceNode = stat.GetSpaceNodeInLeveldb(spacepath);
                        // A cloud-only file without a cached cloud node is silently left out.
                        if (spaceNode != null)
                        {
                           FileSyncDocument document = new FileSyncDocument(localpath, spacepath, ConsumerType.DownloadFile);
                           localtasklist.Add(document);
                           kinfo("[双向同步]-添加新增文件下载索引[" + index + "]", localpath, spacepath);
                        }

                    }
                    /**加入队列*/
                    FileJob.addJob(localtasklist);
                    kinfo("[文件同步]-新增文件任务队列添加 ", localtasklist.Count);
                    localtasklist.Clear();
                }

                if (LocalFolders != null && LocalFolders.Count > 0)
                {
                    int index = 0;
                    foreach (String localpath in LocalFolders)
                    {
                        index++;
                        // Local-only directories are queued for cloud creation in their own batch,
                        // ahead of the local-only file uploads.
                        String spacepath = com.zalsalio.kabala.commons.KFileTools.parsePath(space + '/' + localpath.Substring(local.Length));
                        FileSyncDocument document = new FileSyncDocument(localpath, spacepath, ConsumerType.CreateDir);
                        spacetasklist.Add(document);
                        kinfo("[双向同步]-添加云端新建目录索引[" + index + "]", localpath, spacepath);
                    }
                    FileJob.addJob(spacetasklist);
                    kinfo("[双向同步]-新增云端新建目录任务队列", spacetasklist.Count);
                    spacetasklist.Clear();
                }

                if (LocalFiles != null && LocalFiles.Count > 0)
                {
                    int index = 0;
                    foreach (String localpath in LocalFiles)
                    {
                        index++;
                        // Ignored files are logged and skipped, so they are never uploaded.
                        if(isIgnorePath(driverobject,localpath))
                        {
                            kinfo("[文件同步]-忽略的上传路径", localpath);
                            continue;
                        }
                        String spacepath = com.zalsalio.kabala.commons.KFileTools.parsePath(space + '/' + localpath.Substring(local.Length));
                        FileSyncDocument document = new FileSyncDocument(localpath, spacepath, ConsumerType.UploadFile);
                        spacetasklist.Add(document);
                        kinfo("[双向同步]-添加本地新增文件索引[" + index + "]", localpath, spacepath);
                    }
                    /**加入队列*/
                    FileJob.addJob(spacetasklist);
                    kinfo("[双向同步]-新增本地新文件上传队列,队列数=" + spacetasklist.Count);
                    spacetasklist.Clear();
                }

                if (BothFiles != null && BothFiles.Count > 0)
                {
                    int index = 0;
                    foreach (String localpath in BothFiles)
                    {
                        index++;
                        if (isIgnorePath(driverobject, localpath))
                        {
                            kinfo("[双向同步]-忽略的上传路径", localpath);
                            continue;
                        }
                        String spacepath = com.zalsalio.kabala.commons.KFileTools.parsePath(space + '/' + localpath.Substring(local.Length));
                        kabala.sdk.bean.Spacenode spaceNode = stat.GetSpaceNodeInLeveldb(spacepath);
                        // Uses the general comparison, which can return a download, an upload or
                        // neither; anything other than the two transfer types is recorded as
                        // Continue.
                        ConsumerType compareType = FileSyncCompare.GetFileCompareConsumer(localpath, spacepath, spaceNode);
                        if (compareType == ConsumerType.DownloadFile)
                        {
                            FileSyncDocument document = new FileSyncDocument(localpath, spacepath, ConsumerType.DownloadFile);
                            localtasklist.Add(document);
                            kinfo("[双向同步]-添加双边文件下载索引[" + index + "]", localpath, spacepath);
                        }
                        else if (compareType == ConsumerType.UploadFile)
                        {
                            FileSyncDocument document = new FileSyncDocument(localpath, spacepath, ConsumerType.UploadFile);
                            spacetasklist.Add(document);
                            kinfo("[双向同步]-添加双边文件上传索引[" + index + "]", localpath, spacepath);
                        }
                        else
                        {
                            FileSyncDocument document = new FileSyncDocument(localpath, spacepath, ConsumerType.Continue);
                            donotdolist.Add(document);
                            kinfo("[双向同步]-添加双边文件忽略索引[" + index + "]", localpath, spacepath);
                        }
                    }
                    /**加入队列*/
                    FileJob.addJob(spacetasklist);
                    kinfo("[双向同步]-双边文件上传队列", spacetasklist.Count);
                    spacetasklist.Clear();

                    FileJob.addJob(localtasklist);
                    kinfo("[双向同步]-双边文件下载队列",localtasklist.Count);
                    localtasklist.Clear();

                    FileJob.addJob(donotdolist);
                    kinfo("[双向同步]-双边文件跳过队列", donotdolist.Count);
                    donotdolist.Clear();
                }
            }
            catch (Exception e)
            {
                kerror(e);
            }
            finally
            {
               // Releases the comparison data on both success and failure, as the other two
               // routines do.
               if(stat != null)
                   stat.Clear();
            }
        }
    }
}
