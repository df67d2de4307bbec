/*
 * Runs two jobs over a server-side file space: moving selected server paths into another server
 * folder, and uploading local files and folders into a server folder. Each job first expands its
 * selection into flat lists of files and folders, looks up existing destination nodes for all
 * files at once, then handles each file and records it in the shared JobStat's success, error or
 * skip list. The move job works file by file on the thread that calls start and afterwards deletes
 * source folders left empty. The upload job hands each file to a named thread pool through
 * MyUploadJob and waits until the pool is idle. Other threads steer both jobs with pause, cancel
 * and running, which only set the status the loops poll, and read progress through stat.
 */
using System;
using System.Collections.Generic;
using kabala.sdk;
using kabala.sdk.bean;
using kabala.sdk.upload;
using System.IO;
using com.zalsalio.kabala.commons;
using commons;
using System.Threading;
using System.Linq;
using System.Windows.Forms;

namespace kabala.ui
{
    /// <summary>
    /// Moves every file under the selected server paths to the same relative place under
    /// serverDestPath, then removes source folders that end up empty. A file whose destination
    /// already exists is skipped when the hashes match, and otherwise goes through a conflict
    /// prompt.
    /// </summary>
    public class MoveJobImpl : JobInterface
    {
        private string serverSrcPath = "";
        private string serverDestPath = "";
        /// <summary>
        /// The selected server paths, files or folders; each must begin with serverSrcPath, because
        /// destination paths are built by cutting that prefix off.
        /// </summary>
        private string[] serverpaths;
        private List<Spacenode> serverSrcNodes = new List<Spacenode>();
        /// <summary>
        /// Filled deepest-first: a folder is added only after everything beneath it, so the cleanup
        /// pass in start meets child folders before their parents.
        /// </summary>
        private List<string> serverfolders = new List<string>();
        /// <summary>
        /// Set once the user ticks the remember option in the conflict dialog; from then on the
        /// answer held in isSkip applies to every later conflict without asking.
        /// </summary>
        private bool isContinue = false;
        private JobStat jobStat;
        private List<string> skippaths = new List<string>();
        /// <summary>
        /// Starts true, so until a dialog answers otherwise a conflict means skip.
        /// </summary>
        private bool isSkip = true;
        private System.Windows.Forms.Form showForm;
        /// <summary>
        /// Existing destination nodes, looked up by lowercased destination path.
        /// </summary>
        private Dictionary<string, Spacenode> destSpacenodes = new Dictionary<string, Spacenode>();

        public MoveJobImpl(string serverSrcPath, string serverDestPath, string[] serverpaths)
        {
            this.serverSrcPath = serverSrcPath;
            this.serverDestPath = serverDestPath;
            this.serverpaths = serverpaths;
            jobStat = new JobStat();
            jobStat.title = KLanguage.getValue("k.title.move");
            jobStat.status = JobStatus.RUN;
            jobStat.successDatas = new List<string[]>();
            jobStat.errorDatas = new List<string[]>();
            jobStat.skipDatas = new List<string[]>();
        }

        /// <summary>
        /// Expands the selection: files go straight into serverSrcNodes, while folders are walked
        /// by getAllFiles and then recorded themselves. A null or empty selection leaves both lists
        /// empty, so start has no files to move.
        /// </summary>
        public void countFile()
        {
            if (serverpaths == null || serverpaths.Length <= 0)
            {
                return;
            }

            List<Spacenode> nodes= KabalaSpace.getnodes(new List<string>(serverpaths), true);
            for (int i = 0; i < nodes.Count; i++)
            {
                if (nodes[i].isfile)
                    serverSrcNodes.Add(nodes[i]);
                else
                {
                    getAllFiles(nodes[i].path);
                    serverfolders.Add(nodes[i].path);
                }
            }
        }

        /// <summary>
        /// Recursive walk of one server folder; a folder's path is added after its contents, so
        /// deeper folders come first. A null or empty listing adds nothing.
        /// </summary>
        public void getAllFiles(String dirpath)
        {
            List<Spacenode> nodes = KabalaSpace.listdir(dirpath, true, true, true);
            if (nodes != null && nodes.Count > 0)
            {
                foreach (Spacenode node in nodes)
                {
                    if (node.isfile)
                    {
                        serverSrcNodes.Add(node);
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
        /// 获得文件夹下面文件数
        /// </summary>
        /// <param name="dirpath"></param>
        /// <returns></returns>
        public static int getFileCount(String dirpath)
        {
            int count = 0;
            List<Spacenode> nodes = null;
            try
            {
                nodes = KabalaSpace.listdir(dirpath, true, true, true);
            }
            catch (Exception)
            {
                throw;
            }

            // Every entry counts, folders included, so a folder holding only an empty subfolder
            // counts 1. If the listing throws, the exception is passed on to the caller.
            if (nodes != null && nodes.Count > 0)
            {
                foreach (Spacenode node in nodes)
                {
                    count += 1;
                }
                foreach (Spacenode node in nodes)
                {
                    if (!node.isfile)
                    {
                        // Recursion adds each subfolder's entries: a folder holding files a and b
                        // and subfolder s, where s holds c, counts 3 + 1 = 4.
                        count += getFileCount(node.path);
                    }
                }
            }
            return count;
        }

        public void start()
        {
            // Until the first file is handled, the current-path field shows the counting label.
            jobStat.srcpath = KLanguage.getValue("k.job.count");
            countFile();
            List<string> folders = new List<string>();
            string path = "";
            for (int i = 0; i < serverfolders.Count; i++)
            {
                // Maps a source path to its destination by swapping the serverSrcPath prefix: with
                // source "p1/src", destination "p1/dst" and folder "p1/src/x/y", the result is
                // "p1/dst/x/y". All destination folders are created in one bulk call before any
                // file moves.
                path = serverDestPath + serverfolders[i].Substring(serverSrcPath.Length);
                folders.Add(path);
            }
            KabalaUtils.blukMkdirs(folders);
            folders.Clear();
            for (int i = 0; i < serverSrcNodes.Count; i++)
            {
                path = serverDestPath + serverSrcNodes[i].path.Substring(serverSrcPath.Length);
                folders.Add(path);
            }

            // Looks up the nodes already at all destination file paths, with 1000 passed as the
            // second argument, so the per-file conflict check below is a dictionary lookup.
            destSpacenodes = KabalaUtils.snodesToMap(KabalaUtils.getspacenodes(folders, 1000, true));

            for (int i = 0; i < serverSrcNodes.Count; i++)
            {
                try
                {
                    // Pause is polled once per file, so a pause requested mid-file takes effect
                    // before the next one. Cancel becomes EXIT here and returns at once, so
                    // neither the empty-folder cleanup nor the tray notice runs.
                    while (jobStat.status == JobStatus.PAUSE)
                    {
                        Thread.Sleep(1000);
                    }
                    if (jobStat.status == JobStatus.CANCEL)
                    {
                        jobStat.status = JobStatus.EXIT;
                        return;
                    }
                    path = serverDestPath + serverSrcNodes[i].path.Substring(serverSrcPath.Length);

                    // Keys are compared lowercased, so two paths that differ only in case count as
                    // the same destination.
                    if (destSpacenodes != null && destSpacenodes.ContainsKey(path.ToLower()))
                    {
                        start(serverSrcNodes[i],serverSrcNodes[i].path, destSpacenodes[path.ToLower()], path);
                    }
                    else
                        start(serverSrcNodes[i], serverSrcNodes[i].path, null, path);
                }
                catch (Exception ex)
                {
                    KLogs.error(ex);
                    jobStat.errorDatas.Add(new string[] { jobStat.srcpath, ex.Message,jobStat.destpath });
                }
            }
            // Runs after all moves. Because serverfolders lists children before parents, a parent
            // whose only contents were subfolders deleted just before counts 0 and is removed too.
            // A folder still holding any entry, such as a skipped file, stays; failures here are
            // only logged.
            for (int i = 0; i < serverfolders.Count; i++)
            {
                try
                {

                    int filecount = getFileCount(serverfolders[i]);
                    if(filecount==0)
                       KabalaSpace.deletes(new List<string>() { serverfolders[i] });
                }
                catch (Exception ex)
                {
                    KLogs.error(ex);
                }
            }
            // Any entry left in errorDatas gives the error notice instead of the success notice.
            jobStat.status = JobStatus.OVER;
            if (jobStat.errorDatas != null && jobStat.errorDatas.Count > 0)
            {
                Tray.error(KLanguage.getValue("e.1007"));
                return;
            }
            Tray.ShowSuccessInfo(KLanguage.getValue("k.moveready"));
        }

        /// <summary>
        /// Retry entry point used by handleError: finds the source node again by path among
        /// serverSrcNodes and the destination node in the cached map. A source path that is no
        /// longer found is counted as skipped instead of retried.
        /// </summary>
        public void start(string serversrcpath, string destpath)
        {

            Spacenode srcNode= KabalaUtils.findSpacenode(serverSrcNodes,serversrcpath);
            Spacenode destNode = null;
            if (destSpacenodes != null && destSpacenodes.ContainsKey(destpath.ToLower()))
            {
                destNode = destSpacenodes[destpath.ToLower()];
            }
            if (srcNode==null)
            {
                jobStat.skipDatas.Add(new string[] { serversrcpath,destpath});
                return;
            }
            start(srcNode, serversrcpath, destNode, destpath);
        }

        /// <summary>
        /// Moves one file. srcpath and destpath are stored first so that stat and any error record
        /// show the file in progress. Every exception ends in errorDatas as source, message,
        /// destination, the layout handleError reads back.
        /// </summary>
        public void start(Spacenode srcNode, string serversrcpath, Spacenode destNode, string destpath)
        {
            try
            {
                jobStat.srcpath = serversrcpath;
                jobStat.destpath = destpath;
                // Compares the text before the first "/" of both paths and refuses the move when
                // they differ, so "p1/a.txt" to "p2/a.txt" throws. A path with no "/" makes
                // Substring throw, which is recorded as an error the same way.
                if (!serversrcpath.Substring(0, serversrcpath.IndexOf("/")).Equals(destpath.Substring(0, destpath.IndexOf("/"))))
                {
                    throw new Exception( "不允许跨分区移动");
                }

                // Destination already present: an identical datahash, case ignored, means the file
                // is skipped and the source stays where it is.
                if (destNode!=null)
                {
                    if (srcNode.datahash.Equals(destNode.datahash, StringComparison.CurrentCultureIgnoreCase))
                    {
                        jobStat.skipDatas.Add(new string[] { jobStat.srcpath, jobStat.destpath});
                        return;
                    }

                    if (!isContinue)
                    {
                        ProcessMsgForm msgForm = new ProcessMsgForm(KLanguage.getValue("k.conflictremind"), KFileTools.getName(serversrcpath) + " " + KLanguage.getValue("e.fileexit"), "/icon/retry.png", KLanguage.getValue("k.buton.skip"), "/icon/skip.png", KLanguage.getValue("k.buton.newversion") + "(" + KLanguage.getValue("k.move.keepsrc") + ")");
                        DialogResult res = msgForm.ShowDialog();
                        if (msgForm.isRemenberMe())
                        {
                            this.isContinue = true;
                        }
                        // Only DialogResult.Yes writes the file as a new version at the
                        // destination; any other result, including closing the dialog, skips it.
                        isSkip = (res == DialogResult.Yes) ? false : true;
                    }
                    if (isSkip)
                    {
                        jobStat.skipDatas.Add(new string[] { jobStat.srcpath, jobStat.destpath});
                        skippaths.Add(jobStat.srcpath);
                        KLogs.info("文件移动-跳过", serversrcpath, destpath);
                        return;
                    }
                    else
                    {
                        KLogs.info("文件移动-创建新版本", serversrcpath, destpath);
                        KabalaSpace.doputfile(srcNode, destpath);
                    }
                }
                else
                {
                    KLogs.info("文件移动",serversrcpath, destpath);
                    // With no existing destination, the server move is called for this single
                    // file.
                    KabalaSpace.moves(new List<string>(new string[] { serversrcpath }), new List<string>(new string[] { destpath }));
                    jobStat.successDatas.Add(new string[] { jobStat.srcpath, jobStat.destpath});
                }
            }
            catch (Exception e)
            {
                KLogs.error(e);
                jobStat.errorDatas.Add(new string[] { jobStat.srcpath,e.Message, jobStat.destpath });
            }
        }
        /// <summary>
        /// Counts finished files as successes plus errors, leaving skips out. With 10 files, 3
        /// succeeded, 1 failed and 2 skipped, it shows "4/10".
        /// </summary>
        private string getTotalProgress()
        {
            int progress = jobStat.successDatas.Count + jobStat.errorDatas.Count;
            return progress.ToString() + "/" + serverSrcNodes.Count.ToString();
        }

        /// <summary>
        /// Remain subtracts all three lists from the file count; in the example above that is 10 -
        /// 3 - 1 - 2 = 4.
        /// </summary>
        private string getTotalNumber()
        {
            return KLanguage.getValue("k.success") + " " + jobStat.successDatas.Count.ToString() + ", " + KLanguage.getValue("k.failed") + " " + jobStat.errorDatas.Count.ToString() + ", " + KLanguage.getValue("k.skip") + " " + jobStat.skipDatas.Count.ToString() + ", " + KLanguage.getValue("k.remain") + " " + (serverSrcNodes.Count - jobStat.successDatas.Count - jobStat.errorDatas.Count - jobStat.skipDatas.Count).ToString();
        }

        private int getPercent()
        {
            if (serverSrcNodes.Count == 0) return 0;
            // Integer percentage of files done, skips excluded: (3 + 1) * 100 / 10 = 40. An empty
            // file list returns 0 before dividing, and the result is capped at 100.
            int percent = ((jobStat.successDatas.Count + jobStat.errorDatas.Count) * 100)/ serverSrcNodes.Count;
            if (percent > 100)
            {
                percent = 100;
            }
            return percent;
        }

        /// <summary>
        /// Refreshes the derived text and percentage, then returns the job's own JobStat object
        /// rather than a new one, so callers see later changes to its lists and status.
        /// </summary>
        public JobStat stat()
        {
            jobStat.totalprogress = getTotalProgress();
            jobStat.totalnumber = getTotalNumber();
            jobStat.precent = getPercent();
            return jobStat;
        }

        /// <summary>
        /// pause, cancel and running only set the status field; the running loops notice it between
        /// files.
        /// </summary>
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

        /// <summary>
        /// True only after a loop has seen a cancel and switched the status to EXIT; right after
        /// cancel it still reads false.
        /// </summary>
        public bool isExit()
        {
            return jobStat.status == JobStatus.EXIT;
        }

        /// <summary>
        /// Retries every recorded error. The list is copied and cleared first, so retries that fail
        /// again are collected fresh. Each record supplies the source path at index 0 and the
        /// destination at index 2. A cancel between retries ends with EXIT; otherwise the status
        /// ends as OVER.
        /// </summary>
        public void handleError()
        {
            jobStat.status = JobStatus.RUN;
            string[][] errs = jobStat.errorDatas.ToArray();
            jobStat.errorDatas.Clear();
            if (errs != null && errs.Length > 0)
            {
                for (int i = 0; i < errs.Length; i++)
                {
                    while (jobStat.status == JobStatus.PAUSE)
                    {
                        Thread.Sleep(1000);
                    }
                    if (jobStat.status == JobStatus.CANCEL)
                    {
                        jobStat.status = JobStatus.EXIT;
                        return;
                    }
                    start(errs[i][0], errs[i][2]);
                }
            }
            jobStat.status = JobStatus.OVER;
        }


        public void setForm(System.Windows.Forms.Form form)
        {
            this.showForm = form;
        }
    }

    /// <summary>
    /// Uploads local files into serverFolder, keeping their paths relative to localFolder. Files
    /// are queued to a thread pool and uploaded in parallel through MyUploadJob, so the result
    /// lists are changed under lockobj.
    /// </summary>
    public class UploadJobImpl : JobInterface
    {
        /// <summary>
        /// Bytes of files finished or found unchanged; together with uploadsize, the in-flight
        /// bytes last reported by an upload, it drives the total progress.
        /// </summary>
        private long currentsize = 0;
        private long uploadsize = 0;
        /// <summary>
        /// Sum of the sizes of all files found by countFile.
        /// </summary>
        private long totalsize = 0;
        private string PoolName = "pool_UploadJob";
        /// <summary>
        /// Pool size; start also uses it to cap how many jobs wait in the queue.
        /// </summary>
        private int ThreadCount = KParam.JobThreadCount;
        private string serverFolder = "";
        private string localFolder = "";
        private string[] localpathArray = null;
        /// <summary>
        /// Each entry is a local file path and its size in bytes as text.
        /// </summary>
        private List<string[]> localpaths = new List<string[]>();
        private List<string> localfolders = new List<string>();
        private JobStat jobStat;
        private Dictionary<string, Spacenode> spacenodes = new Dictionary<string, Spacenode>();
        private System.Windows.Forms.Form showForm;
        /// <summary>
        /// When true, Util.createInfoFile is called for each file uploaded or found unchanged.
        /// </summary>
        private bool createInfoFile = false;

        public UploadJobImpl(string serverFolder, string localFolder, string[] localpathArray): this(serverFolder, localFolder, localpathArray, false) { 
        }
        public UploadJobImpl(string serverFolder, string localFolder, string[] localpathArray, bool createInfoFile)
        {
            this.serverFolder = serverFolder;
            this.localFolder = localFolder;
            this.localpathArray = localpathArray;
            this.createInfoFile = createInfoFile;
            jobStat = new JobStat();
            jobStat.title = KLanguage.getValue("k.title.upload");
            jobStat.status = JobStatus.RUN;
            jobStat.successDatas = new List<string[]>();
            jobStat.errorDatas = new List<string[]>();
            jobStat.skipDatas = new List<string[]>();
        }

        /// <summary>
        /// Expands the selected local paths and drops hidden ones. Folders are walked recursively.
        /// A path containing "?" is resolved through Util.getLocalPath, and any other path that is
        /// neither file nor folder is retried with its first character removed; in those two cases
        /// only an existing file is taken, otherwise the entry is ignored.
        /// </summary>
        public void countFile()
        {
            if (localpathArray == null || localpathArray.Length <= 0)
            {
                return;
            }
            for (int i = 0; i < localpathArray.Length; i++)
            {
                string path = KFileTools.parsePath(localpathArray[i]);
                if (KFileTools.isHidden(path) == true)
                    continue;
                if (KFileTools.isFile(path))
                {
                    long filesize = KFileTools.getFileSize(path);
                    localpaths.Add(new string[] { path, filesize.ToString() });
                    totalsize += filesize;
                }
                else if (KFileTools.isDir(path))
                {
                    getAllFiles(path);
                    localfolders.Add(path);
                }
                else if (path.Contains("?"))
                {
                    path = Util.getLocalPath(path);
                    if (KFileTools.isFile(path))
                    {
                        long filesize = KFileTools.getFileSize(path);
                        localpaths.Add(new string[] { path, filesize.ToString() });
                        totalsize += filesize;
                    }
                }
                else 
                {
                    KLogs.info("可能是在云盘里面复制黏贴的",path);
                    path =path.Substring(1);
                    path = KFileTools.parsePath(path);
               if (KFileTools.isFile(path))
                    {
                        long filesize = KFileTools.getFileSize(path);
                        localpaths.Add(new string[] { path, filesize.ToString() });
                        totalsize += filesize;
                    }
                }
            }
        }

        private int getWaitSize()
        {
            
            Dictionary<string, int> poolstat = KThreadPool.stat(PoolName);
            if (poolstat!=null && poolstat.ContainsKey("todoCount"))
            {
                return poolstat["todoCount"];
            }
            return 0;
        }
        /// <summary>
        /// The pool is idle when the waiting and running counts are both zero; a missing count is
        /// taken as zero.
        /// </summary>
        private bool isJobOver()
        {
            int todo = 0;
            int doing = 0;
            Dictionary<string, int> poolstat = KThreadPool.stat(PoolName);
            if (poolstat!=null && poolstat.ContainsKey("doingCount"))
            {
                doing = poolstat["doingCount"];
            }
            if (poolstat != null && poolstat.ContainsKey("todoCount"))
            {
                todo = poolstat["todoCount"];
            }
            return ((todo + doing) == 0);
        }
        public void getAllFiles(String dirpath)
        {
            string path = "";
            // Each entry is a name plus a flag. A flag equal to "true" marks a subfolder, which is
            // walked before it is recorded.
            string[][] files = KFileTools.getDirList(dirpath, true, true);
            if (files != null && files.Length != 0)
            {
                foreach (string[] file in files)
                {
                    path = KFileTools.parsePath(dirpath + "/" + file[0]);
                    if (file[1].Equals("true"))
                    {
                        getAllFiles(path);

                        localfolders.Add(path);
                    }
                    else
                    {
                        long filesize = KFileTools.getFileSize(path);
                        localpaths.Add(new string[] { path, filesize.ToString() });
                        totalsize += filesize;
                    }
                }
            }
        }
        /// <summary>
        /// Swaps the localFolder prefix for serverFolder: with localFolder "C:/data", serverFolder
        /// "p1/docs" and file "C:/data/a/b.txt", the text before ParsePath is "p1/docs/a/b.txt".
        /// The local path must start with localFolder.
        /// </summary>
        private string local2space(string localpath)
        {
            return KStringTools.ParsePath(serverFolder + localpath.Substring(localFolder.Length));
        }

        private void bulkDirs()
        {
            List<String> folders = new List<string>();
            for (int i = 0; i < localpathArray.Length; i++)
            {
                if (KFileTools.isDir(localpathArray[i]))
                {
                    string path = localpathArray[i];
                    // Keeps only leaf folders, those with no subfolders of their own, from
                    // anywhere beneath each selected folder; the selected folder itself is not
                    // included.
                    folders.AddRange(Directory.GetDirectories(path, "*", SearchOption.AllDirectories).Where(s => Directory.GetDirectories(s, "*", SearchOption.TopDirectoryOnly).Length <= 0).ToList());
                }
            }
            try
            {
                int totalcount = folders.Count;
                for (int i = 0; i < totalcount; i++)
                {
                    // A failure on one folder is dropped silently, so the remaining folders are
                    // still created.
                    try
                    {
                        string serverpath = local2space(folders[i]);
                        jobStat.srcpath = folders[i];
                        jobStat.destpath = serverpath;
                        jobStat.currentprogress = KLanguage.getValue("k.type.createdir") + " " + (i + 1).ToString() + "/" + totalcount.ToString();
                        KLogs.info("创建文件夹", serverpath);
                        KabalaSpace.mkdir(serverpath, null);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception ex)
            {
                KLogs.error(ex);
            }
            folders.Clear();
            folders = null;
        }

        /// <summary>
        /// Guards the three result lists, which worker threads add to at the same time.
        /// </summary>
        private object lockobj = new object();
        /// <summary>
        /// The order matters: count the files, create the pool, create folders, then look up
        /// existing server nodes for all target paths before any job is queued, so each job gets
        /// its destination node when it is created.
        /// </summary>
        public void start()
        {
            KLogs.info("任务 开始");
            jobStat.srcpath = KLanguage.getValue("k.job.count");
            countFile();
            KLogs.info("countFile 结束");
            KThreadPool.create(PoolName, ThreadCount);
            bulkDirs();
            KLogs.info("blukMkdirs 结束");
            List<String> spaceplist = new List<string>();
            if (localpaths != null && localpaths.Count > 0)
            {
                for (int i = 0; i < localpaths.Count; i++)
                {
                    spaceplist.Add(local2space(localpaths[i][0]));
                }
            }
            spacenodes = KabalaUtils.snodesToMap(KabalaUtils.getspacenodes(spaceplist, 1000, true));
            KLogs.info("snodesToMap 结束");
            for (int i = 0; i < localpaths.Count; i++)
            {
                try
                {
                    // Cancel is checked before each file is queued and returns with EXIT right
                    // away; jobs already queued are not awaited.
                    if (jobStat.status == JobStatus.CANCEL)
                    {
                        jobStat.status = JobStatus.EXIT;
                        return;
                    }
                    while (jobStat.status == JobStatus.PAUSE)
                    {
                        Thread.Sleep(1000);
                    }
                    // Lowercased to match the keys of the node map.
                    string serverpath = local2space(localpaths[i][0]).ToLower();
                    Spacenode destNode = null;
                    if (spacenodes.ContainsKey(serverpath))
                    {
                        destNode = spacenodes[serverpath];
                    }
                    // Back-pressure: with ThreadCount 4, queueing waits while more than 8 jobs are
                    // still waiting, polling every 200 ms.
                    while (getWaitSize() > ThreadCount * 2)
                    {
                        Thread.Sleep(200);
                    }
                    KThreadPool.newJob(PoolName, new MyUploadJob(this, localpaths[i][0], destNode));
                }
                catch (Exception ex)
                {
                    KLogs.error(ex);
                }
            }

            // Waits for queued and running uploads to drain before reporting. The success notice
            // needs at least one uploaded file, so a run where every file was skipped shows no
            // notice.
            while (!isJobOver())
            {
                Thread.Sleep(500);
            }
            jobStat.status = JobStatus.OVER;
            if (jobStat.errorDatas != null && jobStat.errorDatas.Count > 0)
            {
                Tray.error(KLanguage.getValue("e.1008"));
                return;
            }
            if (jobStat.successDatas.Count > 0)
            {
                Tray.ShowSuccessInfo(KLanguage.getValue("k.uploadready"));
            }
        }


        /// <summary>
        /// Runs on a pool thread for one file. It skips files whose extension is listed in
        /// KParam.upskipfiletypes or whose MD5 matches the existing node's datahash; otherwise it
        /// uploads with a progress callback. Any exception, including a missing local file, goes to
        /// errorDatas as source, message, destination.
        /// </summary>
        public void start(string localpath, Spacenode node)
        {
            long filesize = 0;
            string filehash = "";
            string serverpath = "";
            // Resets the in-flight bytes for this file; the field is shared by all uploads, so it
            // holds whichever one reported last.
            uploadsize = 0;
            KabalaUploader uploader = new KabalaUploader();
            try
            {
                if (!KFileTools.isFile(localpath))
                {
                    throw new System.Exception(KLanguage.getValue("e.1034") + "," + localpath);
                }
                serverpath = KStringTools.ParsePath(serverFolder + localpath.Substring(localFolder.Length));
                jobStat.srcpath = localpath;
                jobStat.destpath = serverpath;
                string ext = KFileTools.getFileExt(localpath).ToLower();
                if (KStringTools.stringExit(KParam.upskipfiletypes, ext))
                {
                    lock (lockobj)
                    {
                        jobStat.skipDatas.Add(new string[] { localpath, serverpath });
                    }
                    return;
                }

                filehash = KFileTools.getMD5(localpath);
                KLogs.info("上传文件-传输信息", localpath, filehash, serverpath, (node == null) ? "" : node.datahash, (node == null) ? -1 : node.datasize);
                // The hash match ignores case; the file's bytes are counted as done using the
                // server-side size.
                if (node != null && filehash != null && filehash.Equals(node.datahash, StringComparison.CurrentCultureIgnoreCase))
                {
                    lock (lockobj)
                    {
                        jobStat.skipDatas.Add(new string[] { localpath, serverpath });
                    }
                    currentsize += node.datasize;
                    uploadsize = 0;
                    if (createInfoFile)
                        Util.createInfoFile(localpath,node);
                    return;
                }
                filesize = KFileTools.getFileSize(localpath);
                setCurrentProgress(0, filesize,"");
                KLogs.info(localpath, serverpath, filesize.ToString());
                KLogs.info("上传文件-启动传输", localpath, serverpath);

                // Each progress report from the uploader updates uploadsize and the
                // current-progress text.
                KabalaUploader.ProgressEventReportDelegate action = (sender, args) =>
                {
                    setCurrentProgress(args.dataread, args.datasize, args.speed);
                };

                uploader.upload(localpath, filehash, serverpath, true, node, 3, action);
                KLogs.info("上传文件-传输结束", localpath, serverpath);
                lock (lockobj)
                {
                    jobStat.successDatas.Add(new string[] { localpath, serverpath });
                }
                // Added only after the upload returns, and uploadsize is reset, so the same bytes
                // are not counted twice.
                currentsize += filesize;
                uploadsize = 0;
                if (createInfoFile)
                    Util.createInfoFile(localpath, node);
            }
            catch (Exception e)
            {
                KLogs.error(e);
                lock (lockobj)
                {
                    jobStat.errorDatas.Add(new string[] { localpath, e.Message, serverpath });
                }
            }
        }

        /// <summary>
        /// Total progress as formatted bytes done over bytes found.
        /// </summary>
        private string getTotalProgress()
        {
            return KStringTools.formatSize(currentsize+uploadsize) + "/" + KStringTools.formatSize(totalsize);
        }
        /// <summary>
        /// Same layout as the move job; remain is files found minus all three lists.
        /// </summary>
        private string getTotalNumber()
        {
            return KLanguage.getValue("k.success") + " " + jobStat.successDatas.Count.ToString() + ", " + KLanguage.getValue("k.failed") + " " + jobStat.errorDatas.Count.ToString() + ", " + KLanguage.getValue("k.skip") + " " + jobStat.skipDatas.Count.ToString() + ", " + KLanguage.getValue("k.remain") + " " + (localpaths.Count - jobStat.successDatas.Count - jobStat.errorDatas.Count - jobStat.skipDatas.Count).ToString();
        }

        private int getPercent()
        {
            if (totalsize == 0) return 0;
            // Computed as long before the cast: with 200 MB total, 50 MB done and 10 MB in flight,
            // (60 * 100) / 200 = 30. A zero total returns 0, and the result is capped at 100.
            int percent = (int)((currentsize + uploadsize )* 100 / totalsize); 
            if (percent > 100)
            {
                percent = 100;
            }
            return percent;
        }
        
        private void setCurrentProgress(long dataread,long datasize,string speed)
        {
            uploadsize = dataread;
            jobStat.currentprogress = KStringTools.formatSize(dataread) + "/" + KStringTools.formatSize(datasize)+" "+speed;
        }
        public JobStat stat()
        {
            jobStat.totalprogress = getTotalProgress();
            jobStat.precent = getPercent();
            jobStat.totalnumber = getTotalNumber();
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

        /// <summary>
        /// Retries each recorded upload error on the calling thread, not through the pool, after
        /// fetching the nodes again by the destination paths at index 2, so each retry uses nodes
        /// looked up now instead of those from the first run. Cancel stops the retries, but the
        /// method still waits for the pool and ends with OVER, not EXIT.
        /// </summary>
        public void handleError()
        {
            jobStat.status = JobStatus.RUN;
            string[][] errs = jobStat.errorDatas.ToArray();
            jobStat.errorDatas.Clear();

            List<string> paths = new List<string>();
            if (errs != null && errs.Length > 0)
            {
                for (int i = 0; i < errs.Length; i++)
                {
                    paths.Add(errs[i][2]);
                }
            }
            spacenodes = KabalaUtils.snodesToMap(KabalaUtils.getspacenodes(paths, 1000, true));
            if (errs != null && errs.Length > 0)
            {
                for (int i = 0; i < errs.Length; i++)
                {
                    while (jobStat.status == JobStatus.PAUSE)
                    {
                        Thread.Sleep(1000);
                    }
                    if (jobStat.status == JobStatus.CANCEL)
                    {
                        break;
                    }
                    string path = errs[i][2].ToLower();
                    Spacenode node = null;
                    if (spacenodes.ContainsKey(path))
                    {
                        node = spacenodes[path];
                    }
                    start(errs[i][0], node);
                }
            }

            while (!isJobOver())
            {
                Thread.Sleep(500);
            }

            jobStat.status = JobStatus.OVER;
        }

        public void setForm(System.Windows.Forms.Form form)
        {
            this.showForm = form;
        }

    }

    /// <summary>
    /// Pool job for one file: execute calls back into the owning UploadJobImpl, so all state and
    /// results live on that object.
    /// </summary>
    class MyUploadJob : KJob
    {
        private UploadJobImpl job= null;
        private Spacenode node=null;
        private string localpath = "";
        public MyUploadJob(UploadJobImpl job, string localpath, Spacenode node)
        {
            this.job = job;
            this.localpath = localpath;
            this.node = node;
        }
        public void execute()
        {
            job.start(localpath, node);
        }
    }
}
