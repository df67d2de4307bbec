/*
 * Backs a form that lists locally cached files and acts on them. listFiles starts a worker thread
 * that scans the work directory and matches each file to a node fetched per session space. It then
 * sends the rows to the form's script as JSON through CSharpCallback_ListCacheFiles. The per-row
 * actions take a local path from that list. The form is the only field; closeWindow and the
 * TopMost change reach it through form.Invoke.
 */
namespace bratevio.dokan {
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using com.zalsalio.kabala.commons;
    using kabala.sdk;
    using kabala.sdk.bean;

    class CacheControl
    {
        /// <summary>
        /// Set once by the constructor; it receives the script callback and is the window that
        /// closeWindow hides, closes and disposes.
        /// </summary>
        private CommonForm form { get; set; }
         
        public CacheControl(CommonForm form)
        {
            this.form = form;
        }
        public void closeWindow()
        {
            // A separate new thread hands the hide, close and dispose over to the form's own
            // thread rather than running them on the caller's thread.
            new Thread(() =>
            {
                this.form.Invoke((Action)(() =>
                {
                    this.form.Hide();
                    this.form.Close();
                    this.form.Dispose();
                }));
            }).Start();
        }
        /// <summary>
        /// Opens the folder that contains the given file, not the file itself.
        /// </summary>
        public void openDir(string filepath)
        {
            KCommonTools.openfile(KFileTools.getParentPath(filepath));
        }
        public string formatSpacePath(string spacepath)
        {
            string spath = KabalaSession.parseShowPathOfSpath(spacepath);
            // A null or empty display path falls back to the raw space path, so the caller always
            // gets some text back.
            if (spath == null || spath.Length == 0)
            {
                return spacepath;
            }
            return spath;
        }
        public string getName(string path)
        {
            return KFileTools.getName(path);
        }
        /// <summary>
        /// Returns at once. An exception from the scan is only logged on the worker thread, so on
        /// failure the script receives no callback.
        /// </summary>
        public void listFiles()
        {
            new Thread(() =>
            {
                try
                {
                    this.listCacheFiles();
                }
                catch (Exception ex)
                {
                    KLogs.error(ex);
                }
            }).Start();
            
        }
        /// <summary>
        /// Linear search by exact, case-sensitive path equality that returns the first match or
        /// null, so the second pass below costs files times nodes.
        /// </summary>
        private Spacenode findNode(List<Spacenode> snodes,string spacepath)
        {
            foreach (Spacenode n in snodes)
            {
                if (n.path.Equals(spacepath))
                {
                    return n;
                }
            }
            return null;
        }
        public void listCacheFiles()
        {
            // This touches the form through its own thread, since listCacheFiles runs on the worker
            // thread started by listFiles.
            this.form.Invoke((Action)(() => this.form.TopMost = false));
            string parenth = DokanPath.GetDokanWorkDirectory();
            List<KFileTools.LFileNode> flist = KFileTools.FindDirectoryChildren(parenth, false, true, 0);

            List<Dictionary<string, object>> list = new List<Dictionary<string, object>>();
            List<Spacenode> allnodes = new List<Spacenode>();
 
            // First pass: for each space, collect the space paths of files whose relative path
            // begins with that space name and a slash (ignoring case), then fetch their nodes in
            // one getnodes call per space.
            foreach(SessionSpace ss in KabalaSession.listspaces())
            {
                List<string> spaceLst = new List<string>();
                foreach (KFileTools.LFileNode f in flist)
                {
                    if (KFileTools.isHidden(f.path) || KFileTools.isSystem(f.path)
                        || DokanPath.InDokanRecycled(f.path)
                    ){
                        continue;
                    }
                    string sname = ss.spacename;
                    // Drops the work directory and the separator after it; for example, a work
                    // directory "C:/w" and a file "C:/w/docs/a.txt" give "docs/a.txt", which
                    // matches space "docs".
                    string subpath = f.path.Substring(parenth.Length + 1);
                    KLogs.info(f.path, sname, subpath);
                    if (subpath.StartsWith(sname+@"/",StringComparison.CurrentCultureIgnoreCase))
                    {
                        string spacepath = DokanPath.ParseSpaceFromLocal(f.path);
                        spaceLst.Add(spacepath);
                    }
                }
                // A null or empty result adds nothing for that space.
                List<Spacenode> tempSpaceLst=KabalaSpace.getnodes(spaceLst,false);
                if (tempSpaceLst != null && tempSpaceLst.Count > 0)
                {
                    allnodes.AddRange(tempSpaceLst);
                }
            }
            
            // Second pass: it applies the same hidden, system and recycled filters, and leaves out
            // any file whose space path got no node in the first pass.
            foreach (KFileTools.LFileNode f in flist)
            {
                if (KFileTools.isHidden(f.path) || KFileTools.isSystem(f.path))
                {
                    continue;
                }
                if (DokanPath.InDokanRecycled(f.path))
                {
                    continue;
                }
                string spacepath = DokanPath.ParseSpaceFromLocal(f.path);
                Spacenode snode = findNode(allnodes, spacepath);
                if (snode == null)
                    continue;
                Dictionary<string, object> m = new Dictionary<string, object>();
                m.Add("localpath", f.path);
                m.Add("driverpath", DokanPath.ParseVirtualFromSpace(spacepath));
                m.Add("spacepath", spacepath);
                m.Add("showpath", snode.showpath);
                string md5 = DokanIO.GetFileDatahash(f.path);
                // A file counts as unmodified when its hash equals the node's current hash or one
                // of its history versions. The flag is the string "true" or "false".
                if (md5.Equals(snode.datahash)
                    ||  FileSyncCompare.isHistoryVersionMd5(md5, snode.versions))
                {
                    m.Add("ismodify", "false");
                }
                else
                {
                    m.Add("ismodify", "true");
                }
                // Version and hash come from the local swap info's first version; without swap
                // info both are empty strings.
                Spacenode localswapinfo = DokanIO.GetLocalSwapInfo(f.path);
                if (localswapinfo != null)
                {
                    m.Add("showversion", localswapinfo.versions[0].getShowVersion());
                    m.Add("datahash", localswapinfo.datahash);
                }else
                {
                    m.Add("showversion", "");
                    m.Add("datahash", "");
                }
                

                list.Add(m);
            }
            Dictionary<string, object> fm = new Dictionary<string, object>();
            // The row list is serialized to a JSON string first and then serialized again inside
            // the wrapper map, so the script receives "list" as a string.
            fm.Add("list", KJsonTools.ObjectToJson(list));
            this.form.invokeJS("CSharpCallback_ListCacheFiles(" + KJsonTools.Map2Json(fm) + ")", true);
        }
        public void doClear(string localpath)
        {
            KLogs.info("删除至回收站-缓存清理", localpath);
            // The file moves to the recycled area, which both listing passes skip through
            // InDokanRecycled.
            DokanIO.DeleteFileToRecycled(-1, localpath);
        }
        public void doModify(string localpath)
        {
            // Maps local path to space path to virtual drive path, so the file opens through the
            // drive rather than as the local cached copy.
            string spacepath = DokanPath.ParseSpaceFromLocal(localpath);
            string clientpath= DokanPath.ParseVirtualFromSpace(spacepath);
            KCommonTools.openfile(clientpath);
        }
        public void doDiff(string localpath)
        {
           
        }
        public void doUpload(string localpath)
        {
            
        }
        public void doOpenDir(string dir)
        {
            // Opens the given path as it is, unlike openDir, which opens the parent.
            KCommonTools.openfile(dir);
        }
    }
}
