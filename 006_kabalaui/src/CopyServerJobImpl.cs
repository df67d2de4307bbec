/*
 * Copies selected items into a destination folder as a pausable job using server-side copy calls,
 * with no conflict dialog. countFile fetches the nodes of the selected paths without expanding
 * folders, so progress counts one unit per selected item. start rebases each item onto
 * serverDestPath, looks up which destinations exist, and hands each item to copyServerFile or
 * copyFolder. An existing destination is never overwritten but gets a new name with a copy suffix
 * and a counter. A failure inside a folder copy aborts the rest of that folder and marks the item
 * as failed, and pause, cancel and running only change jobStat.status, which is polled between
 * items.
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
    public class CopyServerJobImpl : JobInterface
    {

        /// <summary>
        /// Parent of the first selected path. It is cut from each source path when computing that
        /// item's destination, so all selections are expected to share it.
        /// </summary>
        private string serverSrcPath = "";
        private string serverDestPath = "";
        private string[] serverpaths;
        /// <summary>
        /// Selected nodes, files and folders alike, as returned by getnodes. Folders stay
        /// unexpanded here.
        /// </summary>
        private List<Spacenode> serverSrcNodes = new List<Spacenode>();
        private List<String> serverfolders = new List<String>();



        private JobStat jobStat = null;
        /// <summary>
        /// Existing destination nodes for the selected items, keyed by lower-cased path. The retry
        /// path reuses this map as well.
        /// </summary>
        private Dictionary<string, Spacenode> destSpacenodes = new Dictionary<string, Spacenode>();


        private Form showForm;

        /// <summary>
        /// Only records the inputs and sets up a running JobStat with empty result lists.
        /// </summary>
        public CopyServerJobImpl(string serverDestPath, string[] serverpaths)
        {
            this.serverDestPath = serverDestPath;
            this.serverpaths = serverpaths;
            if (serverpaths != null && serverpaths.Length > 0)
            {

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
        /// Fetches the nodes for all selected paths in one getnodes call and appends them in the
        /// returned order. Folder contents are handled later by copyFolder.
        /// </summary>
        public void countFile()
        {
            if (serverpaths != null && serverpaths.Length > 0)
            {


                List<Spacenode> nodes = KabalaSpace.getnodes(new List<string>(serverpaths), true);
                for (int i = 0; i < nodes.Count; i++)
                {
                    serverSrcNodes.Add(nodes[i]);
                }
            }
        }



        /// <summary>
        /// Returns every node below dirpath, folders and files alike, with each folder listed
        /// before its own contents. A null or empty listing yields an empty list.
        /// </summary>
        public List<Spacenode> getAllFiles(string dirpath)
        {
            List<Spacenode> nodes = KabalaSpace.listdir(dirpath, true, true, true);
            List<Spacenode> result = new List<Spacenode>();
            if (nodes != null && nodes.Count > 0)
            {


                foreach (Spacenode node in nodes)
                {
                    result.Add(node);

                    if (!node.isfile)
                    {
                        result.AddRange(getAllFiles(node.path));
                    }
                }
            }
            return result;
        }


        /// <summary>
        /// Destinations are rebased onto serverDestPath: with serverSrcPath /a and serverDestPath
        /// /b, item /a/d gives /b/d. Existing destinations are fetched in one batched call. The
        /// loop polls PAUSE once a second, and CANCEL becomes EXIT with an early return. A failure
        /// escaping an item is logged and the loop continues, and finishing sets OVER and shows an
        /// error or success tray message.
        /// </summary>
        public void start()
        {
            jobStat.srcpath = KLanguage.getValue("k.job.count");
            countFile();

            String destpath = "";
            List<String> destpaths = new List<string>();
            for (int i = 0; i < serverSrcNodes.Count; i++)
            {
                destpath = serverDestPath + serverSrcNodes[i].path.Substring(serverSrcPath.Length);
                destpaths.Add(destpath);

            }


            destSpacenodes = KabalaUtils.snodesToMap(KabalaUtils.getspacenodes(destpaths, 1000, true));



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

                    destpath = serverDestPath + serverSrcNodes[i].path.Substring(serverSrcPath.Length);


                    // Lookups use the lower-cased path to match the keys of destSpacenodes.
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
        /// Copies one file on the server, creating the destination's parent first if it is missing.
        /// If destNode exists, a new name is searched: the pure name plus the copy suffix, then "
        /// (i)" from i = 1, keeping the extension, checking getnode until it returns null with no
        /// upper limit. For /b/f.txt with pure name f this tries /b/f plus the suffix plus .txt,
        /// then the same with (1), then with (2). Errors are logged and rethrown so the caller
        /// records them.
        /// </summary>
        public void copyServerFile(string serversrcpath, string destpath, Spacenode destNode)
        {
            try
            {

                jobStat.srcpath = serversrcpath;
                jobStat.destpath = destpath;

                string parentPath = KFileTools.getParentPath(destpath);
                // Checked for every file, including when copyFolder has already created the
                // folders in bulk.
                if (KabalaSpace.getnode(parentPath) == null)
                {
                    KabalaSpace.mkdir(parentPath, "");
                }

                if (destNode != null)
                {
                    string ext = KFileTools.getFileExt(destpath);
           
                    string name = KFileTools.getPureName(destpath) + " - 副本";
                    int i = 0;
                    do
                    {
                        if (ext.Length > 0)
                        {
                            if (i > 0)
                            {
                                destpath = parentPath + "/" + name + " (" + i + ")" + "." + ext;
                            }
                            else
                            {
                                destpath = parentPath + "/" + name + "." + ext;
                            }
                        }
                        else 
                        {
                            if (i > 0)
                            {
                                destpath = parentPath + "/" + name + " (" + i + ")";
                            }
                            else
                            {
                                destpath = parentPath + "/" + name;
                            }
                        }
                        i++; 
                    } while (KabalaSpace.getnode(destpath) != null);


                    KLogs.info("文件复制 copyServerFile", new object[] { serversrcpath, destpath });
                    // Updated so the progress display shows the renamed target.
                    jobStat.destpath = destpath;
                    KabalaSpace.copy(new List<string>(new string[] { serversrcpath }), new List<string>(new string[] { destpath }));
                }
                else
                {
                    KLogs.info("文件复制 copyServerFile", new object[] { serversrcpath, destpath });
                    KabalaSpace.copy(new List<string>(new string[] { serversrcpath }), new List<string>(new string[] { destpath }));
                }



            }
            catch (Exception e)
            {


                KLogs.error(e);
                throw e;

            }
        }



        /// <summary>
        /// Copies a folder tree. With an existing destNode a free folder name is picked the same
        /// way as for files, where any text after a dot counts as an extension, and that folder is
        /// created. Then every descendant is rebased from serversrcpath to destpath, subfolders are
        /// created in one batch, and existing target files are looked up. Each file goes through
        /// copyServerFile, which renames again on a conflict. An exception from any file stops the
        /// remaining ones and is rethrown.
        /// </summary>
        public void copyFolder(string serversrcpath, string destpath, Spacenode destNode)
        {

            try
            {

                jobStat.srcpath = serversrcpath;
                jobStat.destpath = destpath;
                if (destNode != null)
                {

                    string parentPath = KFileTools.getParentPath(destpath);
                    string ext = KFileTools.getFileExt(destpath);
                    string name = KFileTools.getPureName(destpath) + " - 副本";
                    int i = 0;
                    do
                    {
                        if (ext.Length > 0)
                        {
                            if (i > 0)
                            {
                                destpath = parentPath + "/" + name + " (" + i + ")" + "." + ext;
                            }
                            else
                            {
                                destpath = parentPath + "/" + name + "." + ext;
                            }
                        }
                        else
                        {
                            if (i > 0)
                            {
                                destpath = parentPath + "/" + name + " (" + i + ")";
                            }
                            else
                            {
                                destpath = parentPath + "/" + name;
                            }
                        }
                        i++; 
                    } while (KabalaSpace.getnode(destpath) != null);


                    // Created before the source is listed so the child folders have a parent.
                    KabalaSpace.mkdir(destpath, "");


                    KLogs.info("文件复制 copyFolder", new object[] { serversrcpath, destpath });

                    String destChild = "";
                    List<Spacenode> nodes = getAllFiles(serversrcpath);
                    List<String> destDirs = new List<String>();
                    List<String> destFiles = new List<String>();
                    foreach (Spacenode child in nodes)
                    {
                        destChild = destpath + child.path.Substring(serversrcpath.Length);
                        if (!child.isfile)
                        {
                            destDirs.Add(destChild);

                        }
                        else
                        {
                            destFiles.Add(destChild);
                        }
                    }
                    KabalaUtils.blukMkdirs(destDirs);


                    // Local map hiding the field. It covers only this folder's files.
                    Dictionary<string, Spacenode> destSpacenodes = KabalaUtils.snodesToMap(KabalaUtils.getspacenodes(destFiles, 1000, true));
                    foreach (Spacenode child in nodes)
                    {
                        if (child.isfile)
                        {
                            destChild = destpath + child.path.Substring(serversrcpath.Length);
                            if (destSpacenodes != null && destSpacenodes.ContainsKey(destChild.ToLower()))
                            {
                                copyServerFile(child.path, destChild, destSpacenodes[destChild.ToLower()]);

                            }
                            else
                            {
                                copyServerFile(child.path, destChild, null);
                            }
                        }
                    }




                }
                else
                {
                    // Creates destpath only if getnode finds nothing there. A folder found there
                    // is reused and the copied files are added into it.
                    if (KabalaSpace.getnode(destpath) == null)
                    {
                        KabalaSpace.mkdir(destpath, "");
                    }
                    KLogs.info("文件复制 copyFolder", new object[] { serversrcpath, destpath });

                    String destChild = "";
                    List<Spacenode> nodes = getAllFiles(serversrcpath);
                    List<String> destDirs = new List<String>();
                    List<String> destFiles = new List<String>();
                    foreach (Spacenode child in nodes)
                    {
                        destChild = destpath + child.path.Substring(serversrcpath.Length);
                        if (!child.isfile)
                        {
                            destDirs.Add(destChild);

                        }
                        else
                        {
                            destFiles.Add(destChild);
                        }
                    }
                    KabalaUtils.blukMkdirs(destDirs);


                    Dictionary<string, Spacenode> destSpacenodes = KabalaUtils.snodesToMap(KabalaUtils.getspacenodes(destFiles, 1000, true));
                    foreach (Spacenode child in nodes)
                    {
                        if (child.isfile)
                        {
                            destChild = destpath + child.path.Substring(serversrcpath.Length);
                            if (destSpacenodes != null && destSpacenodes.ContainsKey(destChild.ToLower()))
                            {
                                copyServerFile(child.path, destChild, destSpacenodes[destChild.ToLower()]);

                            }
                            else
                            {
                                copyServerFile(child.path, destChild, null);
                            }
                        }
                    }

                }





            }
            catch (Exception e)
            {


                KLogs.error(e);
                throw e;
            }
        }

        /// <summary>
        /// Retry entry used by handleError. It resolves the selected node and any existing
        /// destination from the lists start built. A source that is not among serverSrcNodes is
        /// recorded as skipped.
        /// </summary>
        public void start(string serversrcpath, string destpath)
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
        /// Dispatches by node type and records a success only if no exception escapes.
        /// copyServerFile and copyFolder rethrow, so a failure lands in errorDatas as source,
        /// message, destination. The recorded destination is the requested one, not any renamed
        /// path.
        /// </summary>
        public void start(Spacenode srcNode, String serversrcpath, Spacenode destNode, String destpath)
        {
            try
            {


                jobStat.srcpath = serversrcpath;
                jobStat.destpath = destpath;

                if (srcNode != null)
                {

                    if (srcNode.isfile)
                    {
                        copyServerFile(serversrcpath, destpath, destNode);

                    }
                    else
                    {
                        copyFolder(serversrcpath, destpath, destNode);
                    }
                }


                jobStat.successDatas.Add(new string[] { serversrcpath, destpath });

            }
            catch (Exception e)
            {
                KLogs.error(e);
                jobStat.errorDatas.Add(new string[] { serversrcpath, e.Message, destpath });

            }
        }

        /// <summary>
        /// Progress counts selected items, so a folder with many files is one unit. For example, 2
        /// of 5 done shows 2/5.
        /// </summary>
        private String getTotalProgress()
        {
            int len = jobStat.successDatas.Count + jobStat.errorDatas.Count;
            return len.ToString() + "/" + serverSrcNodes.Count.ToString();
        }

        /// <summary>
        /// Remaining is the item count minus successes, errors and skips. For example, 5 items with
        /// 2, 1 and 0 leave 2.
        /// </summary>
        private string getTotalNumber()
        {
            return KLanguage.getValue("k.success") + " " + jobStat.successDatas.Count.ToString()
                + " , " + KLanguage.getValue("k.failed") + " " + jobStat.errorDatas.Count.ToString()
                + ", " + KLanguage.getValue("k.skip") + " " + jobStat.skipDatas.Count.ToString() + " , "
                + KLanguage.getValue("k.remain") + " "
                + (serverSrcNodes.Count - jobStat.successDatas.Count
                - jobStat.errorDatas.Count - jobStat.skipDatas.Count).ToString(); ;
        }

        /// <summary>
        /// Integer percent of successes plus errors, capped at 100, so 2 of 5 gives 40. No items
        /// gives 0 instead of dividing by zero.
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
        /// Fills the derived fields, then returns the shared JobStat object itself.
        /// </summary>
        public JobStat stat()
        {

            jobStat.totalprogress = getTotalProgress();
            jobStat.totalnumber = getTotalNumber();
            jobStat.precent = getPercent();
            return jobStat;
        }

        /// <summary>
        /// Status setters only. The loops notice the change at their next check, between items.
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
        /// Retries each recorded failure once, using the source at index 0 and the destination at
        /// index 2. The list is copied and cleared first so the retries record their own outcome.
        /// Cancel here sets EXIT and returns without reaching OVER; otherwise the status ends as
        /// OVER.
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
                        jobStat.status = JobStatus.EXIT;
                        return;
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
