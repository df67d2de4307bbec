using System;
using System.Collections.Generic;
using DokanNet;
using bratevio;
using System.Runtime.InteropServices;
using com.zalsalio.kabala.commons;
using kabala.sdk;
using kabala.ui;
using kabala.sdk.upload;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Security;
using System.Threading;
using kabala.sdk.components;
using kabala.sdk.bean;
using bratevio.transfer;
using commons;
using System.Windows.Forms;

namespace bratevio.dokan
{
    class KabalaSystemUI
    {
       
        public enum SHChangeNotifyEvents : uint
        {
            RenameItem = 0x1,
            Create = 0x2,
            Delete = 0x4,
            MkDir = 0x8,
            RmDir = 0x10,
            /// <summary>
            /// Media has been inserted into a drive. This event should not be used to signal the
            /// arrival of new media. Ordinarily, any application that needs to know when new media
            /// is inserted should register separately with the system and monitor the appropriate
            /// WM_DEVICECHANGE/DBT_DEVICEARRIVAL message.
            /// dwItem1 contains the path of the root directory on the drive into which the media was inserted.
            /// dwItem2 is not used and should be NULL.
            /// </summary>
            MediaInserted = 0x20,
            /// <summary>
            /// Media has been removed from a drive. In most instances, this event should not be
            /// used to signal the removal media. For more information, see SHCNE_MEDIAINSERTED.
            /// dwItem1 contains the path of the root directory on the drive from which the media was removed.
            /// dwItem2 is not used and should be NULL.
            /// </summary>
            MediaRemoved = 0x40,
            /// <summary>
            /// A drive has been removed. SHCNF_IDLIST must be the only value in uFlags.
            /// dwItem1 contains the path of the root directory on the drive that was removed.
            /// dwItem2 is not used and should be NULL.
            /// </summary>
            DriveRemoved = 0x80,
            /// <summary>
            /// A drive has been added. SHCNF_IDLIST must be the only value in uFlags.
            /// dwItem1 contains the path of the root directory on the drive that was added.
            /// dwItem2 is not used and should be NULL.
            /// </summary>
            DriveAdd = 0x100,
            /// <summary>
            /// A folder on the local computer is being shared via the network.
            /// dwItem1 contains the path of the folder that is being shared.
            /// dwItem2 is not used and should be NULL.
            /// </summary>
            NetShare = 0x200,
            /// <summary>
            /// A folder on the local computer is no longer being shared via the network.
            /// dwItem1 contains the path of the folder that is no longer being shared.
            /// dwItem2 is not used and should be NULL.
            /// </summary>
            NetUnshare = 0x400,
            /// <summary>
            /// The attributes of an item or folder have changed.
            /// dwItem1 contains the item or folder that has changed. dwItem2 is not used and should be NULL.
            /// </summary>
            Attributes = 0x800,
            /// <summary>
            /// The contents of an existing folder have changed, but the folder still exists and
            /// has not been renamed. SHCNF_IDLIST must be the only value in uFlags.
            /// dwItem1 contains the folder that has changed. dwItem2 is not used and should be NULL.
            /// If a folder has been created, deleted, or renamed, use SHCNE_MKDIR, SHCNE_RMDIR, or
            /// SHCNE_RENAMEFOLDER, respectively, instead.
            /// </summary>
            UpdateDir = 0x1000,
            /// <summary>
            /// An existing non-folder item has changed, but the item still exists and has not been
            /// renamed. SHCNF_IDLIST must be the only value in uFlags.
            /// dwItem1 contains the item that has changed. dwItem2 is not used and should be NULL.
            /// If a non-folder item has been created, deleted, or renamed, use SHCNE_CREATE,
            /// SHCNE_DELETE, or SHCNE_RENAMEITEM instead.
            /// </summary>
            UpdateItem = 0x2000,
            /// <summary>
            /// The computer has disconnected from a server.
            /// dwItem1 contains the server from which the computer was disconnected.
            /// dwItem2 is not used and should be NULL.
            /// </summary>
            ServerDisconnect = 0x4000,
            /// <summary>
            /// An image in the system image list has changed.
            /// dwItem1 contains the index in the system image list that has changed.
            /// dwItem2 is not used and should be NULL.
            /// </summary>
            UpdateImage = 0x8000,
            /// <summary>
            /// This bit is the same event as DriveAdd but for GUI-level notification. It is
            /// included in GlobalEvents.
            /// </summary>
            DriveAddGui = 0x00010000,
            /// <summary>
            /// A folder has been renamed.
            /// dwItem1 contains a pointer to the item identifier list representing the old name.
            /// dwItem2 contains a pointer to the item identifier list representing the new name.
            /// </summary>
            RenameFolder = 0x00020000,
            /// <summary>
            /// The amount of free space on a drive has changed.
            /// dwItem1 contains the drive on which the free space changed.
            /// dwItem2 is not used and should be NULL.
            /// </summary>
            FreeSpace = 0x00040000,
            /// <summary>
            /// Not currently used.
            /// </summary>
            ExtendedEvent = 0x04000000,
            /// <summary>
            /// A file type association has changed. SHCNF_IDLIST must be the only value in uFlags.
            /// dwItem1 and dwItem2 are not used and must be NULL.
            /// </summary>
            AssocChanged = 0x08000000,
            /// <summary>
            /// This combined mask is the OR of the item and folder event bits listed above.
            /// </summary>
            DiskEvents = 0x0002381F,
            GlobalEvents = 0x0C0581E0,
            AllEvents = 0x7FFFFFFF,
            Interrupt = 0x80000000
        }

        public enum SHChangeNotifyFlags : uint
        {
            /// <summary>The dwItem1 and dwItem2 parameters are the addresses of item identifier lists.
            /// </summary>
            IdList = 0x0000,
            /// <summary>
            /// The dwItem1 and dwItem2 parameters are the addresses of null-terminated ANSI strings
            /// that contain paths.
            /// </summary>
            PathA = 0x0001,
            /// <summary>These flags indicate that dwItem1 and dwItem2 are the addresses of ANSI strings that
            /// represent the friendly name of the printer.
            /// </summary>
            PrinterA = 0x0002,

            /// <summary>The dwItem1 and dwItem2 parameters are DWORD values that represent the integer values
            /// of the two items to be compared by the SHCNE_UPDATEIMAGE event.
            /// </summary>
            Dword = 0x0003,

            /// <summary>
            /// The dwItem1 and dwItem2 parameters are the addresses of null-terminated Unicode strings
            /// that contain paths.
            /// </summary>
            PathW = 0x0005,
            /// <summary>These flags indicate that dwItem1 and dwItem2 are the addresses of Unicode strings that
            /// represent the friendly name of the printer.
            /// </summary>
            PrinterW = 0x0006,
            /// <summary>The type of the items pointed to by dwItem1 and dwItem2. If this value is not one
            /// of those listed, you must combine it using a bitwise OR operation with one or more
            /// of the other possible values.
            /// </summary>
            Type = 0x00FF,
            /// <summary>Causes the function to execute immediately, instead of the default behavior of waiting
            /// for idle time. This flag can be combined with other flag values using the bitwise OR
            /// operator.
            /// </summary>
            Flush = 0x1000,

            /// <summary>Causes the function to execute immediately, instead of the default behavior of waiting
            /// for idle time. Use of this value is equivalent to using the SHCNF_FLUSH
            /// value and adding the SHCNF_FLUSHNOWAIT value. SHCNF_FLUSHNOWAIT is used to indicate
            /// there is to be no waiting should SHCNF_FLUSH not be able to execute
            /// immediately.
            /// </summary>
            FlushNoWait = 0x3000,

            /// <summary>Combine the notification with SHCNF_FLUSH and SHCNF_FLUSHNOWAIT to have
            /// SHCNF_FLUSH and SHCNF_FLUSHNOWAIT recursively traverse all child folders and send
            /// notifications for each folder as appropriate.
            /// </summary>
            NotifyRecursive = 0x10000
        }

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        static extern int SetWindowPos(IntPtr hWnd, int hWndInsertAfter, int x, int y,
         int Width, int Height, int flags);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        static extern IntPtr GetForegroundWindow();

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        public static extern void SHChangeNotify(
            SHChangeNotifyEvents eventID, SHChangeNotifyFlags flags,
            IntPtr item1, IntPtr item2);

        private static void ShowErrorDatas(JobInterface job)
        {
            // This loads a local HTML page next to the exe in a browser form and exposes the job's
            // errors to its script as "dataclient".
            var url = KCommonTools.getExeParentPath() + "/page/errordata.html";
            var frm = new CommonForm(url, KLanguage.getValue("k.errorinfo"));
            var myerrorcontrol = new ErrorDataControl(frm, job);
            frm.RegisterJsObject("dataclient", myerrorcontrol);
            frm.Width = 998;
            frm.Height = 700;
            frm.TopMost = true;
            frm.BringToFront();
            frm.ShowDialog();
        }

        /// <summary>
        /// This shows the progress dialog modally and then loops while errors remain. OK re-runs
        /// the job in a new progress form, Yes shows the error detail page, and any other result or
        /// a stopped job ends the loop. This blocks the calling thread until the user is done.
        /// </summary>
        public static void ShowUI(JobInterface job)
        {
            ProcessShellForm f = new ProcessShellForm(job) { TopMost = true, TopLevel = true};
            TopMostWindow.SetTopomost(f.Handle);
            f.Focus();
            f.ShowDialog();
            while ( job.stat().errorDatas.Count > 0 )
            {
                if ( job.stat().status == JobStatus.Stopped )
                {
                    break;
                }
                var conflictForm = new ProcessConflictForm(job);
                conflictForm.TopMost = true;
                conflictForm.ShowErrorInParentWindow(false);
                conflictForm.ShowDialog();
                if ( conflictForm.DialogResult == DialogResult.OK ) 
                {
                    var f2 = new ProcessShellForm(job,true);
                    f2.ShowDialog();
                }
                else if ( conflictForm.DialogResult == DialogResult.Yes )
                {
                    ShowErrorDatas(job);
                }
                else
                {
                    break;
                }
            }
        }

        #region file icon sync

        /// <summary>
        /// HandleProcessCorruptedStateExceptions lets the catch also see access violations coming
        /// from the native shell call.
        /// </summary>
        [SecurityCritical]
        [HandleProcessCorruptedStateExceptions]
        public static void NotifyItemChanged(string fullPath)
        {
            try
            {
                // PathA is used, so the path is marshalled as ANSI. Characters outside the current
                // code page may not reach the shell intact. The HGlobal buffer is never freed
                // here.
                SHChangeNotify(SHChangeNotifyEvents.UpdateItem,
                    SHChangeNotifyFlags.PathA, Marshal.StringToHGlobalAnsi(fullPath), IntPtr.Zero);
            }
            catch (Exception ex)
            {
                KLogs.error(ex);
            }
        }

        [SecurityCritical]
        [HandleProcessCorruptedStateExceptions]
        public static void NotifyItemDeleted(string fullPath)
        {
            try
            {
                SHChangeNotify(SHChangeNotifyEvents.Delete,
                    SHChangeNotifyFlags.PathA, Marshal.StringToHGlobalAnsi(fullPath), IntPtr.Zero);
            }
            catch (Exception ex)
            {
                KLogs.error(ex);
            }
        }

        [SecurityCritical]
        [HandleProcessCorruptedStateExceptions]
        public static void NotifyItemRefersh(string fullPath)
        {
            // Unlike the two notifiers above, this one has no try/catch. Path.GetFullPath
            // exceptions, such as a bad path, reach the caller.
            try
            {
                SHChangeNotify(SHChangeNotifyEvents.UpdateItem,
                    SHChangeNotifyFlags.PathA, Marshal.StringToHGlobalAnsi(Path.GetFullPath(fullPath)), IntPtr.Zero);
            }
            catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException)
            {
                // no shell32 outside Windows: logged
                KLogs.error(ex, fullPath);
            }
        }
        #endregion file icon sync

        #region form ui event

        /// <summary>
        /// The confirmation text lists at most three names, then a count and "...". Names are
        /// joined with ", " and the trailing separator is cut by Substring(len-2). This assumes
        /// spacepaths is non-empty.
        /// </summary>
        public static void DoDeletes(String[] spacepaths)
        {
            string msg = "";
            if (spacepaths.Length > 3)
            {
                msg = KLanguage.getValue("k.1019", spacepaths.Length.ToString()) + ": ";
                for (int i = 0; i < 3; i++)
                {
                    msg += KFileTools.getName(spacepaths[i]) + ", ";
                }
                msg = msg.Substring(0, msg.Length - 2) + " ... ?";
            }
            else
            {
                msg = KLanguage.getValue("k.1020") + ": ";
                for (int i = 0; i < spacepaths.Length; i++)
                {
                    msg += KFileTools.getName(spacepaths[i]) + ", ";
                }
                msg = msg.Substring(0, msg.Length - 2);
            }
            var mi = new MethodInvoker(() =>
            {
                DeleteMsgForm dialog = new DeleteMsgForm(KLanguage.getValue("k.title.delete"), msg);
                dialog.TopMost = true;
                dialog.TopLevel = true;
                TopMostWindow.SetTopomost(dialog.Handle);
                dialog.Focus();
                dialog.ShowDialog();
                if (dialog.DialogResult == DialogResult.OK)
                {
                    // Deletion runs on the main window thread through BeginInvoke, so the caller
                    // returns before the user confirms.
                    var snodes = KabalaSpace.getnodes(spacepaths.ToList(), true);
                    DokanCtrl.kinfo("删除任务开始");
                    var job = new DeleteJobImpl(snodes);
                    ShowUI(job);
                    JobStat stat = job.stat();
                    DokanCtrl.kinfo("删除任务结束");
                    for (int i = 0; i < stat.successDatas.Count; i++)
                    {
                        string spacepath = stat.successDatas[i][0];
                        DokanCtrl.kinfo("成功删除 " + (spacepath));
                        string driverpath = DokanPath.ParseLocalFromSpace(spacepath);
                        DokanIO.DeleteFileToRecycled(-1, driverpath);
                        DokanFile.CleanFileCache(spacepath);
                        string virpath = DokanPath.ParseVirtualFromLocal(driverpath);
                        NotifyItemChanged(Path.GetFullPath(virpath));
                        NotifyItemDeleted(Path.GetFullPath(virpath));
                    }
                    // Skipped items have their local copy and cache cleared too, but no Explorer
                    // notification is sent.
                    for (int i = 0; i < stat.skipDatas.Count; i++)
                    {
                        string spacepath = stat.skipDatas[i][0];
                        DokanCtrl.kinfo("跳过的删除 " + (spacepath));
                        DokanIO.DeleteFileToRecycled(-1, DokanPath.ParseLocalFromSpace(spacepath));
                        DokanFile.CleanFileCache(spacepath);
                    }
                    // Paths for which getnodes returned no node have no server item. Their local
                    // copies are removed and Explorer is told directly.
                    for (int i = 0; i < spacepaths.Length; i++)
                    {
                        bool Found = false;
                        if (snodes != null && snodes.Count > 0)
                        {
                            foreach (var snode in snodes)
                            {
                                if (KStringTools.eq(snode.path, spacepaths[i]))
                                {
                                    Found = true;
                                }
                            }
                        }
                        if (!Found)
                        {
                            DokanIO.DeleteFileToRecycled(-1, DokanPath.ParseLocalFromSpace(spacepaths[i]));
                            DokanFile.CleanFileCache(spacepaths[i]);
                            var virpath = DokanPath.ParseVirtualFromLocal(DokanPath.ParseLocalFromSpace(spacepaths[i]));
                            NotifyItemChanged(Path.GetFullPath(virpath));
                            NotifyItemDeleted(Path.GetFullPath(virpath));
                        }

                    }
                }
            });
            KGlobal.mainWindow.BeginInvoke(mi);
        }

        /// <summary>
        /// The job runs on a background thread started from the UI thread. Invoke returns once the
        /// thread starts, not when the upload ends. srcPath is the parent of the first path only,
        /// so all paths are assumed to share one folder.
        /// </summary>
        public static void DoUploads(String[] localpaths, string destPath)
        {
            string srcPath = KFileTools.getParentPath(localpaths[0]);
            MethodInvoker mi = new MethodInvoker(delegate ()
            {
               
                new Thread(new ThreadStart(delegate ()
                {
                    try
                    {
                        DokanCtrl.kinfo("上传任务开始", localpaths, destPath);
                        var job = new UploadJobImpl(destPath, srcPath, localpaths);
                        ShowUI(job);
                        DokanCtrl.kinfo("上传任务结束", localpaths, destPath);
                        DokanFile.CleanFileCache(destPath);
                        NotifyItemChanged(Path.GetFullPath(DokanPath.ParseVirtualFromSpace(destPath)));
                        var stat = job.stat();
                        if (stat != null && stat.successDatas != null)
                        {
                            for (int i = 0; i < stat.successDatas.Count; i++)
                            {
                                string cachepath = stat.successDatas[i][1];
                                string localpath = stat.successDatas[i][0];
                                // Element 0 is the local source and element 1 is the space path.
                                // When the source is not the driver's own cache file for that
                                // path, the upload counts as a move, and UploadedClearCache
                                // handles the cache that way.
                                var isMove = !KStringTools.eq(KFileTools.parseDriverPath(localpath), DokanPath.ParseLocalFromSpace(cachepath));
                                DokanIO.UploadedClearCache(cachepath, isMove);
                                DokanFile.CleanFileCache(cachepath);
                            }
                        }
                        return;
                    } catch (Exception ex)
                    {
                        KDialogTools.message(ex.ToString());
                        KLogs.error(ex);
                    }

                }))
                {IsBackground = true }.Start();

            });
            KGlobal.mainWindow.Invoke(mi);
        }

        public static void DoDownloads(String[] spacepaths, string localdir)
        {
          
            MethodInvoker mi = new MethodInvoker(delegate ()
            {
                new Thread(new ThreadStart(delegate ()
                {
                    DokanCtrl.kinfo("下载任务开始", localdir);
                    var job = new DownloadJobImpl(localdir, spacepaths);
                    // While downloading, a node locked by the current user is copied from its
                    // cached local file if one exists. An empty result means the server is used.
                    job.setDownloadFormLocal((localpath, snode) =>
                    {
                        if (snode == null)
                        {
                            return "";
                        }
                        if (KStringTools.eq(snode.lockuser, KabalaSession.getAccesskeyUserId()))
                        {
                            var cachepath = DokanPath.PickCachePath(DokanPath.ParseLocalFromSpace(snode.path));
                            if (KFileTools.isFile(cachepath))
                            {
                                KLogs.info("使用本地文件进行复制 " + cachepath);
                                return cachepath;
                            }
                        }

                        return "";
                    });
                    ShowUI(job);
                    DokanCtrl.kinfo("下载任务结束", localdir);
                }))
                { IsBackground = true }.Start();
               
            });
            KGlobal.mainWindow.BeginInvoke(mi);
        }

        /// <summary>
        /// Moves are refused with a message when the target is the item itself, when the item's own
        /// parent is the target, or when the target lies beneath the item. The descendant check is
        /// a case-insensitive prefix match on "path/", so a sibling whose name only starts the same
        /// is not caught.
        /// </summary>
        public static void DoMoves(String[] spacepaths, String destPath, bool manual)
        {
            string srcPath = KFileTools.getParentPath(spacepaths[0]);
            MethodInvoker mi = new MethodInvoker(delegate ()
            {
                new Thread(new ThreadStart(delegate ()
                {
                    // Non-manual moves, such as drag in Explorer, can be switched off by
                    // configuration.
                    if (!manual && KParam.Driver_ForbidOnMoveFolder)
                    {
                        KDialogTools.message("本移动方式已禁止，请使用“云盘右键 > 移动”功能");
                        return;
                    }
                    DokanCtrl.kinfo("移动文件开始", srcPath, destPath, spacepaths);
                    var sourcePaths = new List<string>();
                    for (int i = 0; i < spacepaths.Length; i++)
                    {
                        if ( KStringTools.eq(spacepaths[i], destPath) ) 
                        {
                            KDialogTools.message("禁止移动到本身:" + KFileTools.getName(spacepaths[i]));
                            return;
                        }
                        if (KStringTools.eq(KFileTools.getParentPath(spacepaths[i]),destPath))
                        {
                            KDialogTools.message("禁止在同目录下进行移动:" + KFileTools.getName(spacepaths[i]));
                            return;
                        }
                        if (destPath.StartsWith( spacepaths[i]+"/", StringComparison.OrdinalIgnoreCase))
                        {
                            KDialogTools.message("禁止移动到其子目录中:" + KFileTools.getName(spacepaths[i]));
                            return;
                        }
                        sourcePaths.Add(DokanPath.ParseVirtualFromSpace( spacepaths[i]));
                    }
                    var destname = DokanPath.ParseVirtualFromSpace(destPath);
                    string showorigin = "";
                    // Beyond two items the confirmation lists two paths and the total count.
                    if ( sourcePaths.Count > 2)
                    {
                        showorigin = string.Join("\r\n", sourcePaths.Take(2)) + "\r\n等(" +sourcePaths.Count.ToString() + ")";
                    }
                    else
                    {
                        showorigin = string.Join("\r\n", sourcePaths);
                    }
                    if ( false == KDialogTools.confirm("移动确认", showorigin + "\r\n移动到\r\n" + destname + "\r\n您确定需要进行移动操作?" ) ) 
                    {
                        DokanCtrl.kinfo("移动文件确认取消", srcPath, destPath, spacepaths);
                        return;
                    }

                    DokanCtrl.kinfo("移动文件开始", srcPath, destPath, spacepaths);
             
                    var job = new MoveJobImpl(srcPath, destPath, spacepaths);
                    ShowUI(job);
                  
                    var stat = job.stat();
                    DokanCtrl.kinfo("移动文件结束");
                    // Successful entries hold [from, to] space paths. The local copy is moved to
                    // match, and Explorer is told of the delete and the change.
                    for (int i = 0; i < stat.successDatas.Count; i++)
                    {
                        string frompath = stat.successDatas[i][0];
                        string topath = stat.successDatas[i][1];
                        string frompath_p = DokanPath.ParseLocalFromSpace(frompath);
                        string topath_p = DokanPath.ParseLocalFromSpace(topath);
                        DokanIO.MoveLocalFile(-1, frompath_p, topath_p);
                        NotifyItemDeleted(Path.GetFullPath(DokanPath.ParseVirtualFromLocal(frompath_p)));
                        NotifyItemChanged(Path.GetFullPath(DokanPath.ParseVirtualFromLocal(topath_p)));
                        DokanFile.CleanFileCache(frompath);
                        DokanFile.CleanFileCache(topath);
                    }
                    for (int i = 0; i < spacepaths.Length; i++)
                    {
                        DokanFile.CleanFileCache(spacepaths[i]);
                    }
                    DokanFile.CleanFileCache(destPath);
                    var destVirtual = DokanPath.ParseVirtualFromSpace(destPath);
                    var sourceVirtual = DokanPath.ParseVirtualFromSpace(spacepaths[0]);
                   
                    // Both the source and destination folders and their parents are refreshed.
                    // sourceVirtual comes from spacepaths[0] only.
                    bratevio.driversystem.hook.HookWatcher.RefershExpolorerWindow(destVirtual);
                    bratevio.driversystem.hook.HookWatcher.RefershExpolorerWindow(KFileTools.getParentPath(destVirtual));
                    bratevio.driversystem.hook.HookWatcher.RefershExpolorerWindow(sourceVirtual);
                    bratevio.driversystem.hook.HookWatcher.RefershExpolorerWindow(KFileTools.getParentPath(sourceVirtual));
                }))
                { IsBackground = true }.Start();

            });
            KGlobal.mainWindow.BeginInvoke(mi);
        }
        public static void DoCopys(String[] spacepaths, String destPath)
        {
            DokanCtrl.kinfo("copy " + spacepaths[0] + "-->" + destPath);
            MethodInvoker mi = new MethodInvoker(delegate ()
            {

                new Thread(new ThreadStart(delegate ()
                {
                    var job = new CopyJobImpl(destPath, spacepaths);
                    ShowUI(job);
                    DokanFile.CleanFileCache(destPath);
                    NotifyItemChanged(Path.GetFullPath(DokanPath.ParseVirtualFromSpace(destPath)));
                }))
                { IsBackground = true }.Start();

            });
            KGlobal.mainWindow.BeginInvoke(mi);
        }

        #endregion form ui event

        #region do file access

        /// <summary>
        /// This asks the server for a download URL and shows a progress window. The swap info is
        /// updated only on OK, so a failed or cancelled download leaves the old sync baseline in
        /// place. Retry shows a tray error. Every result except OK returns false.
        /// </summary>
        private static bool ShowDownloadDialog(Spacenode snode, string localpath)
        {
            string url = "";
            try
            {
                url = KabalaSpace.askdownload(snode.path, snode.datahash, null, null, null, null).url;
            }
            catch (Exception ex)
            {
                DokanCtrl.kerror(ex);
                Tray.ShowErrorInfo(KLanguage.getValue("e.downloaderr"), KLanguage.getValue("e.1022") + " " + ex.Message);
                return false;
            }
            var f = new ProcessWindow(localpath, url, snode.datasize, false);
            f.Visible = false;
            f.BringToFront();
            var result = KDialog.ShowDialongOnMain(KGlobal.mainWindow, f);
            if (result == DialogResult.OK)
            {
                DokanIO.SetLocalSwapInfo(localpath, snode);
                return true;
            }
            else if (result == DialogResult.Retry)
            {
                Tray.ShowErrorInfo(KLanguage.getValue("e.downloaderr"), string.Format(KLanguage.getValue("e.1038"), KFileTools.getName(localpath)));
                return false;
            }
            return false;
        }

        public static bool DoReadyFileBySrvOnly(string localpath, Spacenode snode)
        {
            return ShowDownloadDialog(snode, localpath);
        }

        /// <summary>
        /// This runs when a local cache file and a server node both exist. It returns true to open
        /// the local file as it is. Otherwise it downloads over the file, or lets the user resolve
        /// the conflict, and returns that outcome.
        /// </summary>
        public static bool DoReadyFileByBoth(string openid, string localpath, Spacenode snode)
        {
            OpenConflictDialog.MyDownload mydownload = new OpenConflictDialog.MyDownload((filepath,spacepath,progress) =>
            {
                DokanIO.NowDownloadToCache(filepath, spacepath,progress,true);
            });
            OpenConflictDialog.MyUpload myupload = new OpenConflictDialog.MyUpload((filepath, spacepath, progress) =>
            {
                DokanIO.NowUploadFromCache(filepath, spacepath ,true,progress);
                return DokanFile.GetSpaceNode(spacepath,true);
            });
            var ss = DokanIO.GetLocalSwapInfo(localpath);
            string lasthash = ss != null ? ss.datahash : "";
            DokanCtrl.kinfo("[" + openid + "] DoReadyFileByBoth serverhash " + snode.datahash + " cachehash " + lasthash);
            // The swap hash records what was last synced into the cache. If it equals the server
            // hash, the server has not moved on, and the local file, edited or not, is opened as
            // is.
            if (KStringTools.eq(lasthash, snode.datahash))
            {
                DokanCtrl.kinfo("[" + openid + "] DoReadyFileByBoth Continue Modify " + localpath);
                return true;
            }
            string localfilehash = DokanIO.GetFileDatahash(localpath);
            DokanCtrl.kinfo("[" + openid + "] DoReadyFileByBoth localhash " + localfilehash);
            // The local bytes already equal the server copy, so nothing needs downloading even
            // though the swap record differs.
            if ( KStringTools.eq(localfilehash,snode.datahash)) 
            {
                DokanCtrl.kinfo("[" + openid + "] DoReadyFileByBoth consistency " + localfilehash);
                return true;
            }
            string laststrVersion = "";
            if (snode.versions != null && snode.versions.Count > 1)
            {
                // Index 0 is skipped because it is the current version. Only older versions count
                // as "outdated". The showversion label is preferred, and the numeric version is
                // the fallback when the label is null or empty.
                for (int i = 1; i < snode.versions.Count; i++)
                {
                    if (snode.versions[i].datahash.Equals(localfilehash, StringComparison.CurrentCultureIgnoreCase))
                    {
                        laststrVersion = snode.versions[i].showversion;
                        if ( laststrVersion != null && laststrVersion.Length > 0 ) 
                        {
                            break;
                        }
                        laststrVersion = (snode.versions[i].version) + "";
                        break;
                    }
                }
            }
            // With no swap record there is no baseline, so whether the local file was edited can't
            // be told. If the latest version (versions[0]) is by the current user, the local file
            // is kept. This assumes versions has at least one entry whenever the swap record is
            // missing.
            if (lasthash == null || lasthash.Length == 0)
            {
                if (KStringTools.eq(snode.versions[0].vuser, KabalaSession.getAccesskeyUserId()))
                {
                    DokanCtrl.kinfo("[" + openid + "] DoReadyFileByBoth With My EditLaster Open local" + localpath);
                    return true;
                }
                else if ( laststrVersion != null && laststrVersion.Length > 0  )
                {
                    // The local file matches an old server version, so it is sent to the recycle
                    // bin before the download rather than overwritten in place.
                    DokanIO.DeleteFileToRecycled(-1, localpath);
                    DokanCtrl.kinfo("[" + openid + "] DoReadyFileByBoth Local Is Old Version Download File " + localpath);
                    return ShowDownloadDialog(snode, localpath);
                }
                else if ( KParam.Driver_IgnoreLocalChangeOnOpen )
                {
                    DokanCtrl.kinfo("[" + openid + "] Driver_IgnoreLocalChangeOnOpen " + localpath);
                    DokanIO.DeleteFileToRecycled(-1, localpath);
                    return ShowDownloadDialog(snode, localpath);
                }
                OpenConflictDialog dialog = new OpenConflictDialog(localpath, snode, laststrVersion, mydownload, myupload);
                dialog.Visible = false;
                DialogResult result = KDialog.ShowDialongOnMain(KGlobal.mainWindow, dialog);
                DokanCtrl.kinfo("[" + openid + "] DoReadyFileByBoth OpenConflictDialog。");
                if (result == DialogResult.OK)
                {
                    return true;
                }
                return false;
            }

            // This is the local file's own hash compared with the last synced hash. A difference
            // means the user edited the cache copy after sync.
            bool localchanged = !KStringTools.eq(lasthash, localfilehash);
            string localstrVersion = "";
            if (snode.versions != null && snode.versions.Count > 1)
            {
                for (int i = 1; i < snode.versions.Count; i++)
                {
                    if (snode.versions[i].datahash.Equals(lasthash, StringComparison.CurrentCultureIgnoreCase))
                    {
                        localstrVersion = snode.versions[i].showversion;
                        if (localstrVersion != null && localstrVersion.Length > 0)
                        {
                            break;
                        }
                        localstrVersion = (snode.versions[i].version) + "";
                        break;
                    }
                }
            }
            // Forced means the cached hash matches an older server version (not the current one)
            // and the local file was edited since. In that case the server copy replaces the local
            // edit.
            bool forced = localstrVersion != null && localstrVersion.Length > 0 && localchanged;
            DokanCtrl.kinfo("DoReadyFileByBoth cache version =" + localstrVersion + ",localChanged=" + localchanged);
            if ( !forced ) 
            {
                // If the cache is not forced, an overwrite still happens when the local file's
                // bytes match an older server version (index 1 and up). That local file holds no
                // unsaved work.
                forced = laststrVersion != null && laststrVersion.Length > 0;
                DokanCtrl.kinfo("DoReadyFileByBoth local version =" + laststrVersion );
            } else if ( !ss.datahash.Equals(snode.datahash) )
            {
                forced = false;
            }
            if (forced)
            {
                DokanCtrl.kinfo("DoReadyFileByBoth Overwrite Local, localversion=" + laststrVersion);
                return ShowDownloadDialog(snode, localpath);
            } else if ( KParam.Driver_IgnoreLocalChangeOnOpen)
            {
                DokanCtrl.kinfo("[" + openid + "] Driver_IgnoreLocalChangeOnOpen2 " + localpath);
                DokanIO.DeleteFileToRecycled(-1, localpath);
                return ShowDownloadDialog(snode, localpath);
            }
            DokanCtrl.kinfo("DoReadyFileByBoth Conflict , localversion =" + laststrVersion);

            OpenConflictDialog dialog2 = new OpenConflictDialog(localpath, snode, laststrVersion, mydownload, myupload);
            dialog2.Visible = false;
            DialogResult result2 = KDialog.ShowDialongOnMain(KGlobal.mainWindow, dialog2);
            if (result2 == DialogResult.OK)
            {
               
                return true;
            }

            return false;
        }

        /// <summary>
        /// This prepares a file for opening. It returns false when the open must be refused.
        /// writeable is true only for a new local file, a lock already held, or a lock newly taken.
        /// lockable is true only when this call took the lock.
        /// </summary>
        public static bool DoReadyFile(string openid,string spacepath, string localpath,out bool writeable,out bool lockable)
        {
            writeable = false;
            lockable = false;
            kabala.sdk.bean.Spacenode snode = KabalaSpace.getnode_strictly( spacepath, false);
            DokanFile.LockStatus lockstatus = DokanFile.WrapperLockStatus(snode);
            #region new  writeable
            // A null node means the path does not exist on the server. An existing local file is
            // treated as newly created and opened writeable.
            if ( null == snode )
            {
                if ( KFileTools.isFile(localpath) ) 
                {
                    writeable = true;
                    DokanCtrl.kinfo("[" + openid + "] DoReadyFile Newing Open Local " + localpath);
                    return true;
                } else
                {
                    Tray.ShowErrorInfoIgnoreTime("", KLanguage.getValue("e.serverfilenotexit"));
                    return false;
                }
                
            }
            #endregion

            #region server file lock
            // The file is locked by someone else. The open goes on, read-only, only if the user
            // answers Yes in the lock window.
            if (lockstatus.Equals(DokanFile.LockStatus.Othrer))
            {
                // 他人ロック
                ProcessLockWindow myform = new ProcessLockWindow(snode, KFileTools.isFile(localpath));
                myform.Visible = false;
                DialogResult result = KDialog.ShowDialongOnMain(KGlobal.mainWindow, myform);
                if (result != DialogResult.Yes)
                {
                    return false;
                }
            }
            else if (lockstatus.Equals(DokanFile.LockStatus.None))
            {
                // lock
                try
                {
                    // A lock is requested through askupload. If it throws, the file stays
                    // read-only and is not refused; the exception is only logged.
                    KabalaSpace.askupload(snode.path, snode.datahash, snode.datasize, 5 * 1024 * 1024, 60 * 1, "", false, true, "");
                    lockable = true;
                    writeable = true;
                }
                catch (Exception ex)
                {
                    writeable = false;
                    DokanCtrl.kerror(ex);
                }
            }
            else
            {
                writeable = true;
            }
            #endregion

            #region select dialog
            if (!writeable)
            {
                // In read-only mode an empty local file counts as absent and is downloaded again.
                // In writeable mode any existing file goes through comparison.
                if (KFileTools.isFile(localpath) && KFileTools.getFileSize(localpath) > 0)
                {
                    DokanCtrl.kinfo("DoReadyFile Readonly Local Vs Server " + localpath);
                    return DoReadyFileByBoth(openid , localpath, snode);

                }
                else
                {
                    DokanCtrl.kinfo("[" + openid + "] DoReadyFile Readonly Download To " + localpath);
                    return ShowDownloadDialog(snode, localpath);
                }
            }
            else
            {
                if (KFileTools.isFile(localpath))
                {
                    DokanCtrl.kinfo("[" + openid + "] DoReadyFile Writeable Conflict Compare " + localpath);
                    return DoReadyFileByBoth(openid, localpath, snode);
                }
                else
                {
                    DokanCtrl.kinfo("[" + openid + "] DoReadyFile Writeable Download To " + localpath);
                    return ShowDownloadDialog(snode, localpath);
                }
            }
            #endregion
        }
        #endregion do file access

    }
}
