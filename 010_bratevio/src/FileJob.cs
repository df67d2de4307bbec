/*
 * Queues sync documents and runs them on a bounded task scheduler. addJob filters documents
 * through ignoredJob and the listener chosen by GetJobCallback, then hands them to FileSyncTask.
 * Startup registers two caches and starts LaunchJob, a background loop that pulls a batch every
 * five seconds, filters it again and starts a MyJob per document through a LimitedScheduler built
 * with a concurrency of three. The DocumentInJob cache marks ids as already dispatched. The
 * DocumentInJobProgress cache holds one Progress per id, updated by progress callbacks and merged
 * into UI rows by refreshProgress.
 */
using com.zalsalio.kabala.commons;
using commons;
using kabala.sdk.bean;
using kabala.sdk.upload;
using bratevio.dokan;
using bratevio.filesync;
using bratevio.transfer;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace bratevio
{
    public class FileJob
    {
        // 工作并发线程数
        private static int ThreadConcurrency = 3;
        /// <summary>
        /// Compared with limitedScheduler.CurrentCount. At or above this value, LaunchJob takes no
        /// new batch on that pass.
        /// </summary>
        private static int MaxAccpetCount    = 30;
        /// <summary>
        /// The scheduler and the factory are shared by every dispatched job. The scheduler is
        /// constructed with ThreadConcurrency, which is 3.
        /// </summary>
        private static LimitedScheduler limitedScheduler = new LimitedScheduler(ThreadConcurrency);
        private static TaskFactory taskFactory = new TaskFactory(limitedScheduler);
        /// <summary>
        /// Used only by getWaitSize to look up statistics.
        /// </summary>
        private static String PoolName = "kfilejob_threadpool";
        // 磁盘WorkDocument中的文档键
        private static String DocumentInJobProgress = "kfilejob.progress";
        /// <summary>
        /// Public key of the cache that marks a document id as already dispatched.
        /// </summary>
        public static String DocumentInJob = "kfilejob";
        

        private static HashSet<string> progressSets = new HashSet<String>();

        /// <summary>
        /// 获取一个有效的业务消费者
        /// </summary>
        /// <param name="fsdoc"></param>
        /// <returns></returns>
        public static FileJobExecuteEvent GetJobCallback(FileSyncDocument fsdoc)
        {
            // 云盘磁盘
            if (DokanPath.InDokanWorkDirectory(fsdoc.local))
            {
                // A path in the Dokan work directory gets the Dokan listener even if it also maps
                // to a sync object.
                return new DokanFileJobCallback();
            }
            // 同步磁盘
            string fid = FileSync.GetSyncObjectIdFromLocalPath(fsdoc.local);
            if (fid == null || fid.Length == 0)
            {
                // A path that maps to no sync object yields null. Both addJob and LaunchJob then
                // let the job through without listener checks.
                return null;
            }
            return new FileSyncFileJobCallback();
        }
        /// <summary>
        /// 当前文档是否属于被忽略文档
        /// </summary>
        /// <param name="document"></param>
        /// <returns></returns>
        public static bool ignoredJob(FileSyncDocument document)
        {
            try
            {
                // 文件存在，并且名字不是“desktop.ini”
                if (document.type == ConsumerType.UploadFile)
                {
                    if (KStringTools.eq(KFileTools.getName(document.local), "desktop.ini"))
                    {
                        if (DokanPath.InDokanWorkDirectory(document.local))
                        {
                            // Only UploadFile jobs for desktop.ini inside the Dokan work directory
                            // can be ignored, and only when the file sits at most two levels down.
                            // The +1 drops the separator after the work directory. For example,
                            // work\a\desktop.ini splits into ["a","desktop.ini"], length 2, so it
                            // is ignored; work\a\b\desktop.ini gives length 3 and is kept.
                            string[] paths = document.local.Substring(DokanPath.GetDokanWorkDirectory().Length + 1).Split(Path.DirectorySeparatorChar);
                            return paths.Length <= 2;
                        }
                    }
                    else
                    {
                        return false;
                    }
                }
                return false;
            }
            catch(Exception e)
            {
                // Any exception means the document is not ignored.
                KLogs.error(e);
                return false;
            }
        }

        /// <summary>
        /// 添加一个工作文件
        /// </summary>
        /// <param name="document"></param>
        public static void addJob(FileSyncDocument document)
        {
            try
            {
                if (ignoredJob(document))
                {
                    KLogs.info("忽略的文档同步类型", document.ToString());
                    return;
                }
                FileJobExecuteEvent evet = GetJobCallback(document);
                // The document is queued when there is no listener, or when OnNewJobBefore returns
                // true.
                if (evet == null || evet.OnNewJobBefore(document))
                {
                    FileSyncTask.AddSyncTask(document);
                }
            }
            catch (Exception e)
            {
                KLogs.error(e);
            }
        }
        /// <summary>
        /// 添加工作
        /// </summary>
        /// <param name="document"></param>
        public static void addJob(List<FileSyncDocument> documents)
        {
            // Walks backwards so that RemoveAt does not shift items not yet visited. The caller's
            // list is changed in place, and what remains is queued in one call. Unlike the single
            // overload, exceptions propagate to the caller.
            for(int i = documents.Count - 1; i >= 0; i--)
            {
                FileSyncDocument document = documents[i];
                if (ignoredJob(document))
                {
                    KLogs.info("忽略的文档同步类型", document.ToString());
                    documents.RemoveAt(i);
                    continue;
                }
                FileJobExecuteEvent evet = GetJobCallback(document);
                if (evet != null && !evet.OnNewJobBefore(document))
                {
                    documents.RemoveAt(i);
                }
            }
            FileSyncTask.AddSyncTask(documents);
        }
        /// <summary>
        /// 加入工作队列
        /// </summary>
        public static void Startup()
        {
            // Progress entries are registered with 60 * 30 = 1800, against 30 for the dispatch
            // markers. A progress entry therefore outlives its marker by a factor of sixty.
            KCacheTools.registerCache(DocumentInJobProgress, 60 * 30);
            KCacheTools.registerCache(DocumentInJob,30);
            // LaunchJob never returns, so it runs on its own background thread, which does not
            // keep the process alive.
            new Thread(()=> {
                LaunchJob();
            }) { IsBackground = true }.Start();
        }
        /// <summary>
        /// 获取任务等待数量
        /// </summary>
        /// <returns></returns>
        public static int getWaitSize()
        {
            Dictionary<string, int> stat = KThreadPool.stat(PoolName);
            if (stat != null && stat.ContainsKey("todoCount")) {
                return stat["todoCount"];
            }
            return 0;
        }

        /// <summary>
        /// 检查是是否有工作
        /// </summary>
        public static void LaunchJob()
        {
            List<FileSyncDocument> documents = null;
            while (true)
            {
                try
                {
                    // The scheduler's current count gates intake. A full scheduler skips the batch
                    // and retries after the sleep below.
                    int fUseThreads = limitedScheduler.CurrentCount;
                    // 如果超过并发则不分配工作
                    if (fUseThreads >= MaxAccpetCount)
                    {
                        KLogs.info("FileJob 工作队列已满(" + fUseThreads + "/" + MaxAccpetCount + "),等待任务调度...");
                    }
                    else
                    {
                        // 从任务列表中获取一批任务
                        documents = FileSyncTask.getSyncTask();
                        if (documents != null && documents.Count > 0)
                        {
                            KLogs.info("FileJob AccpetCount " + MaxAccpetCount + ";Runing " + fUseThreads + "; Join " + documents.Count);
                            foreach (FileSyncDocument document in documents)
                            {
                                // 已执行的任务在缓存期内不再执行
                                if (KCacheTools.containsMyCache(DocumentInJob, document.id))
                                {
                                    continue;
                                }
                                // 业务类型
                                FileJobExecuteEvent jobCallback = GetJobCallback(document);
                                // 如果消费者处理不了,则抛弃任务
                                if (jobCallback != null && !jobCallback.OnDoJobBefore(document)){
                                    // 设置任务已经被执行
                                    KCacheTools.setMyCache(DocumentInJob, document.id,"");
                                    // 移除任务
                                    FileSyncTask.RemoveSyncTask(document.id);
                                    continue;
                                }
                                // 针对上传操作,如果文件不存在则移除任务
                                if(document.type== ConsumerType.UploadFile && !KFileTools.isFile(document.local))
                                {
                                    // 设置任务已经被执行
                                    KCacheTools.setMyCache(DocumentInJob, document.id, "");
                                    // 移除任务
                                    FileSyncTask.RemoveSyncTask(document.id);
                                    continue;
                                }
                                //初始化进度对象
                                initDocumentProgress(document);
                                // 进度响应器
                                KabalaUploader.ProgressEventReportDelegate progressDelegate = new KabalaUploader.ProgressEventReportDelegate(delegate (Object sender, ProgressEventArgs args)
                                {
                                    // Each report updates the cached Progress for this document's
                                    // id.
                                    refershDocumentProgress(document.id, document.local, document.space, args);
                                });
                                // 开启一个执行线程
                                // 工作任务执行日志，用于进度效果
                                KLogs.info("FileJob 加入队列 [" + document.type + "] " + document.local);
                                // MyJob receives the document and its progress delegate.
                                MyJob job = new MyJob(document, progressDelegate);
                                // The task is started without waiting for it. The id is then
                                // marked and removed from FileSyncTask straight away, so a later
                                // batch within the marker's lifetime skips it even while it is
                                // still queued or running.
                                taskFactory.StartNew(()=> {
                                    job.execute();
                                });
                                // 设置任务已经被执行
                                KCacheTools.setMyCache(DocumentInJob, document.id, "");
                                // 移除任务
                                FileSyncTask.RemoveSyncTask(document.id);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    KLogs.error(e);
                }
                // The queue is polled every 5 s, also after an exception.
                Thread.Sleep(5 * 1000);
            }
        }

        /// <summary>
        /// 响应器获取进度响应对象
        /// </summary>
        /// <returns></returns>
        public static KabalaUploader.ProgressEventReportDelegate GetProgressEventReportDelegate(FileSyncDocument document)
        {
            return new KabalaUploader.ProgressEventReportDelegate(delegate (Object sender, ProgressEventArgs args)
            {
                refershDocumentProgress(document.id, document.local, document.space, args);
            });
        }

        /// <summary>
        /// 刷新任务进度
        /// </summary>
        /// <param name="list"></param>
        /// <returns></returns>
        public static List<Dictionary<string,Object>> refreshProgress(List<Dictionary<string,Object>> list)
        {
            if (list != null && list.Count > 0)
            {
                // 刷新进度
                for(int i=0;i< list.Count; i++)
                {
                    // Rows whose id has a cached Progress take its status, speed and percent.
                    // showpercent is set only when the total size is known, for example
                    // "1.2MB/4MB".
                    string id = KJsonTools.getValue(list[i], "id");
                    if (KCacheTools.containsMyCache(DocumentInJobProgress, id))
                    {
                        Progress progress = KCacheTools.getMyCache(DocumentInJobProgress, id) as Progress;
                        list[i]["status"] = progress.status;
                        list[i]["speed"] = progress.speed;
                        list[i]["percent"] = progress.percent;
                        if (progress.totalsize > 0)
                        {
                            list[i]["showpercent"] = KStringTools.formatSize(progress.readsize) +"/"+ KStringTools.formatSize(progress.totalsize);
                        }
                    }
                }
                // Sorts in place, by descending percent and then by descending status. Rows at 80
                // and 30 give 30 - 80 = -50, so the row at 80 comes first.
                list.Sort(delegate (Dictionary<string, Object> map, Dictionary<string, Object> map1) {
                    int percent = KStringTools.toInt(KJsonTools.getValue(map, "percent"));
                    int percent1 = KStringTools.toInt(KJsonTools.getValue(map1, "percent"));
                    if (percent1 == percent)
                    {
                        int status = KStringTools.toInt(KJsonTools.getValue(map, "status"));
                        int status1 = KStringTools.toInt(KJsonTools.getValue(map1, "status"));
                        return status1 - status;
                    }
                    return percent1 - percent;
                });
            }
            return list;
        }

        /// <summary>
        /// 进度刷新事件通知
        /// </summary>
        /// <param name="local"></param>
        /// <param name="args"></param>
        public static void refershDocumentProgress(String id,String local,String space, ProgressEventArgs args)
        {
            try
            { 
                // The first report for an id creates its entry, using args.datasize as the total.
                if (!KCacheTools.containsMyCache(DocumentInJobProgress,id))
                {
                    initDocumentProgress(id, local, space, args.datasize);
                }
                Progress progress = KCacheTools.getMyCache(DocumentInJobProgress, id) as Progress;
                // totalsize accepts any positive datasize. readsize and percent only ever grow, so
                // a late or repeated report cannot move the bar back.
                if (args.datasize > 0)
                {
                    progress.totalsize = args.datasize;
                }
                if (args.dataread > progress.readsize)
                {
                    progress.readsize = args.dataread;
                }
                if (args.getPercent() > progress.percent)
                {
                    progress.percent = args.getPercent();
                }
                progress.speed = args.speed;
                // Every report, even one with zero progress, marks the entry as transferring and
                // refreshes it in the cache.
                progress.status= Progress.STATUS_TRANSFER;
                KCacheTools.setMyCache(DocumentInJobProgress, id, progress);
            }
            catch (Exception e){
                KLogs.error(e);
            }
        }
        /// <summary>
        /// 文档初始化
        /// </summary>
        /// <param name="document"></param>
        private static void initDocumentProgress(FileSyncDocument document)
        {
            // Uses the local file's current size as the initial total.
            initDocumentProgress(document.id, document.local, document.space, KFileTools.getFileSize(document.local));
        }
        /// <summary>
        /// 根据本机大小设置进度对象
        /// </summary>
        private static void initDocumentProgress(String id,String local,String space,long totalsize)
        {
            // 缓存已有相关信息则不再初始化
            if (KCacheTools.containsMyCache(DocumentInJobProgress, id))
            {
                return;
            }
            // Paths are normalized through ParsePath before being stored for display.
            Progress progress = new Progress();
            progress.local = KStringTools.ParsePath(local);
            progress.space = KStringTools.ParsePath(space);
            progress.readsize = 0;
            // 如果不设置大小，默认为 本地文件大小,操做过程中会更新进度
            if (totalsize > 0)
            {
                progress.totalsize = totalsize;
            }
            progress.percent = 0;
            progress.speed = "";
            // New entries start in STATUS_WAIT, with readsize and percent at 0 and a Unix creation
            // time.
            progress.status = Progress.STATUS_WAIT;
            progress.time = KTimeTools.GetUnixTime();
            KCacheTools.setMyCache(DocumentInJobProgress, id, progress);
        }
    }
}
