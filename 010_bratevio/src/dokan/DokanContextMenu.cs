/*
 * Context-menu commands for a mounted virtual drive: each public static method takes the Explorer
 * path(s) of the selected items and runs one action (upload, download, refresh, preview, lock,
 * unlock, clear cache, copy, move or download to a local folder). Each command first converts the
 * virtual path through DokanPath into a drive, local-cache or remote space path, depending on what
 * the next call needs. Remote state is read through DokanFile and KabalaSpace, and the work itself
 * is handed to KabalaSystemUI, FileJob or upload jobs. Most commands end with
 * InvokeRefershCommand, which clears cached metadata, relists the folder and repaints Explorer.
 * Dialogs run on the main window's thread through Invoke or BeginInvoke where the caller may be on
 * another thread.
 */
using kabala.ui;
using bratevio.driversystem.hook;
using bratevio.filesync;
using bratevio.transfer;
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using commons;
using com.zalsalio.kabala.commons;
using kabala.sdk;
using kabala.sdk.components;
using kabala.sdk.bean;

namespace bratevio.dokan
{
    class DokanContextMenu
    {
       

       /// <summary>
       /// Uploads the local cache copies of the selected items to the remote folder they sit in,
       /// after the user confirms. It returns quietly when the selection is null or empty.
       /// </summary>
       public static void InvokeUploadCommand(string[] virtualpaths)
        {
            if (virtualpaths == null || virtualpaths.Length == 0) { return; }
            if (!KDialogTools.confirm(KLanguage.getValue("k.msgremind"), KLanguage.getValue("k.1044"))) { return; }
            List<string> selectfiles = new List<string>();
            // Holds the parent directory of the first item. The loop compares every later item
            // against it, so a selection that spans two folders is rejected, because there would
            // be no single upload target.
            string lastpath = "";
            for (int i = 0; i < virtualpaths.Length; i++)
            {
                string parentdir = KFileTools.getParentPath(virtualpaths[i]);
                // The empty check lets the first item set lastpath without comparing. For example,
                // "V:\a\x.txt" then "V:\b\y.txt" gives parents "V:\a" and "V:\b", so the loop
                // stops at the second item and shows a message.
                if (lastpath.Length > 0 && !KStringTools.eq(lastpath, parentdir)) {
                    KDialogTools.message(KLanguage.getValue("k.1045"));
                    return;
                }
                else {
                    lastpath = parentdir;
                }
                // Maps the virtual path to its local cache path. Only items that exist there as
                // plain files are collected, so directories and files with no local copy drop out
                // silently.
                string lp = DokanPath.ParseLocalFromDokan(DokanPath.ParseDokanFromVirtual(virtualpaths[i]));
                if (KFileTools.isFile(lp)) { selectfiles.Add(lp); }
            }
            // Reached when nothing selected has a cached local file, for example when only folders
            // were chosen. In that case nothing is uploaded.
            if (selectfiles==null || selectfiles.Count<=0) {
                KDialogTools.message(KLanguage.getValue("k.cache.notexist"));
                return;
            }
            // The target is the remote space path of the shared parent folder, so files go back to
            // the folder they came from.
            string space_path = DokanPath.ParseSpaceFromVirtual(lastpath);
            KLogs.info("右键上传文件",space_path, KJsonTools.ObjectToJson(selectfiles));
            KDialogTools.message("doUpload Context");
            KabalaSystemUI.DoUploads(selectfiles.ToArray(), space_path);
        }
  

       /// <summary>
       /// Downloads the selected remote items into the local cache. When offline mode is on, the
       /// whole selection goes to DokanOffline instead.
       /// </summary>
       public static void InvokeDownloadCommand(string[] virtualpaths)
        {
            if (virtualpaths != null)
            {
                // In offline mode the method only converts every selection to its remote space
                // path and hands the array over, with no existence check, dialog or size cap.
                if (KParam.enableOffline)
                {
                    string[] spaceRemoteFiles = new string[virtualpaths.Length];
                    for (int i = 0; i < virtualpaths.Length; i++)
                    {
                        string dokanpath = DokanPath.ParseDokanFromVirtual(virtualpaths[i]);
                        spaceRemoteFiles[i] = DokanPath.ParseSpaceFromDokan(dokanpath);
                    }
                    offline.DokanOffline.DoDownloads(spaceRemoteFiles);
                    return;
                }
                // Caps how many files one command may queue. Folder contents are counted toward
                // this cap after they are expanded.
                int maxCacheCount = 1000;
                // Keyed by local cache path, so selecting the same item twice yields one entry.
                // Items whose remote node lookup returns null are left out.
                Dictionary<string, Spacenode> selectLiveNodes = new Dictionary<string, Spacenode>();
                bool hasDir = false;
                bool hasFileExist = false;
                for (int i = 0; i < virtualpaths.Length; i++)
                {
                    string dokanpath = DokanPath.ParseDokanFromVirtual(virtualpaths[i]);
                    string lp = DokanPath.ParseLocalFromDokan(dokanpath);
                    string sp = DokanPath.ParseSpaceFromDokan(dokanpath);
                    if (!selectLiveNodes.ContainsKey(lp))
                    {
                        Spacenode node = DokanFile.GetSpaceNode(sp);
                        if (node != null)
                        {
                            selectLiveNodes.Add(lp, node);
                            // hasDir becomes true once any selected node is a directory, and
                            // hasFileExist once any selected item already has a local copy. Each
                            // flag stays true after it is set. Only hasDir is used afterwards, to
                            // pick which confirmation text is shown.
                            if (!hasDir) { hasDir = !node.isfile; }
                            if (!hasFileExist) { hasFileExist = KFileTools.exists(lp); }
                        }
                    }
                }
                if (selectLiveNodes == null || selectLiveNodes.Count <= 0)
                {
                    Tray.ShowErrorInfoIgnoreTime(string.Format(KLanguage.getValue("e.serverfilenotexit"), new object[] { }));
                    return;
                }
                // The starting value OK is replaced by the dialog result in either branch. The
                // result decides later whether existing local files are overwritten.
                DialogResult diagResult = DialogResult.OK;
                if (hasDir)
                {
                    string dialogTitle = KLanguage.getValue("k.confirnmsg");
                    string emsg = string.Format(KLanguage.getValue("k.1034"), maxCacheCount);
                    // The button captions are skip, overwrite and cancel, mapped onto the Yes, No
                    // and Cancel slots of a YesNoCancel box.
                    string[] continueBtns = new string[] { KLanguage.getValue("k.buton.skip"), KLanguage.getValue("k.button.overwrite"), KLanguage.getValue("k.buton.cancelop") };
                    diagResult = KDialogTools.Show(emsg, dialogTitle, System.Windows.Forms.MessageBoxButtons.YesNoCancel, System.Windows.Forms.MessageBoxIcon.Question,
                        System.Windows.Forms.MessageBoxDefaultButton.Button1, continueBtns);
                }
                else
                {
                    string dialogTitle = KLanguage.getValue("k.confirnmsg");
                    string emsg = string.Format(KLanguage.getValue("k.1035"), new string[] { });
                    string[] continueBtns = new string[] { KLanguage.getValue("k.buton.skip"), KLanguage.getValue("k.button.overwrite"), KLanguage.getValue("k.buton.cancelop") };
                    diagResult = KDialogTools.Show(emsg, dialogTitle, System.Windows.Forms.MessageBoxButtons.YesNoCancel, System.Windows.Forms.MessageBoxIcon.Question,
                        System.Windows.Forms.MessageBoxDefaultButton.Button1, continueBtns);
                }
                if (diagResult.Equals(System.Windows.Forms.DialogResult.Cancel))
                {
                    return;
                }
                Dictionary<string, Spacenode> downloaddatas = new Dictionary<string, Spacenode>();
                foreach (KeyValuePair<string, Spacenode> kv in selectLiveNodes)
                {
                    if (!kv.Value.isfile)
                    {
                        // Receives each page of the recursive listing. Every remote node is added
                        // under its local path, and the callback returns false as soon as the
                        // total passes maxCacheCount. For example, a folder holding 1500 files
                        // stops adding after the 1001st entry.
                        KabalaSpace.QueryDirPageCallback queryDirPageCallback = delegate(List<Spacenode> snodes)
                        {
                            for (int i = 0; i < snodes.Count; i++)
                            {
                                string lp = DokanPath.ParseLocalFromSpace(snodes[i].path);
                                downloaddatas.Add(lp, snodes[i]);
                                if (downloaddatas.Count > maxCacheCount)
                                {
                                    return false;
                                }
                            }
                            return true;
                        };
                        // The listing is expanded into downloaddatas, which the selected files
                        // below share. The cap therefore counts folder contents and single files
                        // together.
                        KabalaSpace.querySubFiles(kv.Value.path, false, true, queryDirPageCallback);
                    }
                    else
                    {
                        // Plain files are added only if a folder expansion has not already put the
                        // same local path into the dictionary.
                        if (!downloaddatas.ContainsKey(kv.Key)) { downloaddatas.Add(kv.Key, kv.Value); }
                    }
                }
                // Any batch larger than the cap is refused whole and nothing is queued, rather
                // than downloading part of it.
                if (downloaddatas.Count > maxCacheCount)
                {
                    Tray.ShowErrorInfoIgnoreTime(String.Format(KLanguage.getValue("k.1036"), maxCacheCount));
                    downloaddatas.Clear(); downloaddatas = null;
                    selectLiveNodes.Clear(); selectLiveNodes = null;
                    return;
                }
                foreach (KeyValuePair<string, Spacenode> kv in downloaddatas)
                {
                    string lp = kv.Key;
                    Spacenode dnode = kv.Value;
                    KLogs.info("download", lp, dnode.path);
                    // 如果本地已存在，采取跳过重复文件，或者是覆盖，需要提示用户确认选项
                    if (!DialogResult.OK.Equals(diagResult) || !KFileTools.isFile(lp))
                    {
                        // Queues each chosen file as a download job that shows tray feedback. A
                        // file is skipped only when diagResult is still OK and a local file
                        // already exists at that path; otherwise it is queued and overwrites any
                        // existing copy.
                        FileJob.addJob(new FileSyncDocument(lp, dnode.path, ConsumerType.DownloadFile) { showTray = true, order = ConsumerOrder.WatcherOrder });
                    }
                }
                downloaddatas.Clear(); downloaddatas = null;
                selectLiveNodes.Clear(); selectLiveNodes = null;
            }
        }
        /// <summary>
        /// Forces a fresh view of one folder. It drops the cached remote metadata first, then
        /// relists the children, so the listing cannot reuse stale entries. After that it notifies
        /// the UI and repaints matching Explorer windows.
        /// </summary>
        public static void InvokeRefershCommand(string virtualpath) {
            string dpath= DokanPath.ParseDokanFromVirtual(virtualpath);
            string spath = DokanPath.ParseSpaceFromDokan(dpath);
            DokanFile.CleanFileCache(spath);
            DokanFile.ListChildren(0, spath, dpath);
            KabalaSystemUI.NotifyItemRefersh(virtualpath);
            bratevio.driversystem.hook.HookWatcher.RefershExpolorerWindow(virtualpath);
        }

        /// <summary>
        /// Opens a browser preview of a remote file. The drive prefix is stripped from the path
        /// before it is mapped to a space path, so the argument is expected to start with the drive
        /// string that GetDokanDriver returns.
        /// </summary>
        public static void InvokePreviewCommand(string virtualpath) {
           Spacenode node= DokanFile.GetSpaceNode(DokanPath.ParseSpaceFromDokan(virtualpath.Substring(DokanPath.GetDokanDriver().Length)));
            if (node == null) {
                KDialogTools.message(KLanguage.getValue("e.serverfilenotexit"));
                return;
            }
            try {
                // Asks the server for a view URL built from the node's path and content hash,
                // passing 30 as the third argument, and opens it titled with the file name. Any
                // failure is logged and reported with a generic error message.
                Util.doBrowserView(KabalaSpace.askviewurl(node.path, node.datahash, 30), KFileTools.getName(node.path));
            }
            catch (Exception ex) {
                KLogs.error(ex);
                KDialogTools.message(KLanguage.getValue("e.500"));
            }
        }


        /// <summary>
        /// Puts a manual lock on the remote file when nobody holds one. The true argument asks
        /// GetLockStatus for a fresh status and fills onlineNode with the remote node.
        /// </summary>
        public static void InvokeFileLockCommand(string virtualpath) {
            string spacepath = DokanPath.ParseSpaceFromLocal(DokanPath.ParseLocalFromVirtual(virtualpath));
            Spacenode onlineNode = null;
            DokanFile.LockStatus lockStatus=DokanFile.GetLockStatus(spacepath,true,out onlineNode);
           
            // If the lock is already held by the current user, the method does nothing.
            if (lockStatus.Equals(DokanFile.LockStatus.Self))
            {
                return;
            }
            else if (lockStatus.Equals(DokanFile.LockStatus.Othrer))
            {
                // Builds the holder text from the locking user's name, with the lock time in
                // parentheses when formatShowTime returns a non-empty string. For example, "user"
                // and "10:00" give "user(10:00)", while an empty time gives just "user".
                string uname = KabalaApis.getUidName(onlineNode.lockuser);
                string ctime = KabalaSession.formatShowTime(onlineNode.locktime);
                string lockholder = uname;
                if (ctime.Length > 0) { lockholder += "("+ctime+")"; }
                KDialogTools.Warn(String.Format(KLanguage.getValue("e.1021"),lockholder), KLanguage.getValue("k.msgremind"));
            }
            else if (lockStatus.Equals(DokanFile.LockStatus.None))
            {//ready to locked
                try
                {
                    // Takes the lock with mode "manual". On success it refreshes the view so
                    // Explorer shows the new lock state. An exception shows only its message and
                    // skips the refresh.
                    DokanFile.LockFile(spacepath, "manual", true);
                    Tray.ShowSuccessInfoIgnoreTime(KLanguage.getValue("k.lock.filelockready"));
                    InvokeRefershCommand(virtualpath);  
                }
                catch (Exception ex)
                {
                    KDialogTools.message(ex.Message);
                }

            }
            
            
        }

        /// <summary>
        /// Releases the current user's lock. When a local cache copy exists and differs from the
        /// server, the user can upload it first, drop the changes, or keep the lock.
        /// </summary>
        public static void InvokeFileUnLockCommand(string virtualpath) {
            string localpath = DokanPath.ParseLocalFromVirtual(virtualpath);
            string spacepath = DokanPath.ParseSpaceFromLocal(localpath);
            Spacenode onlineNode = null;
            DokanFile.LockStatus lockStatus = DokanFile.GetLockStatus(spacepath, true,out onlineNode);
            if (lockStatus.Equals(DokanFile.LockStatus.Self))
            {
                try
                {
                    // The confirmation dialog is built before any branch runs but is shown only in
                    // the branch where the content differs.
                    ProcessUnLockConfirm unlockfile = new ProcessUnLockConfirm(onlineNode);
                    unlockfile.Visible = false;
                    // With no cached local file there are no local edits to lose, so the lock is
                    // released at once.
                    if (!KFileTools.isFile(localpath))
                    {
                        DokanFile.UnLockFile(spacepath);
                        KLogs.info("解锁文件-本地无缓存直接解锁",spacepath);
                        Tray.ShowSuccessInfoIgnoreTime(KLanguage.getValue("k.lock.fileunlockready"));
                        InvokeRefershCommand(virtualpath);
                        return;
                    } 
                    // A file still held open by another process is neither hashed nor released.
                    // The lock stays and the user is told which file is busy.
                    if (DokanWritelog.FileIsUsed(localpath)) {
                        KLogs.info("解锁跳过-本地文件占用中", localpath);
                        KDialogTools.message(string.Format(KLanguage.getValue("k.1057"), KFileTools.getName(localpath)));
                        return;
                    }
                    // With conflict detection on, the local MD5 is compared to the server's
                    // datahash. With it off, the lock is released without checking content.
                    if (KParam.Driver_UploadDetectionConflict)
                    {
                        string localmd5 = KFileTools.getMD5(localpath);//注意跳过占用的文件
                        // Matching hashes mean the local copy holds no unsaved changes. The cache
                        // entry is cleared, the lock released, and the local copy moved to the
                        // recycle bin when Driver_UploadedClean is set.
                        if (KStringTools.eq(localmd5, onlineNode.datahash))
                        {
                            KLogs.info("解锁文件-本地缓存文件一致",localpath, localmd5);
                            DokanFile.CleanFileCache(spacepath);
                            DokanFile.UnLockFile(spacepath);
                            if (KParam.Driver_UploadedClean) { DokanIO.DeleteFileToRecycled(-1,localpath); }
                            Tray.ShowSuccessInfoIgnoreTime(KLanguage.getValue("k.lock.fileunlockready"));
                            InvokeRefershCommand(virtualpath);
                        }
                        else
                        {
                            // Shown only when the contents differ. OK uploads and then unlocks,
                            // Yes unlocks without uploading, and any other result keeps the lock.
                            DialogResult diagResult = kabala.ui.KDialog.ShowDialongOnMain(KGlobal.mainWindow, unlockfile);
                            if (diagResult == DialogResult.OK)
                            {
                                KLogs.info("解锁文件-上传并解锁", localpath, localmd5);
                                // Run through Invoke on the main window so the worker thread is
                                // started from the UI thread. The upload itself runs on a
                                // background thread, so it does not block the UI.
                                MethodInvoker d = new MethodInvoker(delegate ()
                                {
                                    new System.Threading.Thread(() =>
                                    {
                                        try
                                        {
                                            string localparent = KFileTools.getParentPath(localpath);
                                            KLogs.info("解锁文件-上传任务开始", localpath, spacepath, KFileTools.getParentPath(spacepath), KFileTools.getParentPath(localparent));
                                            // Uploads only this one file from its local parent
                                            // folder into the remote file's parent folder, which
                                            // puts it back over the remote file.
                                            JobInterface job = new UploadJobImpl(KFileTools.getParentPath(spacepath),
                                                localparent, new string[] { localpath }
                                            );
                                            KabalaUI.ShowUI(job);
                                            KLogs.info("解锁文件-上传任务结束", localpath, spacepath);
                                            DokanFile.CleanFileCache(spacepath);
                                            // The lock is released only if the job stats list at
                                            // least one successful item. A failed or cancelled
                                            // upload leaves the file locked.
                                            JobStat rs = job.stat();
                                            if (rs != null && rs.successDatas != null && rs.successDatas.Count > 0)
                                            {
                                                DokanFile.CleanFileCache(spacepath);
                                                DokanFile.UnLockFile(spacepath);
                                                if (KParam.Driver_UploadedClean) { DokanIO.DeleteFileToRecycled(-1, localpath); }
                                                Tray.ShowSuccessInfoIgnoreTime(KLanguage.getValue("k.lock.fileunlockready"));
                                                InvokeRefershCommand(virtualpath);
                                            }
                                        }
                                        catch (Exception ex) { KDialogTools.message(ex.ToString());  KLogs.error(ex); }
                                    }) { IsBackground = true }.Start();
                                });
                                  KGlobal.mainWindow.Invoke(d);
                            }
                            else if (diagResult == DialogResult.Yes)
                            {
                                // Releases the lock without uploading. When Driver_UploadedClean
                                // is set, the differing local copy is also recycled, so the local
                                // changes are dropped.
                                KLogs.info("解锁文件-取消上传并解锁", localpath, localmd5);
                                DokanFile.CleanFileCache(spacepath);
                                DokanFile.UnLockFile(spacepath);
                                if (KParam.Driver_UploadedClean) { DokanIO.DeleteFileToRecycled(-1, localpath); }
                                Tray.ShowSuccessInfoIgnoreTime(KLanguage.getValue("k.lock.fileunlockready"));
                                InvokeRefershCommand(virtualpath);
                            }
                            else
                            {// diagResult == DialogResult.Cancel

                                // The lock is kept and the tray names the file, using the file
                                // name without its extension.
                                Tray.ShowSuccessInfoIgnoreTime(string.Format( KLanguage.getValue("k.1058"), KFileTools.getPureName(virtualpath)));
                                KLogs.info("解锁文件-取消", localpath);
                            }
                        }
                    } else {
                        DokanFile.CleanFileCache(spacepath);
                        // Without conflict detection the local copy is left in place, and only the
                        // cached metadata and the lock are cleared.
                        DokanFile.UnLockFile(spacepath);
                        KLogs.info("解锁文件", spacepath);
                        Tray.ShowSuccessInfoIgnoreTime(KLanguage.getValue("k.lock.fileunlockready"));
                        InvokeRefershCommand(virtualpath);
                    }
                    
                }
                catch (Exception ex)
                {
                    KDialogTools.message(ex.Message);
                }
            }
            else if (lockStatus.Equals(DokanFile.LockStatus.Othrer))
            {
                // The lock belongs to someone else, so the holder is shown in the same way as in
                // InvokeFileLockCommand and nothing changes.
                string uname = KabalaApis.getUidName(onlineNode.lockuser);
                string ctime = KabalaSession.formatShowTime(onlineNode.locktime);
                string lockholder = uname;
                if (ctime.Length > 0) { lockholder += "(" + ctime + ")"; }
                KDialogTools.Warn(String.Format(KLanguage.getValue("e.1021"), lockholder), KLanguage.getValue("k.msgremind"));
            }
            else if (lockStatus.Equals(DokanFile.LockStatus.None))
            {
                // No lock exists, so the method only shows a notice.
                Tray.ShowSuccessInfoIgnoreTime(KLanguage.getValue("k.1040"));
            }
        }

        /// <summary>
        /// Frees disk space by moving cached local copies to the recycle bin. Remote files are not
        /// touched, and paths outside the virtual drive are ignored.
        /// </summary>
        public static void InvokeClearCacheCommand(string[] virtualpaths) {
            if (virtualpaths == null || virtualpaths.Length == 0) { return; }
            if (virtualpaths != null) {
                for (int i = 0; i < virtualpaths.Length; i++) {
                    if (DokanPath.InDokanVirtual(virtualpaths[i])) {
                        string localpath = DokanPath.ParseLocalFromVirtual(virtualpaths[i]);
                        
                        if (KFileTools.isDir(localpath))
                        {
                            // Lists every descendant of the folder. Files are removed in a first
                            // pass so that the second pass can find folders that have become
                            // empty.
                            List<KFileTools.LFileNode> children = KFileTools.FindDirectoryChildren(localpath, true, true, 0);
                            foreach (KFileTools.LFileNode childnode in children)
                            {
                                // The drive's own program files and conflict files are kept.
                                // Deletion goes through the recycle bin with -1 as the first
                                // argument.
                                if (!childnode.isdir && !DokanPath.IsDokanProgramPath(childnode.path) && !DokanIO.IsConflictFile(childnode.path))
                                {
                                    KLogs.info("删除至回收站-清理缓存目录子文件", childnode.path);
                                    DokanIO.DeleteFileToRecycled(-1,childnode.path);
                             }
                            }
                            foreach (KFileTools.LFileNode childnode in children)
                            {
                                // A folder is deleted only if no file remains anywhere beneath it
                                // after the first pass. Folders still holding conflict or program
                                // files therefore survive.
                                if (childnode.isdir && !DokanPath.IsDokanProgramPath(childnode.path) && KFileTools.isDir(childnode.path)
                                    && System.IO.Directory.GetFiles(childnode.path, "*", System.IO.SearchOption.AllDirectories).Length == 0)
                                {
                                    KLogs.info("删除至回收站-清理缓存目录", childnode.path);
                                    KFileTools.deleteDirs(childnode.path);
                                }
                                    
                            }
                            children.Clear();children = null;
                        }
                        else if (!DokanIO.IsConflictFile(localpath))
                        {
                            KLogs.info("删除至回收站-清理缓存文件", localpath);
                            DokanIO.DeleteFileToRecycled(-1, localpath);
                        }         
                    }
                }
                Tray.ShowSuccessInfoIgnoreTime(KLanguage.getValue("k.cache.clearready"));
                // Only the first selected path is refreshed, which covers a selection taken from a
                // single folder.
                InvokeRefershCommand(virtualpaths[0]);
            }
        }


       /// <summary>
       /// Copies the selected remote items to a remote folder chosen in a browser dialog. If any
       /// selection is a program path, the whole command is dropped before the dialog opens.
       /// </summary>
       public static void InvokeCopyCommand(string[] virtualpaths) {
            if (virtualpaths != null) {
                List<string> spacepaths = new List<string>();
                for (int i = 0; i < virtualpaths.Length; i++)
                {
                    string dokanpath = DokanPath.ParseDokanFromVirtual(virtualpaths[i]);
                    if (DokanPath.IsDokanProgramPath(dokanpath)) { return; }
                    string sp = DokanPath.ParseSpaceFromDokan(dokanpath);
                    spacepaths.Add(sp);
                }
                // BeginInvoke queues the dialog on the main window's thread and returns at once,
                // so the caller is not blocked while the user picks a folder.
                MethodInvoker action = delegate ()
                {
                        KabalaBrowserDialog browserDialog = new KabalaBrowserDialog(false, false);
                        browserDialog.BringToFront();
                        browserDialog.TopLevel = true;
                        browserDialog.TopMost = true;
                        browserDialog.ShowDialog();
                    string selectPath = browserDialog.SelectPath();
                    // A null or empty selection means the dialog was closed without a choice, so
                    // nothing is copied.
                    if (selectPath != null && selectPath.Length > 0)
                    {
                        KabalaSystemUI.DoCopys(spacepaths.ToArray(), selectPath);
                    }
                };
                KGlobal.mainWindow.BeginInvoke(action);
            }
            
        }
        /// <summary>
        /// Moves the selected remote items to a folder chosen in a browser dialog. It follows the
        /// same steps as the copy command, with one extra argument for the dialog.
        /// </summary>
        public static void InvokeMoveCommand(string[] virtualpaths)
        {
            if (virtualpaths != null)
            {
                List<string> spacepaths = new List<string>();
                for (int i = 0; i < virtualpaths.Length; i++)
                {
                    string dokanpath = DokanPath.ParseDokanFromVirtual(virtualpaths[i]);
                    if (DokanPath.IsDokanProgramPath(dokanpath)) { return; }
                    string sp = DokanPath.ParseSpaceFromDokan(dokanpath);
                    spacepaths.Add(sp);
                }
                // Takes the space root of the first selected item and passes it to the dialog, so
                // the remaining selections do not influence which root the browser is given.
                string stype = KabalaSession.parseSpaceOfSpath(spacepaths[0]).spaceroot;
                MethodInvoker action = delegate ()
                {
                        KabalaBrowserDialog browserDialog = new KabalaBrowserDialog(false, false, stype);
                        browserDialog.BringToFront();
                        browserDialog.TopLevel = true;
                        browserDialog.TopMost = true;
                        browserDialog.ShowDialog();
                    string selectPath = browserDialog.SelectPath();
                    if (selectPath != null && selectPath.Length > 0)
                    {
                        // The call passes true as DoMoves' third argument.
                        KabalaSystemUI.DoMoves(spacepaths.ToArray(), selectPath, true);
                    }
                   
                };
                KGlobal.mainWindow.BeginInvoke(action);
            }

        }


        /// <summary>
        /// Downloads the selected remote items into a folder on the local computer chosen with the
        /// standard folder dialog. A program path anywhere in the selection cancels the command.
        /// </summary>
        public static void InvokeDownloadToLocalCommand(string[] virtualpaths)
        {
            if (virtualpaths != null)
            {
                List<string> selectedSpacePaths = new List<string>();
                for (int i = 0; i < virtualpaths.Length; i++)
                {
                    string dokanpath = DokanPath.ParseDokanFromVirtual(virtualpaths[i]);
                    if (DokanPath.IsDokanProgramPath(dokanpath)) { return; }
                    string sp = DokanPath.ParseSpaceFromDokan(dokanpath);
                    selectedSpacePaths.Add(sp);
                }
                // A borderless, zero-size, fully transparent top-most form acts as the dialog's
                // owner. This keeps the folder picker in front without a visible window or taskbar
                // entry.
                Form invokeForm = new Form();
                invokeForm.Width = 0;
                invokeForm.Height = 0;
                invokeForm.FormBorderStyle = FormBorderStyle.None;
                invokeForm.Left = -1000000;// ShowInTaskbar不管用，off screen
                invokeForm.Show();
                invokeForm.ShowInTaskbar = false;
                invokeForm.TopLevel = true;
                invokeForm.TopMost = true;
                invokeForm.Opacity = 0;//Visible不管用
                invokeForm.BringToFront();
                //请选择一个存放文件的目录
                FolderBrowserDialog FolderBrowser = new FolderBrowserDialog();  //定义文件浏览框
                FolderBrowser.RootFolder = System.Environment.SpecialFolder.MyComputer; ;
                // On OK the picker and its owner form are released before the download starts; on
                // any other result they are released and nothing happens.
                if (FolderBrowser.ShowDialog(invokeForm) == DialogResult.OK)
                {
                    FolderBrowser.Dispose();
                    invokeForm.Close();
                    invokeForm.Dispose();
                    string selectPath = FolderBrowser.SelectedPath;
                    if (selectPath != null && selectPath.Length > 0)
                    {
                        // The download starts only when the selected folder path is non-empty.
                        KabalaSystemUI.DoDownloads(selectedSpacePaths.ToArray(), selectPath);
                    }
                }
                else
                {
                    FolderBrowser.Dispose();
                    invokeForm.Close();
                    invokeForm.Dispose();
                }
            }
        }
    }
}
