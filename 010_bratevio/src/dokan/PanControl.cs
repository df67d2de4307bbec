/*
 * Compares a local file or folder behind a virtual drive path with its server copy and reports the
 * result to a browser-hosted form through a JavaScript callback. Each file is classified as
 * upload, download, delete-local, conflict or no action. The constructor turns the virtual path
 * into a space path and then a local path. startDiffCompare, usually started by asyncDiffCompare,
 * fills difflist, which the dirDiff methods later read. The other entry points either launch an
 * external diff tool on a server download URL or queue single-file sync jobs with FileJob.
 */
using CefSharp.WinForms;
using com.zalsalio.kabala.commons;
using commons;
using kabala.sdk;
using kabala.sdk.bean;
using kwindeamon;
using bratevio.filesync;
using OfficeOpenXml;
using OfficeOpenXml.DataValidation;
using OfficeOpenXml.Style;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using System.Web;
using System.Windows.Forms;
using winhook;

namespace bratevio.dokan
{
    /// <summary>
    /// Holds the resolved paths, the form it reports to and the last compare result for one compare
    /// window.
    /// </summary>
    class PanControl
    {
        string localpath { get; set; }
        /// <summary>
        /// Server-side path, resolved from the virtual path before localpath is derived from it.
        /// </summary>
        string spacepath { get; set; }
        FileSyncCompareStat stat { get; set; }
        CommonForm form { get; set; }
        /// <summary>
        /// One dictionary per compared local file, with keys localpath, spacepath, path and type.
        /// It stays null until startDiffCompare runs.
        /// </summary>
        List<Dictionary<string,object>> difflist { get; set; }
        /// <summary>
        /// The space path must be resolved first, because the local path is derived from it rather
        /// than from the virtual path.
        /// </summary>
        public PanControl(string virtualpath,CommonForm from)
        {
            this.spacepath = DokanPath.ParseSpaceFromVirtual(virtualpath);
            this.localpath = DokanPath.ParseLocalFromSpace(spacepath);
            form = from;
        }
        
        /// <summary>
        /// Runs the compare on a new thread and only logs exceptions, so a failure before the
        /// JavaScript call leaves the page with no callback.
        /// </summary>
        public void asyncDiffCompare()
        {
            new Thread(new ThreadStart(delegate ()
            {
                try
                {
                    startDiffCompare();
                }
                catch (Exception e)
                {
                    KLogs.error(e);
                }
            })).Start();
        }
        public void closeWindow()
        {
            // A new thread hands the hide, close and dispose over to the form's own thread.
            new Thread(new ThreadStart(delegate ()
            {
                try
                {
                    // Invoke blocks this helper thread until the form's UI thread has run the
                    // delegate; Dispose comes after Close so the closed form's resources are
                    // released.
                    form.Invoke((Action)(() =>
                    {
                        form.Hide();
                        form.Close();
                        form.Dispose();
                    }));
                }
                catch (Exception e)
                {
                    KLogs.error(e);
                }
            })).Start();
        }
        public void showMainAndClose()
        {
            // Brings the main window forward before this window is torn down.
            KGlobal.mainWindow.activeTopLevel();
            closeWindow();
        }
        /// <summary>
        /// 将list类型的路径集合转换为 map类型结合
        /// </summary>
        /// <param name="snodes"></param>
        /// <returns></returns>
        Dictionary<string,Spacenode> WrapperSpacenode(List<Spacenode> snodes)
        {
            // Dictionary.Add throws on a repeated path, so the server list must hold each path
            // once. The exception propagates to startDiffCompare's caller.
            Dictionary<string, Spacenode> wrapper = new Dictionary<string, Spacenode>();
            foreach(Spacenode sn in snodes)
            {
                wrapper.Add(sn.path, sn);
            }
            return wrapper;
        }
        /// <summary>
        /// lpaths maps each local path to its space path. A space path with no server node is
        /// passed on as null, meaning "not on server". Every entry is appended to difflist,
        /// including Continue ones, so the list must already exist.
        /// </summary>
        void DoFileCompare(Dictionary<string,string> lpaths,List<Spacenode> snode)
        {

            Dictionary<string, Spacenode> snodesmap = WrapperSpacenode(snode);
            foreach(var k in lpaths)
            {
                Spacenode sn = null;
                if (snodesmap.ContainsKey(k.Value))
                {
                    sn = snodesmap[k.Value];
                }
                ConsumerType type = ComputeCompareConsumerType(k.Key, k.Value, sn);
                Dictionary<string, object> fnode = new Dictionary<string, object>();
                fnode.Add("localpath", k.Key);
                fnode.Add("spacepath", k.Value);
                // The relative path strips the compare root. For example, root D:\a and file
                // D:\a\b\c.txt give \b\c.txt.
                fnode.Add("path", k.Key.Substring(this.localpath.Length));
                fnode.Add("type", type.ToString());
                difflist.Add(fnode);
            }
        }
        /// <summary>
        /// Chooses the action from three hashes: the current local file, the cached swap record of
        /// the last synced state, and the server node with its version history.
        /// </summary>
        static ConsumerType ComputeCompareConsumerType(string local,string server,Spacenode spacenode)
        {
            local = KFileTools.parsePath(local);
            // Directories and paths that are not files need no action.
            if (!KFileTools.isFile(local))
            {
                return ConsumerType.Continue;
            }
            ConsumerType pType = ConsumerType.Continue;
            if (spacenode == null) //服务端不存在该文件
            {
                Spacenode swap = DokanIO.GetLocalSwapInfo(local);
                if (swap == null) //本地也不存在该文件的缓存记录
                {
                    // The file is on neither the server nor the local cache record, so it is new
                    // locally and is uploaded.
                    pType = ConsumerType.UploadFile;
                }
                else
                {
                    string md5 = DokanIO.GetFileDatahash(local);
                    // If the local hash equals the cached hash or any earlier version, the local
                    // copy was never edited past a known server state. The server removal
                    // therefore wins, and the local file is deleted.
                    if (md5.Equals(swap.datahash) || FileSyncCompare.isHistoryVersionMd5(md5, swap.versions))
                    {
                        pType = ConsumerType.DeleteLocalFile;
                    }
                    else
                    {
                        pType = ConsumerType.UploadFile;
                    }
                }
            }
            else
            {
                Spacenode swap = DokanIO.GetLocalSwapInfo(local);
                string nownodemd5 = DokanIO.GetFileDatahash(local);
                // With no cache record there is no common base, so differing hashes cannot be
                // resolved automatically.
                if (swap == null) //本地不存在缓存该NODE
                {
                    if (nownodemd5.Equals(spacenode.datahash))
                    {
                        pType = ConsumerType.Continue;
                    }
                    else
                    {
                        pType = ConsumerType.Conflict;
                    }
                }
                else if (swap.datahash.Equals(spacenode.datahash)) //服务端数据没有任何变化
                {
                    // The server is unchanged since the last sync, so any local difference is a
                    // local edit to upload.
                    if (nownodemd5.Equals(spacenode.datahash))
                    {
                        pType = ConsumerType.Continue;
                    }
                    else
                    {
                        pType = ConsumerType.UploadFile;
                    }
                }
                else if (FileSyncCompare.isHistoryVersionMd5(nownodemd5, spacenode.versions))
                {
                    pType = ConsumerType.DownloadFile;
                }
                else
                {
                    pType = ConsumerType.Conflict;
                }
            }
            return pType;
        }
        /// <summary>
        /// A single file produces only execute and isdir, and difflist stays empty. A folder is
        /// listed recursively, hidden entries are skipped, server nodes are fetched in batches, and
        /// counts plus the serialized list are sent to the page.
        /// </summary>
        public void startDiffCompare()
        {
            form.TopMost = false;
            Dictionary<string, object> jsonresult = new Dictionary<string, object>();
            // Recreated on each run, so repeated compares do not accumulate entries.
            difflist = new List<Dictionary<string, object>>();

           
            List<KFileTools.LFileNode> lnodes = new List<KFileTools.LFileNode>();
            if (KFileTools.isFile(localpath)){
                lnodes.Add(new KFileTools.LFileNode(localpath, false));
                // A null node from getnode falls into the "server does not have the file" branch.
                ConsumerType pType = ComputeCompareConsumerType(localpath, spacepath, KabalaSpace.getnode(spacepath,false));
                jsonresult.Add("execute", pType.ToString());
                jsonresult.Add("isdir",false);
            }
            else
            {
                jsonresult.Add("isdir", true);
                //获取本地目录递归的文件
                lnodes = KFileTools.FindDirectoryChildren(localpath, false, true, 0);
                KLogs.info("localnodes", lnodes.Count);
                List<string> srcpathlist = new List<string>();
                Dictionary<string, string> pathlist = new Dictionary<string, string>();
                for (int i = 0; i < lnodes.Count; i++)
                {
                    if (!KFileTools.isHidden(lnodes[i].path))
                    {
                        string serverpath = DokanPath.ParseSpaceFromLocal(lnodes[i].path);
                        srcpathlist.Add(serverpath);
                        pathlist.Add(lnodes[i].path, serverpath);
                        // Server nodes are fetched in batches of 100 paths. The i == last check
                        // flushes the final partial batch; when the last entry is hidden the
                        // remaining paths are sent after the loop.
                        if (srcpathlist.Count % 100 == 0 || i == lnodes.Count - 1)
                        {
                            List<Spacenode> snode = KabalaSpace.getnodes(srcpathlist, false);
                            DoFileCompare(pathlist, snode);
                            // Both collections are cleared together so they stay paired and the
                            // next batch compares only its own paths.
                            srcpathlist.Clear();
                            pathlist.Clear();
                        }

                    }
                }
                if (srcpathlist.Count > 0)
                {
                    DoFileCompare(pathlist, KabalaSpace.getnodes(srcpathlist, false));
                    srcpathlist.Clear();
                    pathlist.Clear();
                }
                KLogs.info("localnodes2", lnodes.Count);
                int _conflictCount = 0;
                int _deleteLocal = 0;
                int _downloadCount = 0;
                int _uploadCount = 0;
                // Types are stored as strings, so each entry is compared with the enum's ToString.
                // Continue entries are counted in no total.
                for (int i = 0; i < difflist.Count; i++)
                {
                    if (difflist[i]["type"].Equals(ConsumerType.Conflict.ToString()))
                    {
                        _conflictCount++;
                    }
                    else if (difflist[i]["type"].Equals(ConsumerType.UploadFile.ToString()))
                    {
                        _uploadCount++;
                    }
                    else if (difflist[i]["type"].Equals(ConsumerType.DownloadFile.ToString()))
                    {
                        _downloadCount++;
                    }
                    else if (difflist[i]["type"].Equals(ConsumerType.DeleteLocalFile.ToString()))
                    {
                        _deleteLocal++;
                    }
                }
                jsonresult.Add("conflictCount", _conflictCount);
                jsonresult.Add("downloadCount", _downloadCount);
                jsonresult.Add("deleteCount", _deleteLocal);
                jsonresult.Add("uploadCount", _uploadCount);
                // The list is stored already serialized, so it is embedded under "list" as a JSON
                // string rather than as nested objects.
                jsonresult.Add("list", KJsonTools.ObjectToJson(difflist));
            }
            KLogs.info("对比信息", KJsonTools.Map2Json(jsonresult));
            // The JSON text is spliced directly into a JavaScript call expression for the page's
            // CSharpCallback_AfterDiffCompare handler.
            form.invokeJS("CSharpCallback_AfterDiffCompare("+KJsonTools.Map2Json(jsonresult)+")", true);
            //显示差异窗口
            if (KFileTools.isDir(localpath) && difflist.Count > 0)
            {
                // Enlarges and centres the window on the primary working area. For a 1920x1040
                // area, Left is (1920-1000)/2 = 460 and Top is (1040-700)/2 = 170.
                form.Width = 1000;
                form.Height = 700;
                form.Left = (Screen.PrimaryScreen.WorkingArea.Width - form.Width) / 2;
                form.Top = (Screen.PrimaryScreen.WorkingArea.Height - form.Height) / 2;
            }
            
        }
      
        /// <summary>
        /// 执行文件对比 - 删除本地
        /// </summary>
        public  void fileDiff_Deletelocal()
        {
            DokanCtrl.kinfo("文件对比-删除本地", localpath, spacepath);
            // Unlike the upload and download variants, this job is queued without showTray set.
            FileJob.addJob(new FileSyncDocument(localpath, spacepath, ConsumerType.DeleteLocalFile));
        }
      
        /// <summary>
        /// 执行文件对比-上传
        /// </summary>
        public  void fileDiff_Uploadfile()
        {
            DokanCtrl.kinfo("文件对比-上传文件", localpath, spacepath);
            // Queued as OnlyUploadFile rather than the UploadFile type used when classifying.
            FileJob.addJob(new FileSyncDocument(localpath, spacepath, ConsumerType.OnlyUploadFile) { showTray = true });
        }
        /// <summary>
        /// 执行文件对比-下载
        /// </summary>
        public  void fileDiff_Downloadfile()
        {
            DokanCtrl.kinfo("文件对比-下载文件", localpath, spacepath);
            FileJob.addJob(new FileSyncDocument(localpath, spacepath, ConsumerType.OnlyDownloadFile) { showTray = true });
        }
        /// <summary>
        /// Acts only when the compare root is a file; for a folder the thread ends without doing
        /// anything.
        /// </summary>
        public void fileDiff()
        {
            new Thread(new ThreadStart(delegate ()
            {
                try
                {
                    if (KFileTools.isFile(localpath))
                    {
                        startKabalaDiff(localpath, spacepath);
                    }
                }
                catch (Exception e)
                {
                    KLogs.error(e);
                }
            })).Start();
        }
        /// <summary>
        /// Backslash-escapes double quotes so a quote in a path or URL cannot end its quoted
        /// argument; for example, a"b becomes a\"b. Null is returned as is, and string
        /// concatenation treats it as empty.
        /// </summary>
        static string EscapeArg(string value)
        {
            if (value == null)
            {
                return value;
            }
            return value.Replace("\"", "\\\"");
        }
        /// <summary>
        /// Looks up the server node, asks for a download URL for its current hash, and then runs
        /// kabaladiff.exe hidden with the file name, local file, URL and server size. WaitForExit
        /// blocks until the tool closes, which is why callers run it on their own thread.
        /// </summary>
        void startKabalaDiff(string local, string space)
        {
            form.TopMost = false;
            Spacenode sn = KabalaSpace.getnode(space);
            if (sn == null)
            {
                KDialogTools.Show(KLanguage.getValue("e.serverfilenotexit"), KLanguage.getValue("k.msgremind"), MessageBoxButtons.OK, KLanguage.getValue("k.ok"));
                return;
            }
            string url = null;
            Exception dbe = null;
            try
            {
                // Any exception, including a NullReferenceException from a null response, is kept
                // so its message can be added to the dialog below.
                url = KabalaSpace.askdownload(space, sn.datahash).url;
            }
            catch (Exception e)
            {
                dbe = e;
                KLogs.error(e);
            }
            if (url == null)
            {
                string msg = KLanguage.getValue("k.conflict.text4") + "! ";
                if (dbe != null)
                {
                    msg += Environment.NewLine + dbe.Message;
                }
                KDialogTools.Show(msg, KLanguage.getValue("k.msgremind"), MessageBoxButtons.OK, KLanguage.getValue("k.ok"));
                return;
            }
            Process proc = new Process();
            proc.StartInfo.CreateNoWindow = true;
            proc.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            // FileName is relative, so the tool is expected in the application's own folder.
            proc.StartInfo.WorkingDirectory = KCommonTools.getExeParentPath();
            proc.StartInfo.FileName = "kabaladiff.exe";
            proc.StartInfo.Arguments = "-name \"" + EscapeArg(KStringTools.PathName(local)) + "\" -onefile \"" + EscapeArg(local) + "\" -twofile \"" + EscapeArg(url) + "\" -twosize \"" + sn.datasize + "\"";
            proc.Start();
            proc.WaitForExit();
            proc.Close();
        }

        /// <summary>
        /// Dispatches on a type string from the caller. Only "diff" starts a thread; the job types
        /// are queued on the calling thread, and an unknown type does nothing.
        /// </summary>
        public void doExecuteByFile(string type,string local,string space)
        {
            if (type.Equals("diff"))
            {
                new Thread(new ThreadStart(delegate ()
                {
                    try
                    {
                        startKabalaDiff(local, space);
                    }
                    catch (Exception e)
                    {
                        KLogs.error(e);
                    }
                })).Start();
            }
            else if (type.Equals("upload"))
            {
                FileJob.addJob(new FileSyncDocument(local, space, ConsumerType.OnlyUploadFile) { showTray = true });
            }
            else if (type.Equals("download"))
            {
                FileJob.addJob(new FileSyncDocument(local, space, ConsumerType.OnlyDownloadFile) { showTray = true });
            }
            else if (type.Equals("deletelocalfile"))
            {
                FileJob.addJob(new FileSyncDocument(local, space, ConsumerType.DeleteLocalFile) { showTray = true });
            }
        }
        #region 对比目录扩展功能
        /// <summary>
        /// Each call starts its own thread, so the upload and download batches are built and queued
        /// concurrently in no fixed order.
        /// </summary>
        public void dirDiff_AllUploadOrDownload()
        {
            dirDiff_OnlyUpload();
            dirDiff_OnlyDown();
        }
        /// <summary>
        /// Reads difflist from a previous folder compare and turns every UploadFile entry into an
        /// OnlyUploadFile job. All jobs are queued in one addJob call.
        /// </summary>
        public void dirDiff_OnlyUpload()
        {
            new Thread(new ThreadStart(delegate ()
            {
                try
                {
                    List<FileSyncDocument> jobs = new List<FileSyncDocument>();
                    foreach (var k in difflist)
                    {
                        if (k["type"].Equals(ConsumerType.UploadFile.ToString()))
                        {
                            FileSyncDocument job = new FileSyncDocument(k["localpath"].ToString(),
                                k["spacepath"].ToString(), ConsumerType.OnlyUploadFile);
                            job.showTray = true;
                            jobs.Add(job);
                        }
                    }
                    FileJob.addJob(jobs);
                }
                catch (Exception e)
                {
                    KLogs.error(e);
                }
            })).Start();
            
        }
        /// <summary>
        /// Picks the DownloadFile entries from the last folder compare and queues them with the
        /// DownloadFile type itself, all in one addJob call.
        /// </summary>
        public void dirDiff_OnlyDown()
        {
            new Thread(new ThreadStart(delegate ()
            {
                try
                {
                    List<FileSyncDocument> jobs = new List<FileSyncDocument>();
                    foreach (var k in difflist)
                    {
                        if (k["type"].Equals(ConsumerType.DownloadFile.ToString()))
                        {
                            FileSyncDocument job = new FileSyncDocument(k["localpath"].ToString(),
                                k["spacepath"].ToString(), ConsumerType.DownloadFile);
                            job.showTray = true;
                            jobs.Add(job);
                        }
                    }
                    FileJob.addJob(jobs);
                }
                catch (Exception e)
                {
                    KLogs.error(e);
                }
            })).Start();
        }
        #endregion
    }
}
