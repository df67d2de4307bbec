/*
 * Downloads a selection of server files and folders into a local folder as a background job, with
 * progress, pause, cancel and retry. start() first walks the server tree through countFile and
 * getAllFiles, gathering every file with its size and every folder. It then queues one
 * MyDownloadJob per file, smallest first, on a named KThreadPool, creates the local folders, and
 * waits for the pool to drain. Each pool thread calls start(Spacenode), which compares the local
 * copy with the server copy, may ask the user about conflicts, downloads, and records the file as
 * success, skip or error. The shared JobStat holds these results and the status that pause, cancel
 * and running switch.
 */
using System;
using System.Collections.Generic;
using kabala.ui;
using System.Threading;
using kabala.sdk.bean;
using com.zalsalio.kabala.commons;
using commons;
using DokanNet;
using kabala.sdk;
using System.Windows.Forms;
using kabala.sdk.upload;

namespace bratevio.dokan.offline
{
    public class OfflineCacheJobImpl: JobInterface
    {
        /// <summary>
        /// Parent of the first selected server path; every server path is mapped to a local path by
        /// replacing this prefix with localFolder.
        /// </summary>
        private string serverFolder = "";
        private string localFolder = "";
        private string[] serverpathArray;
        private JobStat jobStat;
        /// <summary>
        /// One entry per file to download, as { server path, size as text }; the size text is
        /// parsed back for sorting.
        /// </summary>
        private List<string[]> serverpaths = new List<string[]>();
        private DialogResult dialogResult = DialogResult.OK;
        /// <summary>
        /// Serialises the conflict dialog across pool threads and guards dialogResult and
        /// isContinue, so at most one prompt is open at a time.
        /// </summary>
        private readonly object dialogLock = new object();
        /// <summary>
        /// Guards the three result lists in jobStat, which several pool threads append to.
        /// </summary>
        private readonly object resultLock = new object();
        /// <summary>
        /// Set once the user ticks the remember option; after that, each later conflict reuses the
        /// last dialogResult without showing the dialog.
        /// </summary>
        private bool isContinue = false;
        private List<String> serverfolders = new List<string>();
        /// <summary>
        /// Every node found while counting, keyed by lower-cased path, so a queued file's node can
        /// be found from its path.
        /// </summary>
        Dictionary<string, Spacenode> ServerNodes = new Dictionary<string, Spacenode>();
        private String PoolName = "pool_offlinedownload";
        /// <summary>
        /// Bytes of files already finished or skipped; downloadsize adds the bytes read so far of
        /// the file in progress.
        /// </summary>
        private long currentsize = 0;
        private long downloadsize = 0;
        private long totalsize = 0;
        int ThreadCount = KParam.JobThreadCount;
        CheckFromLocal checkFromLocal;
        private Form showForm;
        public void setDownloadFormLocal(CheckFromLocal checkFromLocal)
        {
            this.checkFromLocal = checkFromLocal;
        }
        public OfflineCacheJobImpl(String localFolder, string[] serverpathArray)
        {
            this.localFolder = localFolder;
            this.serverpathArray = serverpathArray;
            // With an empty or null selection serverFolder stays "", and countFile collects
            // nothing.
            if (serverpathArray != null && serverpathArray.Length>0)
            {
                serverFolder = KFileTools.getParentPath(serverpathArray[0]);
            }
            jobStat = new JobStat();
            jobStat.title = KLanguage.getValue("k.title.download");
            jobStat.status = JobStatus.RUNNING;
            jobStat.successDatas = new List<string[]>();
            jobStat.errorDatas = new List<string[]>();
            jobStat.skipDatas = new List<string[]>();
        }
        public void countFile()
        {
            // Only the selected top-level entries are looked up here; getAllFiles walks folders
            // recursively, and paths the server cannot resolve are left out.
            if (serverpathArray != null && serverpathArray.Length > 0)
            {
                Spacenode node = null;
                for (int i = 0; i < serverpathArray.Length; i++)
                {
                    node = KabalaSpace.getnode(serverpathArray[i]);
                    if (node != null)
                    {
                        addNode(ServerNodes, node);
                        if (node.isfile)
                        {
                            serverpaths.Add(new string[] { node.path, node.datasize + "" });
                            totalsize += node.datasize;
                        }
                        else
                        {
                            getAllFiles(node.path);
                            serverfolders.Add(node.path);
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// Number of jobs still queued in this job's pool, or 0 when the pool reports no
        /// statistics.
        /// </summary>
        public int getWaitSize()
        {
            Dictionary<string, int> statistics = KThreadPool.stat(PoolName);
            if (statistics != null && statistics.ContainsKey("todoCount"))
            {
                return statistics["todoCount"];
            }
            return 0;
        }
        /// <summary>
        /// True when the pool has nothing queued and nothing running; missing counters count as 0.
        /// </summary>
        public bool isJobOver()
        {
            int todoSize = 0;
            int doingSize = 0;
            Dictionary<string, int> statistics = KThreadPool.stat(PoolName);
            if (statistics != null && statistics.ContainsKey("doingCount"))
            {
                doingSize = statistics["doingCount"];
            }
            if (statistics != null && statistics.ContainsKey("todoCount"))
            {
                todoSize = statistics["todoCount"];
            }
            return (doingSize + todoSize) == 0;
        }
        public void getAllFiles(string dirpath)
        {
            // Each child file adds its size to totalsize; each child folder is walked first and
            // recorded after its contents, so deeper folders come before their parents in
            // serverfolders.
            List<Spacenode> nodes = KabalaSpace.listdir(dirpath, true, true, true);
            if (nodes != null && nodes.Count > 0)
            {
                foreach (Spacenode node in nodes)
                {
                    addNode(ServerNodes, node);
                    if (node.isfile)
                    {
                        serverpaths.Add(new string[] { node.path, node.datasize + "" });
                        totalsize += node.datasize;
                    }
                    else
                    {
                        getAllFiles(node.path);
                        serverfolders.Add(node.path);
                    }
                }
            }
        }
        /// <summary>
        /// Replaces any entry already stored under the same lower-cased path, so the last node seen
        /// for a path wins.
        /// </summary>
        private void addNode(Dictionary<string, Spacenode> ServerNodes, Spacenode node)
        {
            string path = node.path.ToLower();
            if (ServerNodes.ContainsKey(path))
            {
                ServerNodes.Remove(path);
            }
            ServerNodes.Add(path, node);
        }
        public void start()
        {
            jobStat.srcpath = KLanguage.getValue("k.job.count");
            countFile();
            KThreadPool.create(PoolName, ThreadCount);
            // Sorts ascending by size, so the smallest files are queued first; sizes are text and
            // are parsed with toLong for the comparison.
            serverpaths.Sort(delegate (string[] data, string[] data1) {
                return KStringTools.toLong(data[1]).CompareTo(KStringTools.toLong(data1[1]));
            });
            for (int i = 0; i < serverpaths.Count; i++)
            {
                try
                {
                    // Pause and cancel are checked only between submissions; jobs already handed
                    // to the pool still run.
                    while (jobStat.status == JobStatus.PAUSED)
                    {
                        Thread.Sleep(1000);
                    }
                    if (jobStat.status == JobStatus.CANCELLED)
                    {
                        //结束原因
                        jobStat.status = JobStatus.EXIT;
                        return;
                    }
                    // Holds back submission while more than twice ThreadCount jobs are waiting;
                    // with ThreadCount 4, a new job is queued only once 8 or fewer are waiting.
                    while (getWaitSize() > 2 * ThreadCount)
                    {
                        Thread.Sleep(200);
                    }
                    // The node is looked up by the lower-cased path, which is the key addNode
                    // used.
                    KThreadPool.newJob(PoolName, new MyDownloadJob(this, ServerNodes[serverpaths[i][0].ToLower()]));
                }
                catch (Exception e)
                {
                    KLogs.error(e);
                }
            }
            //检测本地文件的创建问题
            string folderpath = "";
            for (int j = 0; j < serverfolders.Count; j++)
            {
                try
                {
                    // Folders are created after every file job has been queued, which covers
                    // folders with no files too; only folders under serverFolder are mapped.
                    if (serverfolders[j].StartsWith(serverFolder))
                    {
                        folderpath = localFolder + serverfolders[j].Substring(serverFolder.Length);
                        if (!KFileTools.isDir(folderpath))
                        {
                            KFileTools.createDirs(folderpath);
                        }
                    }
                }
                catch (Exception e1)
                {
                    KLogs.error(e1);
                }
            }
            // Polls every 500 ms until the pool is idle, then reports through the tray whether any
            // file ended in errorDatas.
            while (!isJobOver())
            {
                Thread.Sleep(500);
            }
            jobStat.status = JobStatus.FINISHED;
            if (jobStat.errorDatas!=null && jobStat.errorDatas.Count>0)
            {
                Tray.error(KLanguage.getValue("e.1006"));
            }
            else
            {
                Tray.ShowSuccessInfo(KLanguage.getValue("k.downloadready"));
            }
        }
        /// <summary>
        /// Downloads one file and records its outcome; runs on a pool thread, or directly from
        /// handleError. Every path through it adds the file to exactly one of the success, skip or
        /// error lists, except for a null node.
        /// </summary>
        public void start(Spacenode node)
        {
            string path = "";
            if (node == null)
            {
                return;
            }
            // Progress of the previous file is already counted in currentsize, so the partial
            // count starts again from zero.
            this.downloadsize = 0;
            string serverpath = node.path;
            try
            {
                // Example: serverFolder "/a", server path "/a/b/c.txt" and localFolder "D:\\x"
                // give "D:\\x/b/c.txt" before parsePath.
                path = KFileTools.parsePath(localFolder + serverpath.Substring(serverFolder.Length));
                jobStat.srcpath = serverpath;
                jobStat.destpath = path;
                string name = KFileTools.getName(serverpath);
                string dirpath = KFileTools.getParentPath(path);
                setCurrentProgress(0, node.datasize, "0M/s");
                //文件检测:包括冲突检测和重复下载
                if (KFileTools.isFile(path))
                {
                    string localDataHash = DokanIO.GetFileDatahash(path);
                    // Same content as the server: recorded as skipped, and its size is added to
                    // finished bytes so the totals still reach 100%.
                    if (localDataHash.Equals(node.datahash, StringComparison.CurrentCultureIgnoreCase))
                    {
                        lock (resultLock) { jobStat.skipDatas.Add(new string[] { serverpath, path }); }
                        currentsize += node.datasize;
                        downloadsize = 0;
                        return;
                    }
                    // The local file matches an older server version, so it is moved to the
                    // recycled area and the current version is downloaded over it.
                    if (FileSyncCompare.isHistoryVersionMd5(localDataHash, node.versions))
                    {
                        DokanIO.DeleteFileToRecycled(-1, path);
                    }
                    else
                    {
                        Spacenode tmpNode = DokanIO.GetLocalSwapInfo(path);
                        // Matches when the recorded swap info for this local file has the server's
                        // current hash; with no swap info the compare is against "" and this skip
                        // is not taken.
                        if (Object.Equals((tmpNode != null ? tmpNode.datahash : ""), node.datahash))
                        {
                            lock (resultLock) { jobStat.skipDatas.Add(new string[] { serverpath, path }); }
                            currentsize += node.datasize;
                            downloadsize = 0;
                            return;
                        }
                        DialogResult choice;
                        lock (dialogLock)
                        {
                            if (!isContinue)
                            {
                                string localname = KFileTools.getName(path);
                                string clientname = KabalaSession.getAccesskeyUserName().Replace("/", "_") + "_本地副本_"+localname;
                                ProcessMsgForm processMsgForm = new ProcessMsgForm("冲突提示", localname + "\n\n"+ "本地文件来源与服务器当前版本及历史版本均不匹配，请选择您的操作方式",
                                    "/icon/openserver.png", "覆盖本地文件", "/icon/diff.png", "保留副本并下载", "/icon/skip.png", "跳过",true);
                                dialogResult = processMsgForm.ShowDialog();
                                if (processMsgForm.isRemenberMe())
                                {
                                    isContinue = true;
                                }
                            }
                            choice = dialogResult;
                        }
                        //查看远程不做任何操作
                        if (choice == DialogResult.OK)
                        {
                            lock (resultLock) { jobStat.skipDatas.Add(new string[] { serverpath, path }); }
                            currentsize += node.datasize;
                            downloadsize = 0;
                            return;
                        }
                        //查看本地删除远程下载
                        else if (choice == DialogResult.No)
                        {
                            DokanIO.DeleteFileToRecycled(-1, path);
                            
                        }
                        else if (choice == DialogResult.Yes)
                        {
                            String localname = KFileTools.getName(path);
                            // The new name joins the user name with "/" replaced, a timestamp and
                            // the old name, so copies kept at different times do not collide.
                            String clientname = KabalaSession.getAccesskeyUserName().Replace("/", "_") +"_"+KTimeTools.getTimeString("yyyyMMddHHmmss")+ "_" + localname;
                            KFileTools.renameFile(path, clientname);
                            // Clears the swap record for the path, because the file now stored
                            // there will be the downloaded one.
                            DokanIO.SetLocalSwapInfo(path, null);
                        }
                    }
                }
                // Feeds each progress report into downloadsize and the current-file text that
                // stat() shows.
                KabalaUploader.ProgressEventReportDelegate progressNotificationDelegate = delegate (object sender, ProgressEventArgs args)
                {
                    setCurrentProgress(args.dataread, args.datasize, args.speed);
                };
                // Fetches a download URL for this exact hash, then downloads to the local path; a
                // dated folder under the recycled directory is passed as the last argument.
                Download download = KabalaSpace.askdownload(serverpath, node.datahash);
                new KabalaDownload().download(path, download.url, node.datasize, progressNotificationDelegate,3,true, (DokanPath.GetDokanRecycledDirectory() + "/" + KTimeTools.getTimeString("yyyyMMdd")));
                lock (resultLock) { jobStat.successDatas.Add(new string[] { serverpath, path }); }
                currentsize += node.datasize;
                downloadsize = 0;
            }
            catch (Exception e)
            {
                KLogs.error(e);
                // Error entries keep server path, message, local path, size and hash; handleError
                // reads only the server path. The local path is "" if the failure came before it
                // was built.
                lock (resultLock) { jobStat.errorDatas.Add(new string[] { serverpath, e.Message, path, node.datasize + "", node.datahash}); }
            }
        }
        /// <summary>
        /// Adds the finished bytes and the current file's partial bytes, shown against totalsize.
        /// </summary>
        private string getTotalProgress()
        {
            return (KStringTools.formatSize(currentsize + downloadsize) + "/" + KStringTools.formatSize(totalsize));
        }
        private string getTotalNumber()
        {
            // Remaining is the file count minus success, failed and skipped entries.
            return KLanguage.getValue("k.success") + " " + jobStat.successDatas.Count + ", " + KLanguage.getValue("k.failed") + " " + jobStat.errorDatas.Count + ", " + KLanguage.getValue("k.skip") + " " + jobStat.skipDatas.Count + ", " + KLanguage.getValue("k.remain") + " " + (serverpaths.Count - jobStat.successDatas.Count - jobStat.errorDatas.Count - jobStat.skipDatas.Count);
        }
        /// <summary>
        /// Example: 30 MB finished plus 10 MB of the current file, out of 200 MB, gives 40*100/200
        /// = 20. An empty job gives 0, and the result is capped at 100.
        /// </summary>
        private int getPercent()
        {
            if (totalsize == 0)
            {
                return 0;
            }
            long size = currentsize + downloadsize;
            int persent = (int)(size * 100 / totalsize);
            if (persent > 100)
            {
                persent = 100;
            }
            return persent;
        }
        private void setCurrentProgress(long dataread, long datasize, String speed)
        {
            downloadsize = dataread;
            string str = KStringTools.formatSize(dataread) + "/" + KStringTools.formatSize(datasize) + " " + speed;
            jobStat.currentprogress = str;
        }
        /// <summary>
        /// Refreshes the derived totals just before returning the shared JobStat.
        /// </summary>
        public JobStat stat()
        {
            jobStat.totalprogress = getTotalProgress();
            jobStat.totalnumber = getTotalNumber();
            jobStat.precent = getPercent();
            return jobStat;
        }
        public void pause()
        {
            jobStat.status = JobStatus.PAUSED;
        }
        public void cancel()
        {
            jobStat.status = JobStatus.CANCELLED;
        }
        public void running()
        {
            jobStat.status = JobStatus.RUNNING;            
        }

        public bool isExit()
        {
            return jobStat.status == JobStatus.EXIT;
        }
        /// <summary>
        /// Retries every failed file: it takes the failed server paths, clears errorDatas, fetches
        /// fresh nodes and calls start(Spacenode) for each in turn on the calling thread. Files
        /// that fail again are added back to errorDatas.
        /// </summary>
        public void handleError()
        {
            jobStat.status = JobStatus.RUNNING;
            string[][] errorDatas = jobStat.errorDatas.ToArray();
            jobStat.errorDatas.Clear();
            List<string> paths = new List<string>();
            if (errorDatas != null && errorDatas.Length > 0)
            {
                for (int i = 0; i < errorDatas.Length; i++)
                {
                    paths.Add(errorDatas[i][0]);
                }
            }
            List<Spacenode> nodes = KabalaUtils.getspacenodes(paths, 1000, true);
            if (nodes != null)
            {
                for (int i = 0; i < nodes.Count; i++)
                {
                    while (jobStat.status == JobStatus.PAUSED)
                    {
                        Thread.Sleep(1000);
                    }
                    if (jobStat.status == JobStatus.CANCELLED)
                    {
                        break;
                    }//下载文件使用
                    start(nodes[i]);
                }
            }
            // The retries run on this thread, but the wait also covers jobs from start() that the
            // pool may still be running.
            while (!isJobOver())
            {
                Thread.Sleep(500);
            }
            jobStat.status = JobStatus.FINISHED;
        }
        public void setForm(Form form)
        {
            showForm = form;
        }
    }

    /// <summary>
    /// Pool task that carries one node and, when the pool runs it, hands it back to the owning
    /// job's start(Spacenode).
    /// </summary>
    class MyDownloadJob : KJob
    {
        private OfflineCacheJobImpl job;
        private Spacenode node;
        public MyDownloadJob(OfflineCacheJobImpl job, Spacenode node)
        {
            this.job = job;
            this.node = node;
        }

        public void execute()
        {
            job.start(node);
        }
    }
}
