/*
 * Mounts a virtual drive through DokanNet and answers its directory, delete, rename and move
 * callbacks by keeping a local working copy and a remote space tree in step. DokanInit writes the
 * LocalHook flag and reads the drive letter from the registry, then checks offline state and
 * prepares space folders with icons. It mounts on a background thread and polls until the drive
 * directory appears, running AdminInstall when mounting fails. Each callback turns the drive path
 * into local and space paths through DokanPath and uses the calling process to decide whether the
 * space side changes too. Rename and move undo the local change when the space side fails, and
 * RecordDokanCtrl writes each outcome to the core log.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Security.Principal;
using System.ServiceProcess;
using System.Threading;
using System.Windows.Forms;

using com.zalsalio.kabala.commons;
using DokanNet;
using DokanNet.Logging;
using kabala.sdk;
using kabala.sdk.bean;
using kabala.ui;
using bratevio.dokan.offline;
using bratevio.driversystem.hook;

namespace bratevio.dokan
{
    /// <summary>
    /// All members are static, so the class is used without an instance.
    /// </summary>
    class DokanCtrl
    {
        /// <summary>
        /// Matched as a case-insensitive substring against installed service names, so services
        /// named "Dokan2" or "dokan2svc" would both count.
        /// </summary>
        private static string serviceName = "dokan2";

        /// <summary>
        /// Sends a title plus extra values to the core log; RecordDokanCtrl builds its one-line
        /// callback record on top of this.
        /// </summary>
        public static void kinfo(string title, params object[] infos)
        {
            KGlobal.kinfo(KGlobal.corelogs, title, infos);
        }

        /// <summary>
        /// Exception counterpart of kinfo; the callbacks pass the drive path as the extra value so
        /// a failure can be traced to its file.
        /// </summary>
        public static void kerror(Exception e, params object[] infos)
        {
            KGlobal.kerror(KGlobal.corelogs, e, infos);
        }

        public class MyUploadEvent : commons.KEventInterface
        {
            /// <summary>
            /// Takes a space path, drops DokanFile's cached entry for it and returns an empty
            /// string.
            /// </summary>
            public string callback(string spacepath)
            {
                DokanFile.CleanFileCache(spacepath);
                return "";
            }

            /// <summary>
            /// Tag that identifies this handler; callback runs for events carrying this tag.
            /// </summary>
            public string eventtag()
            {
                return "kabala.uploader";
            }
        }

        /// <summary>
        /// ILogger handed to Dokan when dokanlogs logging is on; each level writes to
        /// KGlobal.dokanlogs with a bracketed prefix, and an exception from logging is caught and
        /// sent to KLogs so it does not leave the logger.
        /// </summary>
        public class MyDokanConsole : ILogger
        {
            /// <summary>
            /// Reports debug as enabled, so Debug receives every debug message DokanNet sends;
            /// DokanInit chooses between this logger and NullLogger.
            /// </summary>
            bool ILogger.DebugEnabled => true;

            public void Debug(string message, params object[] args)
            {
                try
                {
                    KGlobal.kinfo(KGlobal.dokanlogs, "[Debug] " + message, args);
                }
                catch (Exception e)
                {
                    KLogs.error(e);
                }
            }

            public void Error(string message, params object[] args)
            {
                try
                {
                    KGlobal.kinfo(KGlobal.dokanlogs, "[Error] " + message, args);
                }
                catch (Exception e)
                {
                    KLogs.error(e);
                }
            }

            public void Fatal(string message, params object[] args)
            {
                try
                {
                    // Fatal uses the "[Error]" prefix, so fatal messages appear as errors in
                    // dokanlogs.
                    KGlobal.kinfo(KGlobal.dokanlogs, "[Error] " + message, args);
                }
                catch (Exception e)
                {
                    KLogs.error(e);
                }
            }

            public void Info(string message, params object[] args)
            {
                try
                {
                    KGlobal.kinfo(KGlobal.dokanlogs, "[Info] " + message, args);
                }
                catch (Exception e)
                {
                    KLogs.error(e);
                }
            }

            public void Warn(string message, params object[] args)
            {
                try
                {
                    KGlobal.kinfo(KGlobal.dokanlogs, "[Warn] " + message, args);
                }
                catch (Exception e)
                {
                    KLogs.error(e);
                }
            }
        }

        public static bool isRuningCoreService()
        {
            // Starts false, so no matching service, or an empty service list, gives false.
            bool running = false;
            ServiceController[] services = ServiceController.GetServices();
            foreach (ServiceController svs in services)
            {
                // Only names under 255 characters are considered.
                if (svs.ServiceName.ToLower().Contains(serviceName.ToLower()) && svs.ServiceName.Length < 255)
                {
                    // Compares the status text, so only Running counts; StartPending, Paused and
                    // similar states leave the loop going.
                    if (svs.Status.ToString().ToLower().Equals("running"))
                    {
                        running = true;
                        break;
                    }
                }
            }
            return running;
        }

        private static void registerFolderIcon(string path, string infotip, string lab, string icoName)
        {
            //创建文件夹
            if (!KFileTools.isDir(path))
            {
                // Creates the folder first, because the StreamWriter below cannot create a missing
                // parent folder.
                KFileTools.createDirs(path);
            }
            //向文件夹目录下面写入desktop.ini 文件
            string iniPath = path + @"\desktop.ini";
            StreamWriter str = null;
            try
            {
                // Overwrites any earlier content in GBK encoding; if an existing desktop.ini is
                // read-only the constructor throws, the error is logged, and the attribute steps
                // below still run.
                str = new StreamWriter(iniPath, false, System.Text.Encoding.GetEncoding("GBK"));
                str.WriteLine("[.ShellClassInfo]");
                str.WriteLine("InfoTip=" + infotip);
                // Example: exe parent C:\app and icoName "team" give
                // IconResource=C:\app\page\pan\team.ico; createSpaceIcon passes the space type as
                // icoName.
                str.WriteLine("IconResource=" + KCommonTools.getExeParentPath() + "\\page\\pan\\" + icoName + ".ico");
                str.WriteLine("LocalizedResourceName=" + lab);
                str.WriteLine("ConfirmFileOp=0");
                str.WriteLine("NoSharing=1");
            }
            catch (Exception ex)
            {
                KLogs.error(ex);
            }
            finally
            {
                if (str != null)
                {
                    str.Close();
                }
            }

            FileInfo desktopIniFile = new FileInfo(iniPath);
            // Hidden, System and ReadOnly keep the ini out of normal listings; if the file was
            // never written this setter throws, and createSpaceIcon logs that for the space.
            desktopIniFile.Attributes = FileAttributes.ReadOnly | FileAttributes.Hidden | FileAttributes.System;
            //重置上一级目录
            FileInfo spaceFolder = new FileInfo(path);
            // Explorer applies desktop.ini only to a folder marked System or ReadOnly; this
            // replaces the folder's attributes with System alone.
            spaceFolder.Attributes = FileAttributes.System;
        }

        public static void createSpaceIcon()
        {
            // Runs during DokanInit before mounting, so each space folder exists in the work
            // directory when the drive appears.
            List<SessionSpace> list = KabalaSession.listspaces(KabalaSpaceflag.SPACEFLAG_ALL);
            for (int i = 0; i < list.Count; i++)
            {
                try
                {
                    string fullspace = DokanPath.GetDokanWorkDirectory() + "/" + list[i].spacename;
                    // Rebuilds only when the folder or its desktop.ini is missing, so existing
                    // folders keep their settings and an existing read-only ini is not rewritten.
                    if (!KFileTools.isDir(fullspace) || !KFileTools.isFile(fullspace + "/desktop.ini"))
                    {
                        registerFolderIcon(fullspace, list[i].spacename, list[i].spacename, list[i].spacetype);
                    }
                }
                catch (Exception ex)
                {
                    // Failures are handled per space: one bad space is logged and the loop goes on
                    // to the next.
                    KLogs.error(ex);
                }
            }
        }

        /// <summary>
        /// The file system object handed to Dokan; set on the mount thread in DokanInit to
        /// UnsafeDokanFileSystem or DokanFileSystem depending on KParam.DriverNativeBuffMode.
        /// </summary>
        static DokanFileSystem dokanfs = null;

        /// <summary>
        ///     响应虚拟盘的经典方法
        /// </summary>
        /// <exception cref="Exception"></exception>
        public static void DokanInit()
        {
            //systypev
            KLogs.info("OS Major " + Environment.OSVersion.Version.Major + ";Minor " + Environment.OSVersion.Version.Minor);

            //localhooksw
            if (KParam.IsLocalHook)
            {
                // Writes KParam.IsLocalHook to HKCU\SOFTWARE\bratevio\LocalHook as 1 or 0 on every
                // start, so an old value is always replaced.
                KRegistryTools.SetRegistryValue(Microsoft.Win32.RegistryHive.CurrentUser, "SOFTWARE\\bratevio", "LocalHook", 1);
            }
            else
            {
                KRegistryTools.SetRegistryValue(Microsoft.Win32.RegistryHive.CurrentUser, "SOFTWARE\\bratevio", "LocalHook", 0);
            }

            //driveload
            try
            {
                // The drive letter comes from HKLM; if the read throws, SetDokanDriver is not
                // called and the error is only logged.
                DokanPath.SetDokanDriver(KRegistryTools.GetRegistryValue(Microsoft.Win32.RegistryHive.LocalMachine, "SOFTWARE\\bratevio", "DriverLetter"));
            }
            catch (Exception e)
            {
                KLogs.error(e);
            }

            // 当虚拟磁盘被使用时
            if (!DokanOffline.CheckOffline())
            {
                // Refuses to mount while offline data is not synced; Substring(0, 1) takes only
                // the first character of the drive path for the message.
                KDialogTools.Error("请先完成离线数据的同步,才能使用 " + DokanPath.GetDokanDriver().Substring(0, 1) + " 盘.", "错误提示");
                return;
            }
            // An existing directory at the drive path means the letter is already in use; the user
            // is told, and startup continues.
            if (KFileTools.isDir(DokanPath.GetDokanDriver()))
            {
                KDialogTools.Error(DokanPath.GetDokanDriver().Substring(0, 1) + "盘已被使用,请在磁盘管理器更换磁盘驱动器号后使用本程序.", "错误提示");
            }
            // These steps must come before mounting: space folders, then the stream and write-log
            // helpers.
            createSpaceIcon();
            DokanNetStream.Init();
            DokanWritelog.Init();
            Exception error = null;
            // Mounting blocks for as long as the drive exists, so it runs on its own thread; it
            // reports back to this method only through the captured error variable polled below.
            new Thread(() =>
            {
                DokanPath.ClearShortEmptyDirectorys();
                DokanWin7sp1.clean();
                try
                {
                    // Every mount uses the current session; debug mode and IPC batching are added
                    // only when dokanlogs logging is on.
                    DokanNet.DokanOptions dokanCreateFlag = 0
                    //初始化变量
                    | DokanNet.DokanOptions.CurrentSession
                    ;

                    ILogger logger = new NullLogger();
                    if (KParam.HasLog("dokanlogs"))
                    {
                        logger = new DokanCtrl.MyDokanConsole();
                        dokanCreateFlag = dokanCreateFlag | DokanNet.DokanOptions.DebugMode | DokanNet.DokanOptions.AllowIpcBatching;
                    }
                    Dokan dokan = null;

                    // One OnlineFsctrl instance is shared by RemoteFileSystem and, in native
                    // buffer mode, by UnsafeDokanFileSystem.
                    OnlineFsctrl onlineFsctrl = new OnlineFsctrl();
                    KFileSystemInterface ifs = new RemoteFileSystem(onlineFsctrl);
                    if (KParam.DriverNativeBuffMode)
                    {
                        dokanfs = new UnsafeDokanFileSystem(ifs, onlineFsctrl);
                    }
                    else
                    {
                        dokanfs = new DokanFileSystem(ifs);
                    }

                    try
                    {
                        // The Dokan object is made in this try: without the driver (no dokan2.dll)
                        // its constructor throws, and the catch below starts the repair.
                        using (DokanInstance dokanInstance = new DokanInstanceBuilder(dokan = new Dokan(logger)).ConfigureLogger(() => logger)
                            .ConfigureOptions(o => { o.MountPoint = DokanPath.GetDokanDriver(); o.Options = dokanCreateFlag; o.SingleThread = KParam.DriverSingleThread; })
                            .Build(dokanfs))
                        {
                            // Runs only after Build has returned a mounted instance, so the
                            // offline switch changes after mounting, not before.
                            DokanOffline.RuningOffline(false);
                            // uint.MaxValue is the timeout, so this thread waits here for as long
                            // as the file system stays open.
                            dokanInstance.WaitForFileSystemClosed(uint.MaxValue);
                        }
                    }
                    catch (Exception ex)
                    {
                        //尝试消除无法构建的盘
                        new Thread(() =>
                        {
                            // The repair runs on its own thread so the exception is rethrown at
                            // once and reaches the polling loop without waiting for the installer.
                            try
                            {
                                AdminInstall();
                            }
                            catch (Exception ie)
                            {
                                KLogs.error(ie);
                            }
                        }).Start();
                        // Rethrown so the outer catch stores it in error for DokanInit.
                        throw ex;
                    }

                    // Reached only after a normal close; on failure the exception leaves before
                    // this line.
                    dokan.Dispose();
                }
                catch (Exception e)
                {
                    // Hands the failure to DokanInit's polling loop, which reads this captured
                    // variable.
                    error = e;
                }
            }).Start();
            // waitfor init
            int maxWaitingTime = 5000;
            // Waits up to 5000 units of KTimeTools.GetUnixTime, checking every 100 ms, for a mount
            // error or for the drive directory to appear.
            long start = KTimeTools.GetUnixTime();
            while ((KTimeTools.GetUnixTime() - start) <= maxWaitingTime)
            {
                // When DokanWin7sp1.detectWindows7 reports Windows 7, a mount error makes
                // DokanInit return quietly without the socket, hook or cleanup steps; on other
                // systems the error goes to the caller.
                if (error != null)
                {
                    // windows7 
                    if (!DokanWin7sp1.detectWindows7())
                        throw error;
                    else
                        return;
                }
                else
                {
                    // windows10 & windows11
                    if (KFileTools.isDir(DokanPath.GetDokanDriver()))
                    {
                        // An existing directory at the drive path is taken as proof that the mount
                        // worked.
                        break;
                    }
                    else
                    {
                        Thread.Sleep(100);
                    }
                }
            }
            // A timeout with neither a drive nor an error runs the repair synchronously, then
            // fails DokanInit with an exception.
            if (!KFileTools.isDir(DokanPath.GetDokanDriver()))
            {
                //尝试消除无法构建的盘
                AdminInstall();
                throw new Exception("虚拟盘注册失败");
            }

            //initing
            DokanHookSocket.StartServer();
            // The hook services start only after the drive exists: first the socket server, then
            // the explorer watcher.
            KLogs.info("虚拟盘Socket服务初始完毕.");
            HookWatcher.launcherExplorerWatcher();
            KLogs.info("虚拟盘HOOK初始化完毕.");
            // Cache cleanup runs in the background so DokanInit returns without waiting; its
            // errors are only logged.
            new Thread(() =>
            {
                try
                {
                    KLogs.info("清理缓存任务开始...");
                    DokanIO.ClearLocalCache();
                    KLogs.info("清理缓存任务结束...");
                }
                catch (Exception e)
                {
                    KLogs.error(e);
                }
            }).Start();
        }
        /// <summary>
        /// 使用管理员权限安装文件系统
        /// </summary>
        public static void AdminInstall()
        {
            //请求管理员权限,虚拟盘注册失败
            WindowsPrincipal principal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
            // Runs kwindeamon.exe beside the executable with the admininstalldrv argument and
            // blocks until it exits; the exit code is only logged.
            ProcessStartInfo startInfo = new ProcessStartInfo();
            // Shell execute is required for the runas verb below to take effect.
            startInfo.UseShellExecute = true;
            startInfo.CreateNoWindow = true;
            startInfo.FileName = KCommonTools.getExeParentPath() + "/kwindeamon.exe";
            startInfo.Arguments = "admininstalldrv";
            // The runas verb makes Windows ask for elevation, so a non-administrator sees a UAC
            // prompt; an administrator process starts the program directly.
            if (!principal.IsInRole(WindowsBuiltInRole.Administrator))
            {
                startInfo.Verb = "runas";
            }
            // If the user declines elevation, Process.Start throws and the exception goes to the
            // caller.
            Process process = Process.Start(startInfo);
            process.WaitForExit();
            KLogs.info("Admin Install Driver Code  " + process.ExitCode);
            process.Dispose();
        }

        private static void RecordDokanCtrl(string cmd, int processId, string dokanpath, NtStatus status, params object[] info)
        {
            // Writes one line, e.g. [Rename] [explorer.exe] [1234] [Success] /A/b.txt, and kinfo
            // appends the extra values.
            kinfo("[" + cmd + "] [" + DokanProcess.GetProcessName(processId) + "] [" + processId + "] [" + status + "] " + dokanpath, info);
        }

        /// <summary>
        ///  新建一个虚拟磁盘目录
        /// </summary>
        /// <param name="processid"></param>
        /// <param name="dokanpath"></param>
        /// <returns></returns>
        public static NtStatus DokanCreateDirectory(int processid, string dokanpath)
        {
            try
            {
                // Processes that DokanProcess marks as delay-upload get only a local directory;
                // all others create the directory on the space side.
                if (!DokanProcess.IsDelayUploadProcess(processid))
                {
                    string spacepath = DokanPath.ParseSpaceFromDokan(dokanpath);
                    // GetSpaceNode serves as the existence test: null means the name is free on
                    // the space side, otherwise the call returns ObjectNameCollision.
                    if (DokanFile.GetSpaceNode(spacepath) == null)
                    {
                        DokanFile.CreateDirectory(spacepath);
                        RecordDokanCtrl("CreateDirectory", processid, dokanpath, NtStatus.Success, "Server Created");
                        return NtStatus.Success;
                    }
                    else
                    {
                        RecordDokanCtrl("CreateDirectory", processid, dokanpath, NtStatus.ObjectNameCollision);
                        return NtStatus.ObjectNameCollision;
                    }
                }
                else
                {
                    string localpath = DokanPath.ParseLocalFromDokan(dokanpath);
                    KFileTools.createDirs(localpath);
                    RecordDokanCtrl("CreateDirectoryInLocal", processid, dokanpath, NtStatus.Success);
                    return NtStatus.Success;
                }

            }
            catch (Exception e)
            {
                // Any exception, from either branch, gives Unsuccessful.
                kerror(e, dokanpath);
                return NtStatus.Unsuccessful;
            }
        }

        /// <summary>
        /// 删除虚拟盘目录
        /// </summary>
        /// <param name="processid"></param>
        /// <param name="dokanpath"></param>
        /// <returns></returns>
        public static NtStatus DokanDeleteDirectory(int processid, string dokanpath)
        {
            try
            {
                string localpath = DokanPath.ParseLocalFromDokan(dokanpath);
                // The space path is derived from the local path, the same way DokanDeleteFile
                // resolves it.
                string spacepath = DokanPath.ParseSpaceFromLocal(localpath);
                // Deletes on the space side only when the cached node lookup finds the path; an
                // uncached directory is left alone there.
                if (DokanFile.GetSpacenodeFormCache(spacepath) != null)
                {
                    DokanFile.Delete(spacepath);
                }
                if (KFileTools.isDir(localpath))
                {
                    KLogs.info("删除至回收站-虚拟盘删除目录", processid, DokanProcess.GetProcessName(processid), dokanpath, localpath);
                    // The local copy goes to DokanIO.DeleteFileToRecycled together with the
                    // calling process id.
                    DokanIO.DeleteFileToRecycled(processid, localpath);
                }

                RecordDokanCtrl("DeleteDirectory", processid, dokanpath, NtStatus.Success);
                // Clears the directory cache only after both deletions have succeeded; if an
                // exception occurs, InternalError is returned and the cache is left.
                DokanFile.CleanDirCache(spacepath);
                return NtStatus.Success;
            }
            catch (Exception e)
            {
                kerror(e, dokanpath);
                RecordDokanCtrl("DeleteDirectory", processid, dokanpath, NtStatus.InternalError);
                return NtStatus.InternalError;
            }
        }

        /// <summary>
        /// 删除虚拟盘目录中的文件
        /// </summary>
        /// <param name="processid"></param>
        /// <param name="dokanpath"></param>
        /// <returns></returns>
        public static NtStatus DokanDeleteFile(int processid, string dokanpath)
        {
            try
            {
                string localpath = DokanPath.ParseLocalFromDokan(dokanpath);
                string spacepath = DokanPath.ParseSpaceFromLocal(localpath);

                // Explorer and the command prompt are treated alike here.
                bool isExplorer = DokanProcess.IsWindowsExplorer(processid) || DokanProcess.IsWindowsCMD(processid);
                // With no local copy the delete goes straight to the space side; with a local
                // copy, the space file is deleted only for explorer or cmd when DokanIO.InFileSwap
                // reports the file.
                if (!KFileTools.isFile(localpath))
                {
                    DokanFile.Delete(spacepath);
                }
                else
                {
                    //微软office可能会先删除空间里的文件再重命名引起空间文件丢失，这种情况应该重新上传
                    if (isExplorer && DokanIO.InFileSwap(localpath))
                    {
                        DokanFile.Delete(spacepath);
                    }
                }

                // Any local copy is sent to the recycle bin, whichever branch ran above.
                if (KFileTools.isFile(localpath))
                {
                    KLogs.info("删除至回收站-虚拟盘删除文件", processid, DokanProcess.GetProcessName(processid), dokanpath, localpath);
                    DokanIO.DeleteFileToRecycled(processid, localpath);
                }

                RecordDokanCtrl("DeleteFile", processid, dokanpath, NtStatus.Success);
                // Drops the file cache for the space path only after success.
                DokanFile.CleanFileCache(spacepath);
                return NtStatus.Success;
            }
            catch (Exception e)
            {
                kerror(e, dokanpath);
                RecordDokanCtrl("DeleteFile", processid, dokanpath, NtStatus.InternalError);
                return NtStatus.InternalError;
            }
        }

        /// <summary>
        /// 回调重命名
        /// </summary>
        /// <param name="ProcessId"></param>
        /// <param name="dokanpath"></param>
        /// <param name="dokannewpath"></param>
        /// <returns></returns>
        public static NtStatus DokanRename(int ProcessId,string dokanpath, string dokannewpath)
        {
            // Rename changes only the last path element: the new name is taken from dokannewpath
            // and joined to the old parent, so a different parent folder in dokannewpath has no
            // effect here.
            string dokanpath_name = KFileTools.getName(dokanpath);
            string dokannewpath_name = KFileTools.getName(dokannewpath);

            // Equals is case-sensitive, so an identical name returns success with no change, while
            // "a.txt" to "A.txt" goes on.
            if (dokanpath_name.Equals(dokannewpath_name))
                return NtStatus.Success;

            // Decides below whether an existing target blocks the rename.
            bool isReplace = KStringTools.eq(KFileTools.getName(dokanpath), KFileTools.getName(dokannewpath));

            string oldlocalpath = DokanPath.ParseLocalFromDokan(dokanpath);
            // Example: old local /w/A/old.txt with new name new.txt gives /w/A/new.txt; the space
            // path is built the same way.
            string newlocalpath = KFileTools.getParentPath(oldlocalpath) + "/" + dokannewpath_name;
            string oldspacepath = DokanPath.ParseSpaceFromDokan(dokanpath);
            string newspacepath = KFileTools.getParentPath(oldspacepath) + "/" + dokannewpath_name;
            Spacenode oldspaceNode = null;
            // A lock held by another user refuses the rename; the call also fills oldspaceNode,
            // which is null when the space has no such node.
            if (DokanFile.GetLockStatus(oldspacepath, out oldspaceNode) == DokanFile.LockStatus.Othrer)
            {
                //文件被其他用户锁定，拒绝访问
                return NtStatus.SharingViolation;
            }

            string pname = DokanProcess.GetProcessName(ProcessId);
            // Office-type apps may not rename a read-only local file.
            if (DokanProcess.isWpsOfficeApp(pname) || DokanProcess.isOfficeApp(pname))
            {
                if (KFileTools.isReadonly(oldlocalpath))
                {
                    return NtStatus.AccessDenied;
                }
            }

            // True only for an existing space directory; renaming such a directory updates the
            // space side even when the caller is not explorer or cmd.
            bool isDirSwap = oldspaceNode != null && !oldspaceNode.isfile;

            //save-as
            string saveAsFile = newlocalpath + "." + ProcessId + ".kabala";
            // saveAsFile is a side name, e.g. /w/A/a.docx from process 4321 gives
            // /w/A/a.docx.4321.kabala; for IM and zip processes an existing target file is renamed
            // to it, freeing the name.
            if (DokanProcess.isImSoft(pname) || DokanProcess.IsZipProcessByName(pname))
            {
                if (KFileTools.isFile(newlocalpath))
                {
                    RecordDokanCtrl("IMSaveAs-Exist", ProcessId, dokanpath, NtStatus.ObjectNameCollision, saveAsFile, newlocalpath); //文件存在则重命名
                    KFileTools.renameFile(newlocalpath, KFileTools.getName(saveAsFile));
                    // Whether the side file now exists decides the logged outcome, not
                    // renameFile's return value.
                    if (KFileTools.isFile(saveAsFile))
                    {
                        RecordDokanCtrl("IMSaveAs-Successed", ProcessId, dokanpath, NtStatus.Success, dokannewpath, saveAsFile);
                    }
                    else
                    {
                        RecordDokanCtrl("IMSaveAs-Faild", ProcessId, dokanpath, NtStatus.AccessDenied, dokannewpath, saveAsFile);
                    }
                }
            }

            // An existing local target blocks with AccessDenied, except that Office apps with
            // KParam.compatibleEncryptOffice on move the target to the side name and continue.
            if (!isReplace && KFileTools.exists(newlocalpath))
            {
                if (KParam.compatibleEncryptOffice)
                {
                    if (DokanProcess.isOfficeApp(pname))
                    {
                        RecordDokanCtrl("Rename-OfficeExist", ProcessId, dokanpath, NtStatus.ObjectNameCollision, dokannewpath, newlocalpath, saveAsFile); //文件存在则重命名
                        KFileTools.renameFile(newlocalpath, KFileTools.getName(saveAsFile));
                    }
                    else
                    {
                        RecordDokanCtrl("Rename-Exist", ProcessId, dokanpath, NtStatus.AccessDenied, dokannewpath, newlocalpath);
                        return NtStatus.AccessDenied;
                    }
                }
                else
                {
                    RecordDokanCtrl("Rename-Exist", ProcessId, dokanpath, NtStatus.AccessDenied, dokannewpath, newlocalpath);
                    return NtStatus.AccessDenied;
                }
            }

            bool isExplorer = DokanProcess.IsWindowsExplorer(ProcessId) || DokanProcess.IsWindowsCMD(ProcessId);

            //cmd中使用 ren 查看空间是否存在，如果文件被删除则返回文件不存在
            if ((!isReplace) && (isExplorer || isDirSwap) && DokanFile.GetSpaceNode(newspacepath) != null)
            {
                // Explorer, cmd and space-directory renames are also refused when the space
                // already has the new name, even with no local file there.
                RecordDokanCtrl("Rename-Cloud", ProcessId, dokanpath, NtStatus.ObjectNameCollision, dokannewpath);
                return NtStatus.ObjectNameCollision;
            }

            // These flags record which local rename happened, so a space-side failure undoes
            // exactly that one.
            bool issrcFileNameChange = false, issrcDirNameChange = false;
            // When the old path is neither a local directory nor a local file, nothing is renamed
            // locally and only the space side may change below.
            if (KFileTools.isDir(oldlocalpath))
            {
                // renameDir and renameFile take only the new name; a false result returns
                // SharingViolation before the space side is touched.
                if (!KFileTools.renameDir(oldlocalpath, dokannewpath_name))
                {
                    RecordDokanCtrl("RenameDirectoryInLocal", ProcessId, dokanpath, NtStatus.SharingViolation, dokannewpath);
                    return NtStatus.SharingViolation;
                }
                issrcDirNameChange = true;
            }
            else if (KFileTools.isFile(oldlocalpath))
            {
                if (!KFileTools.renameFile(oldlocalpath, dokannewpath_name))
                {
                    //如果需要在虚拟盘进行rename操作,很可能是空间总文件名产生了加密行为
                    RecordDokanCtrl("RenameFileInLocal Faild", ProcessId, oldlocalpath, NtStatus.SharingViolation, dokannewpath_name);
                    return NtStatus.SharingViolation;
                }
                RecordDokanCtrl("RenameFileInLocal Success", ProcessId, oldlocalpath, NtStatus.Success, dokannewpath_name);
                issrcFileNameChange = true;
            }

            // The space side is renamed only for explorer, cmd or a space directory, and only when
            // oldspaceNode was found; otherwise only the local copy changes.
            if (isExplorer || isDirSwap)
            {
                // 处理空间文件重编名为新的名称
                try
                {
                    if (oldspaceNode != null)
                        DokanFile.Rename(oldspacepath, dokannewpath_name);
                }
                catch (Exception e)
                {
                    KLogs.error(e);
                    //空间目录中文件重命名失败后本地被修改的文件（目录）可能造成无法修复的问题,重新命名会之前名字
                    if (issrcFileNameChange)
                    {
                        // Restores the old name in the same parent so the local copy matches the
                        // unchanged space entry; the call returns AccessDenied whether or not this
                        // succeeds.
                        if (KFileTools.renameFile(newlocalpath, dokanpath_name))
                        {
                            RecordDokanCtrl("RenameFileRestory", ProcessId, dokanpath, NtStatus.Success, dokannewpath,e.ToString());
                        }
                        else
                        {
                            RecordDokanCtrl("RenameFileRestory", ProcessId, dokanpath, NtStatus.InternalError, dokannewpath, e.ToString());
                        }
                    }
                    if (issrcDirNameChange)
                    {
                        if (KFileTools.renameDir(newlocalpath, dokanpath_name))
                        {
                            RecordDokanCtrl("RenameDirRestory", ProcessId, dokanpath, NtStatus.Success, dokannewpath, e.ToString());
                        }
                        else
                        {
                            RecordDokanCtrl("RenameDirRestory", ProcessId, dokanpath, NtStatus.InternalError, dokannewpath, e.ToString());
                        }
                    }
                    RecordDokanCtrl("RenameError", ProcessId, dokanpath, NtStatus.AccessDenied, dokannewpath, e.ToString());
                    return NtStatus.AccessDenied;
                }
            }

            // After a successful rename, any side file is sent to the recycle bin, with -1 passed
            // as the process id.
            if (KFileTools.isFile(saveAsFile))
            {
                KLogs.info("删除至回收站-虚拟盘重命名删除OFFICE临时文件", ProcessId, DokanProcess.GetProcessName(ProcessId), saveAsFile);
                DokanIO.DeleteFileToRecycled(-1, saveAsFile);
            }

            RecordDokanCtrl("Rename", ProcessId, dokanpath, NtStatus.Success, dokannewpath);

            return NtStatus.Success;
        }

        /// <summary>
        /// 虚拟盘回调移动文件,这个只能做virtual盘内的转移
        /// </summary>
        /// <param name="ProcessId"></param>
        /// <param name="dokanpath"></param>
        /// <param name="dokannewpath"></param>
        /// <returns></returns>
        public static NtStatus DokanMove(int ProcessId, string dokanpath, string dokannewpath)
        {
            // Both paths are normalised first, because the check below splits them on '/'.
            dokanpath = KFileTools.parseDriverPath(dokanpath);
            dokannewpath = KFileTools.parseDriverPath(dokannewpath);

            //在虚拟盘中如果此目标位置所在的目录无条件复制到其他空间
            if (!dokanpath.Split('/')[1].Equals(dokannewpath.Split('/')[1]))
            {
                // Moves between spaces are refused: for a path like /A/x/y.txt, Split('/')[1] is
                // A, and both paths must share it.
                return NtStatus.AccessDenied;
            }

            // Unlike DokanRename, the full new path is used, so the parent folder can change
            // within the same space.
            string oldlocalpath = DokanPath.ParseLocalFromDokan(dokanpath);
            string newlocalpath = DokanPath.ParseLocalFromDokan(dokannewpath);

            // 虚拟盘-目标位置已存在,返回文件移动失败
            if (KFileTools.exists(newlocalpath))
            {
                // Any existing local target, file or directory, blocks the move; no side name is
                // used here.
                RecordDokanCtrl("Move", ProcessId, dokanpath, NtStatus.ObjectNameCollision, dokannewpath, "本地目标位置已存在");
                return NtStatus.ObjectNameCollision;
            }

            string oldspacepath = DokanPath.ParseSpaceFromDokan(dokanpath);
            string newspacepath = DokanPath.ParseSpaceFromDokan(dokannewpath);

            bool isExplorer = DokanProcess.IsWindowsExplorer(ProcessId) || DokanProcess.IsWindowsCMD(ProcessId);

            //在虚拟盘中如果对空间已存在的文件进行重复移动操作,返回文件移动失败
            if (isExplorer && DokanFile.GetSpaceNode(newspacepath) != null)
            {
                // Explorer and cmd also fail when the space already has the target.
                RecordDokanCtrl("Move", ProcessId, dokanpath, NtStatus.ObjectNameCollision, dokannewpath, "云端目标位置已存在");
                return NtStatus.ObjectNameCollision;
            }

            bool issrcFileNameChange = false, issrcDirNameChange = false;
            // The local move comes first; a failure returns SharingViolation before any space
            // change.
            if (KFileTools.isDir(oldlocalpath))
            {
                if (!KFileTools.moveDir(oldlocalpath, newlocalpath))
                {
                    RecordDokanCtrl("MoveDirectoryInLocal", ProcessId, dokanpath, NtStatus.SharingViolation, dokannewpath, "本地目录移动失败");
                    return NtStatus.SharingViolation;
                }
                issrcDirNameChange = true;
            }
            else if (KFileTools.isFile(oldlocalpath))
            {
                kinfo("movefile", oldlocalpath, newlocalpath);
                if (!KFileTools.moveFile(oldlocalpath, newlocalpath))
                {
                    RecordDokanCtrl("MoveFileInLocal", ProcessId, dokanpath, NtStatus.SharingViolation, dokannewpath, "本地文件移动失败");
                    return NtStatus.SharingViolation;
                }
                issrcFileNameChange = true;
            }

            // Only explorer and cmd moves reach the space side; for other processes only the local
            // copy moves.
            if (isExplorer)
            {
                try
                {
                    /**
                     * 空间目录中文件移动操作会直接引起文件下载，比较耗时
                     */
                    DokanFile.Move(oldspacepath, newspacepath);
                }
                catch (Exception e)
                {
                    //空间目录中文件重命名失败后本地被修改的文件（目录）可能造成无法修复的问题,重新命名会之前名字
                    if (issrcFileNameChange)
                    {
                        // Rollback returns the file to its old full path with moveFile, and
                        // directories with renameDir; the outcome is logged and AccessDenied is
                        // returned either way.
                        if (KFileTools.moveFile(newlocalpath, oldlocalpath))
                        {
                            RecordDokanCtrl("RenameFileRestory", ProcessId, dokanpath, NtStatus.Success, dokannewpath, e.ToString());
                        }
                        else
                        {
                            RecordDokanCtrl("RenameFileRestory", ProcessId, dokanpath, NtStatus.InternalError, dokannewpath, e.ToString());
                        }
                    }
                    if (issrcDirNameChange)
                    {
                        if (KFileTools.renameDir(newlocalpath, oldlocalpath))
                        {
                            RecordDokanCtrl("RenameDirRestory", ProcessId, dokanpath, NtStatus.Success, dokannewpath, e.ToString());
                        }
                        else
                        {
                            RecordDokanCtrl("RenameDirRestory", ProcessId, dokanpath, NtStatus.InternalError, dokannewpath, e.ToString());
                        }
                    }
                    RecordDokanCtrl("MoveError", ProcessId, dokanpath, NtStatus.AccessDenied, dokannewpath, e.ToString());
                    return NtStatus.AccessDenied;
                }
            }

            RecordDokanCtrl("Move", ProcessId, dokanpath, NtStatus.Success, dokannewpath);

            return NtStatus.Success;
        }

        /// <summary>
        /// 虚拟盘向服务器反馈文件信息
        /// </summary>
        public static void ReportCache()
        {
            // Lists the work directory's children using the arguments false, true, 0L; a null or
            // empty result ends the call at once.
            List<KFileTools.LFileNode> flist = KFileTools.FindDirectoryChildren(DokanPath.GetDokanWorkDirectory(), false, true, 0L);
            if (flist == null || flist.Count <= 0)
            {
                return;
            }
            List<string> reportPathList = new List<string>();
            // Each entry is mapped to a space key.
            for (int i = 0; i < flist.Count; i++)
            {
                string f = flist[i].path;
                string spaceKey = "";
                // Uses the swap info's path when DokanIO has one for this local file; otherwise
                // parses the space path from the local path.
                Spacenode spnode = DokanIO.GetLocalSwapInfo(f);
                if (spnode != null)
                {
                    spaceKey = spnode.path;
                }
                else
                {
                    spaceKey = DokanPath.ParseSpaceFromLocal(f);
                }
                // Null or empty keys are skipped, so reportPathList holds only non-empty space
                // paths.
                if (spaceKey != null && spaceKey.Length > 0)
                {
                    reportPathList.Add(spaceKey);
                }
            }
        }
    }
}
