/*
 * Opens a cloud space file for local editing and submits the edits afterwards. Ready takes over
 * from any earlier helper over IPC, works out the lock state and makes sure the local copy is
 * current, either by downloading or through a conflict dialog. Open then launches the file,
 * records its size and modify time, and locks it when allowed. Watch waits until the file is no
 * longer in use and calls UpRelease, which uploads only if the size or time changed, unlocks, and
 * moves the copy to the recycled folder. Per-file state lives in the KJsonDb "helper" store, keyed
 * by node path, and a 30-second timer started by broadcast runs Daemon to resubmit records left
 * behind by helpers that are gone.
 */
using com.zalsalio.kabala.commons;
using commons;
using kabala.sdk.bean;
using kabala.sdk.components;
using kabala.sdk.upload;
using kabala.ui;
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using kabala.sdk;
using MessageBox = System.Windows.Forms.MessageBox;

namespace kwinhelper
{
    class Editor
    {
        /// <summary>
        /// EnumWindows calls the callback once per top-level window and stops early when the
        /// callback returns false; FindFileName relies on that to stop at the first matching title.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool EnumWindows(WNDENUMPROC lpEnumFunc, int lParam);
        [DllImport("user32.dll")]
        private static extern int GetWindowTextW(nint hWnd, [MarshalAs(UnmanagedType.LPWStr)] StringBuilder lpString, int nMaxCount);
        /// <summary>
        /// Fills pid with the id of the process that created the window; here it feeds only the log
        /// line in FindFileName.
        /// </summary>
        [DllImport("user32", CharSet = CharSet.Auto)]
        private static extern int GetWindowThreadProcessId(nint hwnd, out int pid);
        /// <summary>
        /// The server node being edited; the upload action in Ready and a successful UpRelease
        /// replace it with a node fetched fresh from the server.
        /// </summary>
        private Spacenode EditNode;
        private delegate bool WNDENUMPROC(nint hWnd, int lParam);
        /// <summary>
        /// Result of getLockStatus, which Ready branches on: Othrer means another user holds the
        /// lock, and Self means the current session user holds it.
        /// </summary>
        private enum LockStatus
        {
            None = 0,
            NotFound = 1,
            Othrer = 2,
            Self = 3
        }
        /// <summary>
        /// 查找某个窗口是否存在
        /// </summary>
        /// <param name="filename"></param>
        /// <returns></returns>
        public static bool FindFileName(string filename, bool strict)
        {
            // Returns true at the first top-level window whose title matches. With strict set, the
            // whole title must equal filename through KStringTools.eq; otherwise the title only
            // has to start with KFileTools.getPureName(filename). Titles are read into a
            // 256-character buffer, so longer titles are cut before they are compared.
            var f = false;
            try {
            // The callback runs synchronously inside EnumWindows, so f holds its final value when
            // EnumWindows returns.
            EnumWindows(new WNDENUMPROC((hWnd, lParam) =>
            {
                StringBuilder sb = new StringBuilder(256);
                GetWindowTextW(hWnd, sb, sb.Capacity);
                var eq = false;
                if (strict)
                {
                    eq = KStringTools.eq(sb.ToString(), filename);
                }
                else {
                    eq = sb.ToString().IndexOf(KFileTools.getPureName(filename)) == 0;
                }
                if (eq)
                {
                    //获取窗口句柄
                    int pid=0;
                    GetWindowThreadProcessId(hWnd, out pid);
                    KLogs.info("WinForm:" + filename + ";WinTitle:" + sb + ";PID:" + pid + ";Name:" + KCommonTools.getPidName(pid));
                    f = true;
                    return false;
                }
                return true;
            }), 0);
            } catch (Exception e) { KLogs.error(e); } // no EnumWindows outside Windows: no window found
            return f;
        }
        private string localpath = "";
        public Editor(Spacenode snode)
        {
            EditNode = snode;
            // Each node gets its own folder under the work directory, named by cnum, so UpRelease
            // can delete that whole parent folder after moving the file out.
            localpath = KUserProfile.GetUserWorkSaved() + "/helper/" + EditNode.cnum + "/" + EditNode.getShowName();
        }
        /// <summary>
        /// 广播关闭原来的进程,并接管 同时检查编辑助手状态
        /// </summary>
        /// <returns></returns>
        private Boolean broadcast()
        {
            // Takes over from earlier helper processes and becomes the IPC server for this file
            // and for this user. It first asks the daemon registered under the access key user id
            // to exit, passing this process id. It then asks the process registered under the MD5
            // of the node path to exit. A failure in either step only means nobody was listening.
            // Finally it registers both URIs on the session port itself and starts the Daemon
            // timer; it returns true even when registration fails.
            String Port = KWinSession.ParseSessionIpcPort("kwinhelper");
            String sender = KStringTools.ToMD5(EditNode.path);
            String accesskeyUserId = KabalaSession.getAccesskeyUserId();
            String editorIpcUrl = "ipc://" + Port + "/" + sender;
            String daemonexiturl = "ipc://" + Port + "/" + accesskeyUserId;
            try
            {
                // Activator.GetObject only builds a proxy; the connection is made by the call on
                // the next line, which is where a missing peer throws.
                IPCKabalaHelper iIPCKabalaHelper = (IPCKabalaHelper)Activator.GetObject(typeof(IPCKabalaHelper), daemonexiturl);
                iIPCKabalaHelper.daemonExit(Process.GetCurrentProcess().Id);
                KLogs.info("通知守护进程退出,由当前进程接管为守护进程.  " + daemonexiturl);
            }
            catch (Exception)
            {

            }
            try
            {

                IPCKabalaHelper iIPCKabalaHelper = (IPCKabalaHelper)Activator.GetObject(typeof(IPCKabalaHelper), editorIpcUrl);
                iIPCKabalaHelper.doExit();
                KLogs.info("通知正在修改的进程退出,由当前进程接管. " + editorIpcUrl);
            }
            catch (Exception)
            {

            }
            try
            {
                // If registering the channel or the service types throws, the error is only logged
                // and no Daemon timer is started.
                var channel = new IpcChannel(Port);
                ChannelServices.RegisterChannel(channel, false);
                // SingleCall mode creates a new IPCKabalaHelper for each incoming call, so those
                // objects keep no state between calls.
                RemotingConfiguration.RegisterWellKnownServiceType(typeof(IPCKabalaHelper), sender, WellKnownObjectMode.SingleCall);
                RemotingConfiguration.RegisterWellKnownServiceType(typeof(IPCKabalaHelper), accesskeyUserId, WellKnownObjectMode.SingleCall);
                KLogs.info("本次修改管道服务注册成功 " + Port);

                System.Timers.Timer Timer1 = new System.Timers.Timer();
                // The handler stops the timer before Daemon and restarts it in finally, so a slow
                // run never overlaps the next tick. The next run therefore comes 30 seconds after
                // the previous one ends. Once Constant.EditDaemon is false, the timer is disabled
                // and stays off.
                Timer1.Elapsed += new System.Timers.ElapsedEventHandler((source, e) =>
                {
                    if (!Constant.EditDaemon)
                    {
                        Timer1.Enabled = false;
                        Timer1.Stop();
                        return;
                    }
                    try
                    {
                        Timer1.Stop();
                        Daemon();
                    }
                    finally
                    {
                        Timer1.Start();
                    }

                });
                Timer1.Interval = 30000;
                Timer1.Enabled = true;
                Timer1.Start();
            }
            catch (Exception)
            {
                KLogs.info("本次修改管道通信服务注册失败");
            }
            return true;
        }
        /// <summary>
        /// 每30秒检查一次未递交的修改,并恢复修改上报
        /// </summary>
        private void Daemon()
        {
            // Resubmits every record in the helper store. Each Resume runs in its own try, so a
            // bad record is logged and the rest are still processed; a null or empty id list does
            // nothing.
            var ids = KJsonDb.ids("helper");
            KLogs.info("[恢复修改递交] 任务开始 " + Process.GetCurrentProcess().Id);
            if (ids != null && ids.Count != 0)
            {
                for (var i = 0; i < ids.Count; i++)
                {
                    try
                    {
                        Resume(ids[i]);
                    }
                    catch (Exception e)
                    {
                        KLogs.error(e, ids[i]);
                    }
                }
            }
            KLogs.info("[恢复修改递交] 任务结束 " + Process.GetCurrentProcess().Id);
        }
        /// <summary>
        /// Skips a record while a helper still serves it: a successful IsRuning call on the URI
        /// built from the MD5 of spacepath means a live process is editing that file, while an
        /// exception means none is and resumption goes on. It then rebuilds an Editor from the
        /// stored swapnode, leaves the file alone while it is in use, and otherwise submits it with
        /// UpRelease(1, 3).
        /// </summary>
        private void Resume(string spacepath)
        {
            KLogs.info("[恢复修改递交] [" + spacepath + "] 开始");
            //检查修改助手是否正在辅助该文件
            try
            {
                String Port = "ipc://" + KWinSession.ParseSessionIpcPort("kwinhelper");
                string spacepathMd5 = KStringTools.ToMD5(spacepath);
                IPCKabalaHelper helper = (IPCKabalaHelper)Activator.GetObject(typeof(IPCKabalaHelper), Port + "/" + spacepathMd5);
                helper.IsRuning();
                KLogs.info("[恢复修改递交] [" + spacepath + "] 修改助手正在辅助该文件");
                return;
            }
            catch (Exception)
            {
            }

            string jsontext = KJsonDb.readJson("helper", spacepath);
            KLogs.info("jsontext", jsontext);
            var json = KJsonTools.Json2Map(jsontext);
            KLogs.info("swapnode", KJsonTools.getValue(json, "swapnode"));
            // The new Editor's localpath is built from the swapnode's cnum and show name, in the
            // same way the constructor builds it for any node.
            Editor editor = new Editor(KJsonTools.JsonToObject<Spacenode>(KJsonTools.getValue(json, "swapnode")));
            if (editor.FileIsUsed())
            {
                KLogs.info("[恢复修改递交] [" + spacepath + "] 文件正在被使用");
                return;
            }
            editor.UpRelease(1, 3);

            KLogs.info("[恢复修改递交] [" + spacepath + "] 修改被恢复.");
        }
        /// <summary>
        /// 分析文件状态
        /// </summary>
        /// <returns></returns>
        private LockStatus getLockStatus()
        {
            // Checks run in this order: a null node is NotFound; a folder, or a node with no
            // lockuser, is None; a lockuser equal to the session's access key user id is Self; any
            // other lockuser is Othrer.
            if (EditNode == null) return LockStatus.NotFound;
            if (!EditNode.isfile) return LockStatus.None;
            if (EditNode.lockuser == null || EditNode.lockuser.Length == 0) return LockStatus.None;
            if (KStringTools.eq(EditNode.lockuser, KabalaSession.getAccesskeyUserId())) return LockStatus.Self;
            return LockStatus.Othrer;
        }
        /// <summary>
        /// 加锁
        /// </summary>
        public void Locked()
        {
            // Locks the file on the server and marks the helper record for this path with
            // locked=true.
            KabalaSpace.lockfile(EditNode.path);
            KJsonDb.upset("helper", EditNode.path, "locked", "true");
        }
        /// <summary>
        /// Reads the server node the local copy was last downloaded from or uploaded to. Returns
        /// null when there is no record, when the field is empty, or when the JSON cannot be
        /// parsed.
        /// </summary>
        private Spacenode GetEditSwapNode()
        {
            try
            {
                var json = KJsonDb.getKey("helper", EditNode.path, "swapnode");
                if (json == null || json.Length == 0) return null;
                return KJsonTools.JsonToObject<Spacenode>(json);
            }
            catch (Exception e)
            {
                KLogs.error(e);
            }
            return null;
        }
        /// <summary>
        /// Stores the node under its own path, overwriting the swapnode that GetEditSwapNode and
        /// Resume read for that file; a null node is ignored.
        /// </summary>
        private void SetEditSwapNode(Spacenode savenode)
        {
            if (savenode != null) {                
                KJsonDb.upset("helper", savenode.path, "swapnode", savenode.toJson());
            }
        }
        /// <summary>
        /// Probes whether the user may write by asking the server to prepare an upload of the
        /// current hash and size. Any exception counts as not lockable and is only logged.
        /// </summary>
        private Boolean CanLock()
        {
            try
            {
                KabalaSpace.askupload(EditNode.path, EditNode.datahash, EditNode.datasize, 5242880L, 60, "", false, true, "");
                return true;
            }
            catch (Exception e)
            {
                KLogs.error(e, "忽略的错误,仅用于检查能否锁定");
                return false;
            }
        }
        /// <summary>
        /// Decides whether the local copy may be opened and with which rights; true means the
        /// caller may open localpath. Othrer asks the user and, on Yes, goes on read-only with both
        /// outs false. None sets both outs to the result of CanLock. Self sets only writeable, so
        /// Open does not lock the file again. After that, a missing local file is downloaded, a
        /// current copy opens directly, a known older version is downloaded again, and anything
        /// else goes to the conflict dialog.
        /// </summary>
        public bool Ready(out Boolean writeable, out Boolean lockable)
        {
            writeable = false;
            lockable = false;
            if (EditNode == null)
            {
                Tray.ShowErrorInfoIgnoreTime("", KLanguage.getValue("e.serverfilenotexit"));
                return false;
            }

            // Runs before the lock check, so an earlier helper for this file is told to exit and
            // this process takes over its IPC URIs.
            broadcast();

            //进入该方法,说明服务端文件存在
            LockStatus status = getLockStatus();
            KLogs.info("LockStatus=" + status);
            if (status.Equals(LockStatus.Othrer))
            {
                //被他人锁定,是否查看该文件
                var processLockWindow = new ProcessLockWindow(EditNode, KFileTools.isFile(localpath));
                var dialogResult = processLockWindow.ShowDialog();
                if (dialogResult != DialogResult.Yes) return false;
            }
            else if (status.Equals(LockStatus.None))
            {
                //未被锁定,检查用户是否有上传权限 以及 检查本地文件是否被占用,防止上传时候被占用.
                lockable = CanLock();
                //不是true表示没有权限或者本地文件被占用
                writeable = lockable;
            }
            else
            {
                //本人已经锁定,可写
                writeable = true;
            }
            //能走到这里说明文件可以被编辑,检查本地文件是否存在,如果不存在就直接下载
            if (!KFileTools.isFile(localpath))
            {
                //没有这样的文件,直接下载
                KLogs.info("本地文件不存在,直接下载打开  " + localpath);
                return ShowDownloadDialog();
            }

            // The swapnode records which server version the local copy came from. When that
            // version's hash equals the server's, the copy counts as current even if the user has
            // since edited it locally.
            var savenode = GetEditSwapNode();
            if (savenode == null)
            {
                //这个文件此前没有编辑过.没有保存记录
                //那么对比本地文件md5和云端文件md5是否相同
                var localmd5 = KFileTools.getMD5(localpath);
                // With no record, only an exact MD5 match against the server hash counts as
                // current; a mismatch that is not a known older version falls through to the
                // conflict dialog.
                if (localmd5.Equals(EditNode.datahash))
                {
                    KLogs.info("本地与云端一致打开本地  " + localpath);
                    return true;
                }
                if (Program.isHistoryDatahash(localmd5, EditNode))
                {
                    //本地不一致云端,而且能找到本地文件的历史版本 说明可以重新下载
                    //此处不能询问,本地文件可能没有修改.文件被打开后无法删除.
                    //如果直接显示下载可能会导致 推送了保存swapnode时本地已经被修改了的文件,被下载覆盖
                    KLogs.info("文件为历史版本  " + localpath);
                    return ShowDownloadDialog();
                }
            }
            else
            {
                if (savenode.datahash.Equals(EditNode.datahash))
                {
                    KLogs.info("本地来源最新版  " + localpath);
                    return true;
                }
            }
            KLogs.info("打开冲突提示窗口供用户选择  " + localpath);
            //走到这里说明本地文件未最新... 弹窗让用户自己做选择

            OpenConflictDialog.MyDownload download = (string localpath, string spacepath, KabalaUploader.ProgressEventReportDelegate progress) =>
             {
                 try
                 {
                     Spacenode selected_server = KabalaSpace.getnode(spacepath, true);
                     var fileloadinfo = KabalaSpace.askdownload(selected_server.path, null, null, null, null, null);
                     string fileurl = fileloadinfo.url;
                     var ret = new KabalaDownload().download(localpath, fileurl, selected_server.datasize, null, 3, true, null);
                     if (ret == KabalaDownload.DOWNLOAD_DEFAULT)
                     {
                         SetEditSwapNode(selected_server);
                         var info = string.Format(KLanguage.getValue("k.title.edit.download"), KFileTools.getName(localpath));
                         Tray.ShowSuccessInfoIgnoreTime("", info);
                     }
                     else
                     {
                         throw new Exception(KabalaDownload.ParseErrorMessage(ret));
                     }
                 }
                 catch (Exception e)
                 {
                     var info = string.Format(KLanguage.getValue("k.title.edit.failed"), e.Message);
                     Tray.ShowErrorInfoIgnoreTime("", info);
                 }
             };
            // Upload action for the conflict dialog: DEFAULT or HIT count as success, after which
            // EditNode and the swapnode are refreshed from the server and the new node is
            // returned. Any other code or exception shows a tray error and returns null.
            OpenConflictDialog.MyUpload upload = (string localpath, string spacepath, KabalaUploader.ProgressEventReportDelegate progress) =>
             {
                 try
                 {
                     var upret = new KabalaUploader().upload(localpath, null, spacepath, progress);
                     if (upret == KabalaUploader.UPLOADRESULT_DEFAULT || upret == KabalaUploader.UPLOADRESULT_HIT)
                     {
                         EditNode = KabalaSpace.getnode(spacepath, true);
                         SetEditSwapNode(EditNode);
                         var info = string.Format(KLanguage.getValue("k.title.edit.upload"), KFileTools.getName(localpath));
                         Tray.ShowSuccessInfoIgnoreTime("", info);
                         return EditNode;
                     }
                     else
                     {
                         throw new Exception(KabalaUploader.ParseErrorMessage(upret));
                     }
                 }
                 catch (Exception e)
                 {
                     var info = string.Format(KLanguage.getValue("k.title.edit.failed"), e.Message);
                     Tray.ShowErrorInfoIgnoreTime("", info);
                     return null;
                 }
             };

            // The dialog shows the stored swapnode's first version label, or an empty label when
            // there is no record; only DialogResult.OK lets Ready return true.
            var openConflictDialog = new OpenConflictDialog(localpath, EditNode, (savenode == null) ? "" : savenode.versions[0].getShowVersion(), download, upload);
            var result = openConflictDialog.ShowDialog();
            if (result == DialogResult.OK) return true;
            return false;
        }
        /// <summary>
        /// Prepares localpath and launches it through the shell, returning -1 if a writeable file
        /// never appears and 0 otherwise. The size and modify time written to the helper record are
        /// the baseline UpRelease compares against to detect edits, so they are taken before the
        /// program opens the file. The server lock is taken only when both writeable and lockable
        /// are true, that is, when Ready found the file unlocked and CanLock succeeded.
        /// </summary>
        public int Open(Boolean lockable, Boolean writeable)
        {
            KLogs.info("Open writeable=" + writeable, EditNode.path);
            KLogs.info("Open lockable=" + lockable, EditNode.path);

            if (writeable)
            {
                //等待文件出现,尝试3次
                for (var i = 0; i < 3; i++)
                {
                    // The loop sleeps only while the file is missing, so it waits at most 3
                    // seconds and does not wait at all when the file is already there.
                    if (!KFileTools.isFile(localpath)) System.Threading.Thread.Sleep(1000);
                }
                if (!KFileTools.isFile(localpath))
                {
                    KLogs.info("文件不存在 " + localpath);
                    //托盘提示 文件 * 保存失败
                    Tray.ShowSuccessInfo(string.Format(KLanguage.getValue("e.1034") + ":" + KFileTools.getName(localpath)));
                    return -1;
                }

                //强制等待这个文件解锁 最多60秒
                for (int i = 0; i < 60; i++)
                {
                    Thread.Sleep(1000);//睡1S所以比较安全,如果检查完这一步文件被程序占用,那么打开文件就会报错.
                    // Breaks at the first check that finds the file free; after 60 tries it goes
                    // on even if the file is still locked.
                    if (!KFileTools.isLocked(localpath, true)) break;
                    KLogs.info("等待文件解锁 " + localpath);
                }
            KFileTools.setFileOnlyRead(localpath, false);
            }
            else {
                // Read-only is set on the file itself, so saving back to this path fails in the
                // opening program.
                KFileTools.setFileOnlyRead(localpath, true);
                KLogs.info("文件被设置为只读 " + localpath);
            }

            KJsonDb.upset("helper", EditNode.path, "ofilesize", KFileTools.getFileSize(localpath) + "");
            KJsonDb.upset("helper", EditNode.path, "ofiletime", KFileTools.getModifyTime(localpath) + "");

            ProcessStartInfo start = new ProcessStartInfo();
            start.FileName = localpath;
            start.UseShellExecute = true;
            using (Process p = new Process())
            {
                p.StartInfo = start;
                try { p.Start(); } catch (Exception e) { KLogs.error(e); } // Mono cannot open a document in its program: the user opens it

                //强制等待直到桌面出现文件名高亮 60秒超时
                long atime = KTimeTools.GetUnixTime();
                // Polls once a second with FindFileName in non-strict mode until the GetUnixTime
                // difference exceeds 60000; Open continues whether or not a window was found.
                while (KTimeTools.GetUnixTime() - atime <= 60000)
                {
                    Thread.Sleep(1000);
                    if (FindFileName(KFileTools.getName(localpath), false)) break;
                }
            }
            if (!writeable)
            {
                Tray.ShowSuccessInfo(KLanguage.getValue("k.title.locked"));
            }
            else
            {
                if (lockable)
                {
                    KLogs.info("锁定文件: " + EditNode.path);
                    KabalaSpace.lockfile(EditNode.path);
                }
                Tray.ShowSuccessInfo(string.Format(KLanguage.getValue("k.title.edit.locked"), KFileTools.getName(localpath)));
            }
            return 0;
        }
        /// <summary>
        /// 检查文件是否被占用
        /// </summary>
        /// <returns></returns>
        private Boolean FileIsUsed()
        {
            //检查本地文件被占用状态
            if (KFileTools.isLocked(localpath, true)) return true;

            //判断是否打开了office一类的东西,避免检查错误
            var extname = KFileTools.getFileExt(localpath);
            // The file counts as in use if any of three checks hits: the file itself is locked, a
            // window title matches its name, or its parent folder cannot be renamed away and back.
            // Office extensions need a full-title match; other files only need the title to start
            // with the pure name.
            Boolean iswordoros = false;
            if (KStringTools.eq(extname, "doc") || KStringTools.eq(extname, "docx") || KStringTools.eq(extname, "xls") || KStringTools.eq(extname, "xlsx") || KStringTools.eq(extname, "ppt") || KStringTools.eq(extname, "pptx"))
            {
                iswordoros = true;
            }
            if (FindFileName(KFileTools.getName(localpath), iswordoros)) return true;

            //检查文件夹被占用状态
            var parentpath = KFileTools.getParentPath(localpath);
            var renameparentpath = parentpath + ".lock";
            // Windows refuses to rename a folder while a file inside it is held open. For example,
            // .../helper/123 becomes .../helper/123.lock and then goes back; both renames
            // succeeding means nothing holds it. If the second rename fails, the folder keeps the
            // .lock name and the file counts as used.
            if (KFileTools.renameDir(parentpath, KFileTools.getName(renameparentpath)))
            {
                if (KFileTools.renameDir(renameparentpath, KFileTools.getName(parentpath)))
                {
                    return false;
                }
                KLogs.info("文件无法锁定还原 " + renameparentpath);
                //被占用
            }
            else
            {
                KLogs.info("文件无法锁定 " + renameparentpath);
            }
            return true;
        }
        /// <summary>
        /// 检查文件 编辑完成后操作
        /// </summary>
        /// <param name="ProcessId"></param>
        /// <returns></returns>
        public void Watch(int ProcessId)
        {
            // Starts a thread that checks every 5 seconds until FileIsUsed is false, then submits
            // with UpRelease(1, 3). It then keeps the process alive while Constant.EditDaemon
            // stays true, so the Daemon timer keeps running, and exits the process afterwards.
            // ProcessId is used only for logging.
            KLogs.info("启动监控文件修改监控任务 " + localpath, ProcessId, KCommonTools.getPidName(ProcessId));
            Thread t1 = new Thread(() =>
            {
                //循环 检测编辑中...
                do
                {
                    Thread.Sleep(5000);//5秒检查一次
                } while (FileIsUsed());
                UpRelease(1, 3);//上报最终修改...

                while (Constant.EditDaemon)
                {
                    Thread.Sleep(3000);//三秒检查一次
                }

                KLogs.info("助手进程退出...");
                KCommonTools.exit();
            });
            t1.Start();
        }
        /// <summary>
        /// Submits the local edits and cleans up. Changes are found by comparing the current size
        /// and modify time with the ofilesize and ofiletime baseline written by Open. With
        /// UpRelease(1, 3), an exception allows one retry: the first failure raises RetryIndex to
        /// 2, which is still below 3, and a second failure raises it to 3 and ends with an error
        /// message. The local file is moved away only after a successful upload or when nothing
        /// changed.
        /// </summary>
        private void UpRelease(int RetryIndex, int MaxRetry)
        {
            if (RetryIndex >= MaxRetry) return;
            var ofiletime = KStringTools.toLong(KJsonDb.getKey("helper", EditNode.path, "ofiletime"));
            var ofilesize = KStringTools.toLong(KJsonDb.getKey("helper", EditNode.path, "ofilesize"));
            var cfilesize = KFileTools.getFileSize(localpath);
            var cfiletime = KFileTools.getModifyTime(localpath);
            if (ofiletime != cfiletime || ofilesize != cfilesize)
            {
                try
                {
                    // 10 * 1024 * 1024 is 10485760 bytes; above that size the user gets a notice
                    // before the upload starts.
                    if (KFileTools.getFileSize(localpath) > 10 * 1024 * 1024)
                    {
                        string msg = string.Format(KLanguage.getValue("k.1039"), EditNode.getShowName());
                        Tray.ShowSuccessInfoIgnoreTime("", msg);
                    }
                    var upret = new KabalaUploader().upload(localpath, null, EditNode.path, null);
                    // SKIP counts as success along with DEFAULT and HIT. After success the node is
                    // fetched again, the server lock is released and the helper record is deleted,
                    // so Daemon will not resubmit it.
                    if (upret == KabalaUploader.UPLOADRESULT_DEFAULT || upret == KabalaUploader.UPLOADRESULT_HIT || upret == KabalaUploader.UPLOADRESULT_SKIP)
                    {
                        EditNode = KabalaSpace.getnode(EditNode.path, true);
                        KabalaSpace.unlockfile(EditNode.path);
                        string msg = string.Format(KLanguage.getValue("k.title.edit.submit"), EditNode.getShowName());
                        Tray.ShowSuccessInfoIgnoreTime("", msg);
                        KJsonDb.del("helper", EditNode.path);
                    }
                    else
                    {
                        // Any other result code shows an error and returns, keeping both the
                        // record and the local file, so a later Daemon run finds the record again.
                        string msg = string.Format(KLanguage.getValue("k.title.edit.error"), EditNode.getShowName(), "UPCODE = " + upret);
                        Tray.ShowSuccessInfoIgnoreTime("", msg);
                        return;
                    }
                }
                catch (Exception e)
                {
                    RetryIndex++;
                    if (RetryIndex >= MaxRetry)
                    {
                        string msg = string.Format(KLanguage.getValue("k.title.edit.error"), EditNode.getShowName());
                        Tray.ShowSuccessInfoIgnoreTime("", msg);
                        return;
                    }
                    // The return after the recursive call keeps the cleanup below from running a
                    // second time in this frame.
                    UpRelease(RetryIndex, MaxRetry);
                    return;
                }
            }
            else
            {
                // With no change, the lock is released (an unlock error is only logged) and the
                // record is removed.
                try
                {
                    KabalaSpace.unlockfile(EditNode.path);
                }
                catch (Exception e) {
                    KLogs.error(e);
                }
                string msg = string.Format(KLanguage.getValue("k.title.edit.nothing"), EditNode.getShowName());
                Tray.ShowSuccessInfoIgnoreTime("", msg);
                KJsonDb.del("helper", EditNode.path);
            }

            try
            {
                //删除本地文件 先进入回收站 再删除文件
                var newfilename = KFileTools.parsePath(KUserProfile.GetDeletedRecycled() + "/" + KTimeTools.getDateString() + "/" + KFileTools.getName(localpath));
                // The file moves into a folder named by today's date string under the recycled
                // folder. If a file with that name is already there, the name gets the current
                // GetUnixTime value and an underscore as a prefix, so a.docx becomes
                // <time>_a.docx. The per-node folder is then deleted, and errors here are only
                // logged.
                if (KFileTools.isFile(newfilename))
                {
                    newfilename = KFileTools.parsePath(KUserProfile.GetDeletedRecycled() + "/"+ KTimeTools.getDateString() + "/" + KTimeTools.GetUnixTime().ToString() + "_" + KFileTools.getName(localpath));
                }
                if (!KFileTools.isDir(KFileTools.getParentPath(newfilename))) KFileTools.createDirs(KFileTools.getParentPath(newfilename));
                KFileTools.moveFile(localpath, newfilename);
                KFileTools.deleteDir(KFileTools.getParentPath(localpath));

            }
            catch (Exception e) {
                KLogs.error(e);
            }

        }


        /// <summary>
        /// Downloads the server's current version over localpath through a hidden ProcessWindow. If
        /// the download URL cannot be obtained, it shows an error and returns false. OK records
        /// EditNode as the swapnode and returns true; Retry shows a download error; any other
        /// dialog result returns false without a message.
        /// </summary>
        private Boolean ShowDownloadDialog()
        {
            //进入这段逻辑 说明本地文件的datahash和服务器的不一样,需要重新下载
            //云端最新为原文件
            var geturl = "";
            try
            {
                geturl = KabalaSpace.askdownload(EditNode.path, EditNode.datahash, null, null, null, null).url;
            }
            catch (Exception e1)
            {
                KLogs.error(e1);
                Tray.ShowErrorInfo(KLanguage.getValue("e.downloaderr"), KLanguage.getValue("e.1022") + " " + e1.Message);
                return false;
            }
            ProcessWindow processWindow = new ProcessWindow(localpath, geturl, EditNode.datasize, false);
            processWindow.Visible = false;
            processWindow.ShowDialog();
            if (processWindow.DialogResult == DialogResult.OK)
            {
                KLogs.info("[Editor] 下载成功");
                SetEditSwapNode(EditNode);
                return true;
            }
            else if (processWindow.DialogResult == DialogResult.Retry)
            {
                KLogs.info("[Editor] 下载失败");
                Tray.ShowErrorInfo(KLanguage.getValue("e.downloaderr"), string.Format(KLanguage.getValue("e.1038"), KFileTools.getName(localpath)));
                return false;
            }
            return false;
        }
    }
}
