/*
 * Downloads remote files and folder trees into a local folder, keeping each path relative to the
 * parent of the first server path. start first walks the server paths through countFile and
 * getAllFiles. That walk collects files with their sizes, the folders, and a lookup of nodes by
 * lowercase path. It then sorts the files by size and queues each one as a MyDownloadJob on a
 * named thread pool, holding back when the queue grows. Worker threads run start(Spacenode), which
 * skips identical local files, settles conflicts through one shared dialog, and copies or
 * downloads the file. stat reads the shared progress fields and result lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using kabala.sdk;
using com.zalsalio.kabala.commons;
using commons;
using kabala.sdk.bean;
using kabala.sdk.upload;

namespace kabala.ui
{
    public class DownloadJobImpl: JobInterface
    {
        /// <summary>
        /// When true, Util.createInfoFile runs for each file that is downloaded or skipped as
        /// identical, but not for files skipped after a conflict.
        /// </summary>
        private bool createInfoFile;
        private string[] serverpathArray;
        /// <summary>
        /// The prefix cut from every server path to build the local path. For example, server
        /// folder /a with local folder D:\x maps /a/b/c.txt to D:\x/b/c.txt before parsePath runs.
        /// </summary>
        string serverFolder = "";
        string localFolder = "";
        /// <summary>
        /// Each entry is {path, size as a string}; start parses the size back to sort the entries.
        /// </summary>
        List<string[]> serverpaths = new List<string[]>();
        List<string> serverfolders = new List<string>();
        /// <summary>
        /// Keyed by the lowercase path. addNode replaces an older entry for the same path, so the
        /// last node seen wins.
        /// </summary>
        Dictionary<string, Spacenode> ServerNodes = new Dictionary<string, Spacenode>();
        private JobStat jobStat;
        /// <summary>
        /// Becomes true once the user ticks the dialog's remember option. After that, the stored
        /// isSkip answer is reused without showing the dialog again.
        /// </summary>
        bool isContinue = false;
        bool isSkip = true;
        /// <summary>
        /// Bytes of finished files, whether downloaded or skipped. downloadsize holds the bytes
        /// read so far of the file in progress, and their sum measured against totalsize gives the
        /// overall progress.
        /// </summary>
        long currentsize = 0;
        long downloadsize = 0;
        long totalsize = 0;
        CheckFromLocal checkFromLocal;
        /// <summary>
        /// lockobj guards adds to the result lists from worker threads; dialogLock keeps to one
        /// conflict dialog at a time.
        /// </summary>
        private object lockobj = new object();
        private object dialogLock = new object();
        private Form showForm;
        /// <summary>
        /// The callback receives the destination path and the node and returns a local file to copy
        /// instead of downloading. A null, empty or missing path falls back to a download.
        /// </summary>
        public void setDownloadFormLocal(CheckFromLocal checkFromLocal)
        {
            this.checkFromLocal = checkFromLocal;
        }
        public DownloadJobImpl(string localFolder, string[] serverpathArray)
            : this(localFolder, serverpathArray, false)
        {

        }
        string PoolName = "pool_DownloadJob";
        /// <summary>
        /// The pool size is read once, when the job is built.
        /// </summary>
        int ThreadCount = KParam.JobThreadCount;

        public DownloadJobImpl(string localFolder, string[] serverpathArray, bool createInfoFile)
            
        {
            this.localFolder = localFolder;
            this.serverpathArray = serverpathArray;
            this.createInfoFile = createInfoFile;
            if (serverpathArray != null && serverpathArray.Length > 0)
            {
                // The common server folder is taken from the first path only.
                this.serverFolder = KFileTools.getParentPath(serverpathArray[0]);
            }
            jobStat = new JobStat();
            jobStat.title = KLanguage.getValue("k.title.download");
            jobStat.status = JobStatus.RUN;
            jobStat.successDatas = new List<string[]>();
            jobStat.errorDatas = new List<string[]>();
            jobStat.skipDatas = new List<string[]>();
        }

        public void countFile()
        {
            if (serverpathArray != null && serverpathArray.Length > 0)
            {
                Spacenode node = null;
                for(int i = 0; i < serverpathArray.Length; i++ )
                {
                    // Each path is looked up on its own. Files add their size to totalsize;
                    // folders are walked so that all their files are added.
                    node = KabalaSpace.getnode(serverpathArray[i]);
                    if (node != null)
                    {
                        this.addNode(ServerNodes, node);
                        if (node.isfile)
                        {
                            serverpaths.Add(new string[] { node.path, node.datasize.ToString() });
                            totalsize += node.datasize;
                        }
                        else
                        {
                            getAllFiles(node.path);
                            serverfolders.Add(node.path);
                        }
                    }
                    else
                    {
                        //可能文件之前已经被删除了，但是在做离线缓存，那么文件名是带版本号的，需要去掉版本号重试
                        node = KabalaSpace.getnode(Util.getServerPath(serverpathArray[i]));
                        // The retry with the version removed accepts only files; a folder found
                        // this way is ignored.
                        if (node != null && node.isfile)
                        {
                            addNode(ServerNodes, node);
                            serverpaths.Add(new string[] { node.path, node.datasize.ToString() });
                            totalsize += node.datasize;

                        }
                    }
                }
                
            }
        }
        public int getWaitSize()
        {
            // Returns the pool's count of queued jobs, or 0 when the pool reports no such count.
            Dictionary<string, int> stats = KThreadPool.stat(this.PoolName);
            if (stats != null && stats.ContainsKey("todoCount"))
            {
                return stats["todoCount"];
            }
            return 0;
        }
        public bool isJobOver()
        {
            // The job is over once nothing is queued or running; a count the pool does not report
            // is treated as zero.
            int todoCount = 0;
            int doingCount = 0;
            Dictionary<string, int> stats = KThreadPool.stat(this.PoolName);
            if (stats != null && stats.ContainsKey("doingCount"))
            {
                doingCount = stats["doingCount"];
            }
            if (stats != null && stats.ContainsKey("todoCount"))
            {
                todoCount = stats["todoCount"];
            }
            return doingCount + todoCount == 0;
        }
        /// <summary>
        /// Depth-first walk. Files are added with their sizes, and each folder is added to
        /// serverfolders only after its contents.
        /// </summary>
        public void getAllFiles(string dirpath)
        {
            List<Spacenode> nodes = KabalaSpace.listdir(dirpath, true,true,true);
            if (nodes != null && nodes.Count > 0)
            {
                foreach (Spacenode n in nodes)
                {
                    this.addNode(ServerNodes, n);
                    if (n.isfile)
                    {
                        serverpaths.Add(new string[] { n.path, n.datasize.ToString() });
                        this.totalsize += n.datasize;
                    }
                    else
                    {
                        getAllFiles(n.path);
                        this.serverfolders.Add(n.path);
                    }
                }
            }
        }
        private void addNode(Dictionary<string, Spacenode> ServerNodes, Spacenode node)
        {
            // Lowercase keys let start find a node by serverpaths[i][0].ToLower() whatever case
            // the path uses.
            string p = node.path.ToLower();
            if (ServerNodes.ContainsKey(p))
            {
                ServerNodes.Remove(p);
            }
            ServerNodes.Add(p, node);
        }
        public void start()
        {
            jobStat.srcpath = KLanguage.getValue("k.job.count");
            countFile();

            // The pool must exist before jobs are queued into it.
            KThreadPool.create(PoolName, ThreadCount);
            // Ascending by size, so small files are queued first.
            this.serverpaths.Sort(
                delegate(string[] data, string[] data1)
                {
                    return KStringTools.toLong(data[1]).CompareTo(KStringTools.toLong(data1[1]));
                }
                );
            for (int i = 0; i < this.serverpaths.Count; i++)
            {
                try
                {
                    while (jobStat.status == JobStatus.PAUSE)
                    {
                        System.Threading.Thread.Sleep(1000);
                    }
                    if (jobStat.status == JobStatus.CANCEL)
                    {
                        jobStat.status = JobStatus.EXIT;
                        return;
                    }
                    // Back-pressure: with ThreadCount 4, queueing waits while more than 8 jobs are
                    // still waiting.
                    while (getWaitSize() > 2 * ThreadCount)
                    {
                        System.Threading.Thread.Sleep(200);
                    }
                    // The lookup uses the same lowercase key that addNode stored.
                    KThreadPool.newJob(PoolName, new MyDownloadJob(this, ServerNodes[serverpaths[i][0].ToLower()]));


                }
                catch (Exception e)
                {
                    // A failure here is only logged; it does not add an entry to errorDatas.
                    KLogs.error(e);
                }
            }
         
            string localDir = "";
            // Local folders are created after every file is queued, so that empty server folders
            // also exist locally. Only folders under serverFolder are mapped.
            for(int i=0;i<serverfolders.Count;i++)
            {
                try
                {
                    if (serverfolders[i].StartsWith(serverFolder))
                    {
                        localDir = localFolder + serverfolders[i].Substring(serverFolder.Length);
                        if (!KFileTools.isDir(localDir))
                        {
                            KFileTools.createDirs(localDir);
                        }
                    }
                }
                catch (Exception e)
                {
                    KLogs.error(e);
                }

            }

            // Waits, checking every 500 ms, until the pool has neither queued nor running jobs,
            // and only then reports the result.
            while (!isJobOver())
            {
                System.Threading.Thread.Sleep(500);
            }
            jobStat.status = JobStatus.OVER;
            if (jobStat.errorDatas != null && jobStat.errorDatas.Count > 0)
            {
                Tray.error(KLanguage.getValue("e.1006"));
            }
            else
            {
                Tray.ShowSuccessInfo(KLanguage.getValue("k.downloadready"));
            }
        }

        public void start(Spacenode node)
        {
            string fileName = "";
            string destPath = "";
            if (node == null)
            {
                return;
            }
            // Resets the bytes shown for the current file before the new file starts.
            downloadsize = 0;
            string srcPath = node.path;
            try
            {
                destPath = KFileTools.parsePath(localFolder + srcPath.Substring(this.serverFolder.Length));
                jobStat.srcpath = srcPath;
                jobStat.destpath = destPath; 
                fileName = KFileTools.getName(srcPath);
                setCurrentProgress(0, node.datasize,"0M/s");
                // An existing local file whose MD5 matches the node's hash, ignoring case, is
                // skipped and its full size counted as done.
                if (KFileTools.isFile(destPath))
                {
                    if (KFileTools.getMD5(destPath).Equals(node.datahash,StringComparison.CurrentCultureIgnoreCase))
                    {
                        lock (lockobj) jobStat.skipDatas.Add(new string[] { srcPath, destPath });
                        currentsize += node.datasize;
                        downloadsize = 0;
                        if (createInfoFile)
                        {
                            Util.createInfoFile(destPath, node);
                        }
                        return ;
                    }
                    else
                    {
                        // One conflict dialog at a time, and each thread keeps the answer it was given.
                        bool skip;
                        lock (dialogLock)
                        {
                            // The dialog appears only until the remember option is ticked. Yes
                            // means overwrite; any other result means skip.
                            if (!isContinue)
                            {

                                ProcessMsgForm pm = new ProcessMsgForm(KLanguage.getValue("k.conflictremind"),
                                    KLanguage.getValue("e.fileexit"),
                                    "/icon/retry.png",
                                    KLanguage.getValue("k.buton.skip"),
                                    "/icon/copyfornewversion.png",
                                    KLanguage.getValue("k.button.overwrite"));
                                System.Windows.Forms.DialogResult dr = pm.ShowDialog();
                                if (pm.isRemenberMe())
                                {
                                    isContinue = true;
                                }
                                if (dr == System.Windows.Forms.DialogResult.Yes)
                                {
                                    isSkip = false;
                                }
                                else
                                {
                                    isSkip = true;
                                }

                            }
                            // The answer is copied while the lock is held, so each thread acts on
                            // the choice in force when it entered.
                            skip = isSkip;
                        }
                        if (skip)
                        {
                            lock (lockobj) jobStat.skipDatas.Add(new string[] { srcPath, destPath });
                            currentsize += node.datasize;
                            downloadsize = 0;
                            return ;
                        }
                    }
                }

                // Feeds download progress into downloadsize and the current-file text.
                KabalaUploader.ProgressEventReportDelegate reportDelegate = new KabalaUploader.ProgressEventReportDelegate(
                    delegate(Object sender, ProgressEventArgs args)
                    {
                        this.setCurrentProgress(args.dataread, args.datasize, args.speed);
                        return;
                    }
                );
                string srcFile = "";
                if (checkFromLocal != null)
                {
                    srcFile = checkFromLocal(destPath, node);
                }
                // Downloads when the callback gave no usable local file.
                if (srcFile == null || srcFile.Length == 0||!KFileTools.isFile(srcFile))
                {
                    Download download = KabalaSpace.askdownload(srcPath, node.datahash, "", "", "", null);
                    KabalaDownload kdownload = new KabalaDownload();
                    kdownload.download(destPath, download.url, node.datasize, reportDelegate,3,true,Util.getLocalRecycled());
                }
                else
                {
                    try
                    {
                        // The existing local file is moved into the recycle folder, under a
                        // day-named subfolder with a Unix-time prefix, before the copy replaces
                        // it.
                        if (KFileTools.isFile(destPath))
                        {
                            string rbakFile = KFileTools.parsePath(Util.getLocalRecycled() + "/" + KTimeTools.getTimeString("yyyyMMdd") + "/" + KTimeTools.GetUnixTime() + "_" + fileName);
                            KFileTools.moveFile(destPath, rbakFile);
                        }

                        KFileTools.copyFile(srcFile, destPath);
                    }
                    catch (Exception e)
                    {
                        KLogs.error(e);
                        // If moving or copying the local file fails, the file is downloaded
                        // instead.
                        Download download = KabalaSpace.askdownload(srcPath, node.datahash, "", "", "", null);
                        KabalaDownload kdownload = new KabalaDownload();
                        kdownload.download(destPath, download.url, node.datasize, reportDelegate, 3, true, Util.getLocalRecycled());
                    }
                
                }
                if (createInfoFile)
                {
                    Util.createInfoFile(destPath, node);
                }
                lock (lockobj) jobStat.successDatas.Add(new string[] { srcPath, destPath });
                currentsize += node.datasize;
                downloadsize = 0;
            }
            catch (Exception e)
            {
                KLogs.error(e);
                // Error entries hold source, message, destination, size and hash; handleError
                // reads only the source at index 0.
                lock (lockobj) jobStat.errorDatas.Add(new string[] { srcPath, e.Message , destPath, node.datasize.ToString(),node.datahash});

            }
            
        }

        private string getTotalProgress()
        {
            // Finished bytes plus the bytes read of the current file, over the total, formatted as
            // sizes.
            return KStringTools.formatSize(currentsize + downloadsize) + "/" + KStringTools.formatSize(this.totalsize);
        }
        private string getTotalNumber()
        {
            return KLanguage.getValue("k.success")+" " + jobStat.successDatas.Count.ToString()
                + ", " + KLanguage.getValue("k.failed")+" " + jobStat.errorDatas.Count.ToString()
                + ", " + KLanguage.getValue("k.skip") + " " + jobStat.skipDatas.Count + ", "
                + KLanguage.getValue("k.remain") + " " + (this.serverpaths.Count - jobStat.successDatas.Count - jobStat.errorDatas.Count - jobStat.skipDatas.Count).ToString();
        }
        private int getPercent()
        {
            if (totalsize == 0)
            {
                return 0;
            }
            // Computed in long before the cast. For example, 150 MB done plus 10 MB in progress
            // out of 200 MB gives 80.
            int p = (int)((currentsize + downloadsize) * 100 / (totalsize));
            if (p > 100)
            {
                p = 100;
            }
            return p;
        }
        private void setCurrentProgress(long dataread, long datasize, string speed)
        {
            // Only the bytes of the file in progress are stored; currentsize is raised separately
            // when the file finishes.
            this.downloadsize = dataread;
          
            string progress = KStringTools.formatSize(dataread) + "/" + KStringTools.formatSize(datasize) + " " + speed;
            this.jobStat.currentprogress = progress;
        }

        public JobStat stat()
        {
            jobStat.totalprogress = getTotalProgress();
            jobStat.totalnumber = getTotalNumber();
            jobStat.precent = getPercent();
            return jobStat;
        }

        public void pause()
        {
            jobStat.status = JobStatus.PAUSE;
        }
        public void cancel()
        {
            jobStat.status = JobStatus.CANCEL;
        }
        public void running()
        {
            jobStat.status = JobStatus.RUN;
        }
        public bool isExit()
        {
            return jobStat.status == JobStatus.EXIT;
        }
        public void handleError()
        {
            // The failed paths are fetched again as nodes in one call and retried one by one on
            // this thread, not on the pool.
            jobStat.status = JobStatus.RUN;
            string[][] errs = jobStat.errorDatas.ToArray();
            jobStat.errorDatas.Clear();
            List<string> paths = new List<string>();
            
            if (errs != null && errs.Length > 0)
            {
                for (int i = 0; i < errs.Length; i++)
                {
                    paths.Add(errs[i][0]);
                }
            }
            List<Spacenode> nodes = KabalaUtils.getspacenodes(paths, 1000, true);
            if (nodes != null)
            {
                for (int i = 0; i < nodes.Count; i++)
                {
                    while (jobStat.status == JobStatus.PAUSE)
                    {
                        System.Threading.Thread.Sleep(1000);
                    }
                    if (jobStat.status == JobStatus.CANCEL)
                    {
                        break;
                    }
                    start(nodes[i]);
                }
            }

            // Waits for any pool jobs still running before setting OVER.
            while (!isJobOver())
            {
                System.Threading.Thread.Sleep(500);
            }
            jobStat.status = JobStatus.OVER;

        }
        public void setForm(Form form)
        {
            this.showForm = form;
        }
    }

    /// <summary>
    /// The unit of work for the pool: it binds the job to one node, and execute runs that node's
    /// download on a pool thread.
    /// </summary>
    class MyDownloadJob : KJob
    {
        private DownloadJobImpl job;
        private Spacenode node;
        public MyDownloadJob(DownloadJobImpl job, Spacenode node)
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
