/*
 * Runs a delete job over remote space nodes and reports its progress through one shared JobStat.
 * The nodes come either as paths, which countFile resolves when the job starts, or as nodes
 * already fetched. start deletes them one at a time on the calling thread. Between nodes it checks
 * the status, which pause and cancel set from outside. Each node ends up in successDatas,
 * errorDatas or skipDatas; stat turns those lists into count and percent text. handleError retries
 * the failed paths by finding them again among the nodes already resolved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using kabala.sdk;
using kabala.sdk.bean;
using com.zalsalio.kabala.commons;
using commons;

namespace kabala.ui
{
    /// <summary>
    /// 删除任务接口
    /// </summary>
    public class DeleteJobImpl : JobInterface
    {
        /// <summary>
        /// Starts as an empty list, so a job built from paths still has a valid list before
        /// countFile fills it.
        /// </summary>
        List<Spacenode> serverNodes = new List<Spacenode>();
        private string[] serverpaths;
        private JobStat jobStat;
        private Form showForm;
        /// <summary>
        /// The paths are only stored here; they are resolved to nodes when start calls countFile.
        /// </summary>
        public DeleteJobImpl(string[] serverpaths)
        {
            this.serverpaths = serverpaths;
            // The three result lists start empty so that stat and handleError can read their
            // counts before any node is processed.
            jobStat = new JobStat();
            jobStat.title = KLanguage.getValue("k.title.delete");
            jobStat.status = JobStatus.RUN;
            jobStat.successDatas = new List<string[]>();
            jobStat.errorDatas = new List<string[]>();
            jobStat.skipDatas = new List<string[]>();
        }
        public DeleteJobImpl(List<Spacenode> spacenodes)
        {
            // These nodes are used as given: serverpaths stays null, so countFile leaves this list
            // alone.
            this.serverNodes = spacenodes;
            jobStat = new JobStat();
            jobStat.title = KLanguage.getValue("k.title.delete");
            jobStat.status = JobStatus.RUN;
            jobStat.successDatas = new List<string[]>();
            jobStat.errorDatas = new List<string[]>();
            jobStat.skipDatas = new List<string[]>();
        }

        public void countFile()
        {
            // The node list is replaced only when paths were given, which keeps the list passed to
            // the node-list constructor.
            if (serverpaths != null && serverpaths.Length > 0)
            {
                serverNodes = KabalaSpace.getnodes(new List<string>( serverpaths), true);
            }
        }
        /// <summary>
        /// Linear, case-insensitive search by path using the current culture. It returns the first
        /// match, or null; start(Spacenode) records a null node as a skip.
        /// </summary>
        public static Spacenode findNode(List<Spacenode> snodes,string spacepath)
        {
            for(int i=0;i<snodes.Count;i++)
            {
                if (snodes[i].path.Equals(spacepath, StringComparison.CurrentCultureIgnoreCase))
                {
                    return snodes[i];
                }
            }
            return null;
        }
        public void start()
        {
            // While paths are being resolved, the source field shows a counting message instead of
            // a path.
            jobStat.srcpath = KLanguage.getValue("k.job.count");
            countFile();
            for (int i = 0; i < serverNodes.Count; i++) {
                try
                {
                    // A pause holds the loop here, checking once a second until another thread
                    // sets a different status.
                    while (jobStat.status == JobStatus.PAUSE)
                    {
                        System.Threading.Thread.Sleep(1000);
                    }
                    // Cancel is only seen between nodes, so a delete already running finishes
                    // first. The status then becomes EXIT so that isExit reports true.
                    if (jobStat.status == JobStatus.CANCEL)
                    {
                        jobStat.status = JobStatus.EXIT;
                        return;
                    }
                    start(serverNodes[i]);
                }
                catch (Exception e)
                {
                    KLogs.error(e);
                    jobStat.errorDatas.Add(new string[] { jobStat.srcpath, e.Message });
                }
            }
            // OVER is set only after every node has been tried. The tray message then reports
            // failure if any error was recorded, including errors from earlier nodes.
            jobStat.status = JobStatus.OVER;
            if (jobStat.errorDatas != null && jobStat.errorDatas.Count > 0)
            {
                Tray.error(KLanguage.getValue("e.1005"));
            }
            else
            {
                Tray.ShowSuccessInfo(KLanguage.getValue("k.deleteready"));
            }
        }

        public void start(Spacenode node)
        {
            try
            {
                // A null node, as findNode returns for a path it cannot match, is counted as a
                // skip with one empty field.
                if (node == null)
                {
                    jobStat.skipDatas.Add(new string[] { "" });
                    return;
                }
                jobStat.srcpath = node.path;
                // A node locked by a user is not deleted. The thrown message names the lock
                // holder, and the catch below turns it into an error entry.
                if (node.lockuser != null && node.lockuser.Length > 0)
                {
                    throw new Exception(KLanguage.getValue("e.filelocked") + ": " + KabalaApis.getUidName(node.lockuser));
                }
                
                KLogs.info("DeleteJobImpl path=" + node.path);
                KabalaSpace.deletes(new List<string> { node.path });
            
                // Success entries hold only the path. Error entries hold the path and the message,
                // and handleError reads the path at index 0.
                jobStat.successDatas.Add(new string[] { jobStat.srcpath});
                
            }
            catch (Exception e)
            {
                KLogs.error(e);
                jobStat.errorDatas.Add(new string[] { jobStat.srcpath, e.Message});

            }
        }

        private string getTotalProgress()
        {
            // Skips are not counted as finished here. For example, 10 nodes with 6 deleted and 2
            // failed gives "8/10".
            int finished = jobStat.successDatas.Count + jobStat.errorDatas.Count;
            return finished + "/" + serverNodes.Count.ToString();
        }
        private string getTotalNumber()
        {
            // Remaining is total minus success, failed and skipped; for example, 10 - 6 - 2 - 1
            // gives 1.
            return KLanguage.getValue("k.success") + " " + jobStat.successDatas.Count.ToString()
                + " , " + KLanguage.getValue("k.failed") + " " + jobStat.errorDatas.Count.ToString()
                + ", " + KLanguage.getValue("k.skip") + " " + jobStat.skipDatas.Count+" , "
                + KLanguage.getValue("k.remain") + " " + (serverNodes.Count - jobStat.successDatas.Count - jobStat.errorDatas.Count - jobStat.skipDatas.Count).ToString();
        }
        private int getPercent()
        {
            if (serverNodes.Count == 0)
            {
                return 0;
            }
            // Integer division truncates, so 2 of 3 done gives 66. Skips are not counted.
            int p = (jobStat.successDatas.Count + jobStat.errorDatas.Count) * 100 / serverNodes.Count;
            if (p > 100)
            {
                p = 100;
            }
            return p;
        }
        /// <summary>
        /// The derived fields are refreshed on every call, so a caller that polls gets current
        /// numbers in the same shared object.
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
            jobStat.status = JobStatus.RUN;
            // The failures are copied and the list is cleared, so each retry adds a fresh success
            // or error entry.
            string[][] errs =  jobStat.errorDatas.ToArray();
            jobStat.errorDatas.Clear();
            if (errs != null && errs.Length > 0)
            {
                for (int i = 0; i < errs.Length; i++)
                {
                    while (jobStat.status == JobStatus.PAUSE)
                    {
                        System.Threading.Thread.Sleep(1000);
                    }
                    if (jobStat.status == JobStatus.CANCEL)
                    {
                        // Cancel stops the retries, but the status still ends as OVER rather than
                        // EXIT.
                        break;
                    }
                    start(findNode(serverNodes, errs[i][0]));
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
