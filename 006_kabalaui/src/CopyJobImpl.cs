/*
 * Copies a set of selected paths into a destination folder as a pausable job and reports progress
 * through a shared JobStat. The constructor checks the destination and reserves free " - Copy"
 * names for items whose parent already is the destination. start then expands folders into file
 * nodes with countFile, creates every destination folder in one batch, and looks up which
 * destination files already exist. It uploads each file through the four-argument start, which
 * asks the user what to do on a conflict. pause, cancel and running only change jobStat.status,
 * which the copy loops poll between files, and handleError retries the recorded failures through
 * the two-argument start.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using kabala.sdk;
using kabala.sdk.bean;
using commons;
using com.zalsalio.kabala.commons;

namespace kabala.ui
{
    public class CopyJobImpl : JobInterface
    {

        /// <summary>
        /// Parent of the first selected path. Its length is cut from every source path to get the
        /// part appended to serverDestPath, so the code relies on all selected paths sharing this
        /// parent.
        /// </summary>
        private string serverSrcPath = "";
        private string serverDestPath = "";
        private string[] serverpaths;
        /// <summary>
        /// Every file node to copy, filled by countFile. Its count is the total used by all
        /// progress figures.
        /// </summary>
        private List<Spacenode> serverSrcNodes = new List<Spacenode>();
        /// <summary>
        /// Folder paths found by countFile. Each is added after its own contents, so subfolders
        /// come before their parents.
        /// </summary>
        private List<String> serverfolders = new List<String>();

        /// <summary>
        /// Set once the user ticks the remember option in the conflict dialog. From then on the
        /// stored isSkip answer is reused without asking.
        /// </summary>
        private bool isContinue = false;
        /// <summary>
        /// Answer applied to a conflict: true skips the file, false uploads it as a new version.
        /// </summary>
        private bool isSkip = true;

        private JobStat jobStat = null;
        /// <summary>
        /// Nodes already present at the destination, keyed by lower-cased path as the
        /// destpath.ToLower() lookups show. Filled in start and reused by the retry path.
        /// </summary>
        private Dictionary<string, Spacenode> destSpacenodes = new Dictionary<string, Spacenode>();

        /// <summary>
        /// Source paths that sit directly in the destination folder, each mapped to the free copy
        /// name that AutoBuildCopyName built for it.
        /// </summary>
        private Dictionary<String, String> SameCopyPaths = new Dictionary<string, string>();

        private Form showForm;

        public CopyJobImpl(string serverDestPath, string[] serverpaths)
        {
            this.serverDestPath = serverDestPath;
            this.serverpaths = serverpaths;
            // Each selected path is checked. Copying onto itself or into its own subtree throws,
            // and copying into its current parent reserves a copy name so the original is not hit.
            // A duplicate selected path with that parent makes Dictionary.Add throw.
            if (serverpaths != null && serverpaths.Length > 0)
            {
                for (int i = 0; i < serverpaths.Length; i++)
                {
                    if (KStringTools.eq(serverDestPath, serverpaths[i]))
                    {
                        throw new Exception("禁止操作");
                    }
                    if (serverDestPath.StartsWith(serverpaths[i] + "/"))
                    {
                        throw new Exception("禁止操作");
                    }
                    if (KStringTools.eq(KFileTools.getParentPath(serverpaths[i]), serverDestPath))
                    {
                        SameCopyPaths.Add(serverpaths[i], AutoBuildCopyName(serverpaths[i]));
                    }
                }
                this.serverSrcPath = KFileTools.getParentPath(serverpaths[0]);
            }
            jobStat = new JobStat();
            jobStat.title = KLanguage.getValue("k.title.copy");
            jobStat.status = JobStatus.RUN;
            jobStat.successDatas = new List<String[]>();
            jobStat.errorDatas = new List<String[]>();
            jobStat.skipDatas = new List<String[]>();

        }


        /// <summary>
        /// Expands the selection. A file node is kept as it is, while a folder contributes all
        /// files below it through getAllFiles and then its own path. Paths for which getnode
        /// returns null are dropped without any record. The lists are only appended to, never
        /// cleared, in this class.
        /// </summary>
        public   void countFile()
        {
            if (serverpaths != null && serverpaths.Length > 0)
            {


                Spacenode spacenode = null;
                for (int i = 0; i < serverpaths.Length; i++)
                {
                    spacenode = KabalaSpace.getnode(serverpaths[i]);
                    if (spacenode != null)
                    {

                        if (spacenode.isfile)
                        {
                            serverSrcNodes.Add(spacenode);
                        }
                        else
                        {      
                            getAllFiles(serverpaths[i]);
                            serverfolders.Add(spacenode.path);
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Recursive walk under dirpath that appends files to serverSrcNodes and folders to
        /// serverfolders, each folder after its contents. A null or empty listing adds nothing.
        /// </summary>
        public void getAllFiles(string dirpath)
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
        /// Maps a source path to its destination. A path equal to a SameCopyPaths key gets the
        /// reserved name directly, and a path below such a key has the key prefix swapped for the
        /// copy name before the usual rebasing. Example with serverSrcPath and serverDestPath both
        /// /a and key /a/d mapped to /a/d - Copy: /a/d/x.txt becomes /a/d - Copy/x.txt, cutting 2
        /// characters gives /d - Copy/x.txt, and the result is /a/d - Copy/x.txt.
        /// </summary>
        private   string GetTargetLocation(string srcpath)
        {
            try
            {
                KLogs.info("srcpath=" + srcpath);
                KLogs.info("SameCopyPaths=" + KJsonTools.ObjectToJson(SameCopyPaths));
                foreach (KeyValuePair<string, string> kv in SameCopyPaths)
                {
                    if (KStringTools.eq(srcpath, kv.Key))
                    {
                        return kv.Value;
                    }
                    // The trailing slash keeps a sibling such as /a/d2 from matching the key /a/d.
                    if (srcpath.StartsWith(kv.Key + "/"))
                    {
                        string copySrcPath = kv.Value + srcpath.Substring(kv.Key.Length);
                        return serverDestPath + copySrcPath.Substring(this.serverSrcPath.Length);
                    }
                }
                // Plain rebasing. With serverSrcPath /a and serverDestPath /b, /a/f.txt gives
                // /b/f.txt.
                return serverDestPath + srcpath.Substring(this.serverSrcPath.Length);
            }
            catch (Exception ex)
            {
                 
                // Any failure, including while logging the map as JSON, falls back to plain
                // rebasing.
                KLogs.info(ex.ToString());
                return serverDestPath + srcpath.Substring(this.serverSrcPath.Length);
            }
        }

        /// <summary>
        /// Builds the first free name next to path from the parent, the pure name and " - Copy",
        /// then "(i)" for i from 2, then the extension if there is one. Candidates for i = 1 to 99
        /// are tried, and one whose getnode returns null, or whose lookup throws, is returned. For
        /// pure name f and extension txt in /a this tries /a/f - Copy.txt, then /a/f - Copy(2).txt.
        /// If all 99 exist or building fails, the original path comes back unchanged.
        /// </summary>
        private static String AutoBuildCopyName( String path)
        {
            try
            {

               
                String sub = KFileTools.getFileExt(path);
                String prefix = KFileTools.getParentPath(path) + "/" + KFileTools.getPureName(path) + " - Copy";
                for (int i = 1; i < 100; i++)
                {
                    String tmp = prefix;
                    if (i > 1)
                    {
                        tmp += "(" + i +")";
                    }
                    if (null != sub && sub.Length > 0)
                    {
                        tmp += "." + sub;
                    }
                    KLogs.info("tmp=" + tmp);
                    try
                    {
                        Spacenode node = KabalaSpace.getnode(tmp, true);
                        if (node == null)
                        {
                            return tmp;
                        }
                    }
                    catch (Exception e)
                    {
                       

                        KLogs.error(e);
                        return tmp;
                    }
                }

            }
            catch (Exception e)
            {
               
                KLogs.error(e);
            }

            return path;
        }
        /// <summary>
        /// Runs the whole job on the calling thread. Folders are created before any file is put,
        /// and existing destination files are fetched in one batched lookup. Before each file the
        /// loop checks the status: PAUSE polls once a second, and CANCEL sets EXIT and returns
        /// without OVER or a tray message. A failure in one file is logged and the loop goes on.
        /// </summary>
        public   void start()
        {
            // Shows a counting label as the current source while countFile runs.
            jobStat.srcpath = KLanguage.getValue("k.job.count");
            countFile();
          
            List<String> destpaths = new List<String>();
            String destpath = "";
            for (int i = 0; i < serverfolders.Count; i++)
            {
                destpath = GetTargetLocation(serverfolders[i]);
                destpaths.Add(destpath);
            }


            // One batch for all folders, so empty folders are created too.
            KabalaUtils.blukMkdirs(destpaths);
            destpaths.Clear();
            for (int i = 0; i < serverSrcNodes.Count; i++)
            {
                destpath = GetTargetLocation(serverSrcNodes[i].path);
                destpaths.Add(destpath);

            }


          

            // Existing nodes for all target files, turned into the lower-cased map that
            // start(Spacenode, ...) uses to detect conflicts.
            destSpacenodes = KabalaUtils.snodesToMap(KabalaUtils.getspacenodes(destpaths, 100, true));

          
            for (int i = 0; i < serverSrcNodes.Count; i++)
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

                    destpath = GetTargetLocation(serverSrcNodes[i].path);


                    if (destSpacenodes != null && destSpacenodes.ContainsKey(destpath.ToLower()))
                    {
                        start(serverSrcNodes[i], serverSrcNodes[i].path,
                          destSpacenodes[destpath.ToLower()], destpath);

                    }
                    else
                    {
                        start(serverSrcNodes[i], serverSrcNodes[i].path,
                           null, destpath);
                    }
                }
                catch (Exception e)
                {
                  

                    KLogs.error(e);
                }

            }
            // Reached only without a cancel. The tray message depends only on whether any error
            // was recorded.
            jobStat.status = JobStatus.OVER;
            if (null != jobStat.errorDatas && jobStat.errorDatas.Count > 0)
            {
                Tray.error(KLanguage.getValue("e.1004"));
            }
            else
            {
                Tray.ShowSuccessInfo(KLanguage.getValue("k.copyready"));
            }
        }

    

        /// <summary>
        /// Retry entry used by handleError. It finds the source node among serverSrcNodes and any
        /// destination node in the map built by start, then copies through the four-argument
        /// overload. A source that is no longer in the list is recorded as skipped.
        /// </summary>
        public void start( string serversrcpath, string destpath)
        {
            Spacenode node = KabalaUtils.findSpacenode(serverSrcNodes, serversrcpath);
            Spacenode destNode = null;
            if (destSpacenodes != null && destSpacenodes.ContainsKey(destpath.ToLower()))
            {
                destNode = destSpacenodes[destpath.ToLower()];


            }

            if (node == null)
            {
                this.jobStat.skipDatas.Add(new string[] { serversrcpath, destpath });
                return;
            }

            start(node, serversrcpath, destNode, destpath);



        }

        /// <summary>
        /// Copies one file node. Without a destination node the file is put and recorded as a
        /// success. With one, a conflict exists when the source and destination paths are equal or
        /// the data hashes differ ignoring case, while equal hashes at another path are skipped
        /// silently. On a conflict the dialog asks unless an answer was remembered: Yes puts the
        /// file as a new version, and anything else skips it. Errors are logged and stored as
        /// source, message, destination.
        /// </summary>
        public   void start(Spacenode srcNode, String serversrcpath, Spacenode destNode, String destpath)
        {
            try
            {


                // Set before any work so the catch and the progress display refer to this file.
                jobStat.srcpath = srcNode.path;
                jobStat.destpath = destpath;

                if (destNode != null)
                {

                    if (serversrcpath.Equals(destpath) || (!srcNode.datahash.Equals(destNode.datahash, StringComparison.CurrentCultureIgnoreCase)))
                    {

                        if (!isContinue)
                        {
                            ProcessMsgForm form = new ProcessMsgForm(KLanguage.getValue("k.conflictremind"),
                                KFileTools.getName(serversrcpath) + " " + KLanguage.getValue("e.fileexit"),
                               "/icon/retry.png", KLanguage.getValue("k.buton.skip"), "/icon/copyfornewversion.png",
                               KLanguage.getValue("k.buton.newversion"));
                            DialogResult result = form.ShowDialog();
                            if (form.isRemenberMe())
                            {
                                isContinue = true;
                            }

                            if (result == DialogResult.Yes)
                            {
                                isSkip = false;
                            }
                            else
                            {
                                isSkip = true;
                            }

                        }
                        if (isSkip)
                        {

                            jobStat.skipDatas.Add(new String[] { jobStat.srcpath, jobStat.destpath });
                        }
                        else
                        {
                            // Unlike the plain copy below, this branch adds no entry to
                            // successDatas.
                            KLogs.info("文件复制-创建新版本", new object[] { serversrcpath, destpath });
                            KabalaSpace.doputfile(srcNode, destpath);
                        }
                    }
                    else
                    {
                        jobStat.skipDatas.Add(new String[] { jobStat.srcpath, jobStat.destpath });
                    }
                }
                else
                {
                    KLogs.info("文件复制", new object[] { serversrcpath, destpath });
                    KabalaSpace.doputfile(srcNode, destpath);
                    jobStat.successDatas.Add(new string[] { jobStat.srcpath, jobStat.destpath });
                }



            }
            catch (Exception e)
            {
                KLogs.error(e);
                jobStat.errorDatas.Add(new string[] { jobStat.srcpath, e.Message, jobStat.destpath });

            }
        }

        /// <summary>
        /// Counts finished files as successes plus errors over all files, leaving skips out. For
        /// example, 3 successes and 1 error out of 10 give 4/10.
        /// </summary>
        private String getTotalProgress()
        {
            int len = jobStat.successDatas.Count + jobStat.errorDatas.Count;
            return len.ToString() + "/" + serverSrcNodes.Count.ToString();
        }

        /// <summary>
        /// Remaining is the total minus successes, errors and skips. For example, 10 files with 3,
        /// 1 and 2 leave 4.
        /// </summary>
        private string getTotalNumber()
        {
            return KLanguage.getValue("k.success") + " " + jobStat.successDatas.Count.ToString()
                + " , " + KLanguage.getValue("k.failed") + " " + jobStat.errorDatas.Count.ToString() + ", "
                + KLanguage.getValue("k.skip") + " " + jobStat.skipDatas.Count.ToString() + " , "
                + KLanguage.getValue("k.remain") + " " + (serverSrcNodes.Count - jobStat.successDatas.Count
                - jobStat.errorDatas.Count - jobStat.skipDatas.Count).ToString(); ;
        }

        /// <summary>
        /// Percent from successes plus errors, integer-divided and capped at 100, so 4 of 10 gives
        /// 40. An empty job gives 0 instead of dividing by zero.
        /// </summary>
        private int getPercent()
        {
            if (serverSrcNodes.Count == 0)
            {
                return 0;
            }
            int precent = (jobStat.successDatas.Count + jobStat.errorDatas.Count) * 100 / serverSrcNodes.Count;
            if (precent > 100)
            {
                precent = 100;
            }

            return precent;
        }

        /// <summary>
        /// Refreshes the derived progress fields, then returns the shared JobStat object itself.
        /// </summary>
        public JobStat stat()
        {

            jobStat.totalprogress = getTotalProgress();
            jobStat.totalnumber = getTotalNumber();
            jobStat.precent = getPercent();
            return jobStat;
        }

        /// <summary>
        /// pause, cancel and running only set the status. The copy loops react at their next check,
        /// between files.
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


        public bool isExit()
        {
            return jobStat.status == JobStatus.EXIT;
        }

        /// <summary>
        /// Retries every recorded error once. The list is copied and cleared first so failures from
        /// the retries are recorded fresh. Each entry holds the source at index 0 and the
        /// destination at index 2, as written by the four-argument start. PAUSE and CANCEL are
        /// honoured between entries, and cancel stops the loop, but the status ends as OVER either
        /// way.
        /// </summary>
        public void handleError()
        {
            jobStat.status = JobStatus.RUN;



            string[][] array = jobStat.errorDatas.ToArray();
            jobStat.errorDatas.Clear();

            if (null != array)
            {
                for (int i = 0; i < array.Length; i++)
                {
                    while (jobStat.status == JobStatus.PAUSE)
                    {
                        System.Threading.Thread.Sleep(1000);
                    }
                    if (jobStat.status == JobStatus.CANCEL)
                    {
                        break;
                    }
                    start(array[i][0], array[i][2]);

                }
            }

            jobStat.status = JobStatus.OVER;
        }

        public void setForm(Form form)
        {
            this.showForm = form;
        }
    }
}
