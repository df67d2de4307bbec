/*
 * Gives the main window's script side a set of native operations. These cover hiding or minimizing
 * the window, opening folders and files in the shell, and picking folders or files on separate STA
 * threads; each choice goes back through KGlobal.mainWindow.invokeJS callbacks. Saving or deleting
 * a sync configuration goes through ConfigManager and then keeps the shared
 * FileSync.fileSyncDrivers list, its watchers, execution logs and node info in step with the
 * stored config. The query methods read executed, error and pending task logs a page at a time and
 * return JSON strings holding a total count and a data value. The error-log queries also set the
 * tray icon flashing whenever errors exist.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;
using com.zalsalio.kabala.commons;
using commons;
using kabala.sdk;
using kabala.sdk.components;
using bratevio.filesync;

namespace bratevio
{
    class UIControl
    {
        #region 浏览器头部相关
        /// <summary>
        /// 关闭窗口
        /// </summary>
        public void closeWindow()
        {
            // Hides rather than closes, so the window and its state remain and can be shown again.
            KGlobal.mainWindow.Hide();
        }
        public string formatSpace(string spacepath)
        {
            return Util.formatSpace(spacepath);
        }

        /// <summary>
        /// 最小化窗口
        /// </summary>
        public void minWindow()
        {
            KGlobal.mainWindow.WindowState = FormWindowState.Minimized;
        }
        #endregion

        /// <summary>
        /// 打开本地文件
        /// </summary>
        /// <param name="path"></param>
        public void openlocaldir(string path)
        {
            // Only an existing directory is opened; for a missing path, or for a path naming a
            // file, the user sees the localized "e.dirnotexit" message instead.
            if (KFileTools.isDir(path))
            {
                KCommonTools.openfile(path);
            }
            else
            {
                KDialogTools.message(KLanguage.getValue("e.dirnotexit"));
            }
        }
        /// <summary>
        /// 打开本地文件
        /// </summary>
        /// <param name="filepath"></param>
        public void openexplorerfile(string filepath)
        {
            if (KFileTools.isFile(filepath))
            {
                // FileInfo.FullName gives the absolute form of the path before it is handed to
                // explorer.
                var fileinfo = new System.IO.FileInfo(filepath);
                var pro = new System.Diagnostics.Process();
                pro.StartInfo.FileName = "explorer";
                // Quotes keep spaces from splitting the path: for C:\a b\c.txt the arguments
                // become /select,"C:\a b\c.txt", which opens the containing folder with that file
                // selected.
                pro.StartInfo.Arguments = "/select,\"" + fileinfo.FullName + "\"";
                pro.Start();
            }
            else
            {
                KDialogTools.message(KLanguage.getValue("e.dirnotexit"));
            }
        }
        /// <summary>
        /// 选择本地文件
        /// </summary>
        /// <param name="path"></param>
        public void asyncSelectLocalDir(string path)
        {
            var t = new Thread(new ParameterizedThreadStart(selectLocalDir));
            object[] para = { path };
            // Windows Forms common dialogs need a single-threaded apartment, so the picker gets
            // its own STA thread. As a background thread it does not keep the process alive at
            // exit. The call returns at once, and any result arrives later through the script
            // callback.
            t.SetApartmentState(ApartmentState.STA);
            t.IsBackground = true;
            t.Start(para);
        }

        /// <summary>
        /// 选择本地文件
        /// </summary>
        /// <param name="path"></param>
        public void asyncSelectLocalPath(string path)
        {
            // Same pattern, but the thread shows a file-open dialog.
            var t = new Thread(new ParameterizedThreadStart(selectLocalPath));
            object[] para = { path };
            t.SetApartmentState(ApartmentState.STA);
            t.IsBackground = true;
            t.Start(para);
        }
        /// <summary>
        /// 选择spacedir
        /// </summary>
        /// <param name="path"></param>
        public void asyncSelectSpaceDir(string path)
        {
            // Same threading pattern, running selectSpacthDir for the space folder picker.
            var t = new Thread(new ParameterizedThreadStart(selectSpacthDir));
            object[] para = { path };
            t.SetApartmentState(ApartmentState.STA);
            t.IsBackground = true;
            t.Start(para);
        }
        /// <summary>
        /// 触发同步操作
        /// </summary>
        /// <param name="type"></param>
        public void doSyncFile(string type, string local, string space)
        {
        }

        /// <summary>
        /// 触发同步所有
        /// </summary>
        public void doSyncAllFile()
        {
        }


        /// <summary>
        /// 选择本地文件
        /// </summary>
        /// <param name="path"></param>
        public static void selectLocalDir(object path)
        {
            // If the user cancels, nothing is sent back, so the page gets no callback at all.
            var browserdialog = new FolderBrowserDialog();
            if (browserdialog.ShowDialog() == DialogResult.OK)
            {
                // The chosen path passes through KStringTools.ParsePath and is then placed inside
                // a double-quoted script string argument.
                KGlobal.mainWindow.invokeJS("CharpCallback_AfterSelectDir(\"" + KStringTools.ParsePath(browserdialog.SelectedPath) + "\")", false);
            }
        }

        /// <summary>
        /// 选择本地文件
        /// </summary>
        /// <param name="path"></param>
        public static void selectLocalPath(object path)
        {
            var browserdialog = new OpenFileDialog();
            if (browserdialog.ShowDialog() == DialogResult.OK)
            {
                // The file name goes to the same callback the folder picker uses.
                KGlobal.mainWindow.invokeJS("CharpCallback_AfterSelectDir(\"" + KStringTools.ParsePath(browserdialog.FileName) + "\")", false);
            }
        }
        /// <summary>
        /// 选择文件空间文件夹
        /// </summary>
        /// <param name="path"></param>
        public static void selectSpacthDir(object path)
        {
            var browerdialog = new KabalaBrowserDialog(false, false);
            browerdialog.ShowDialog();
            // The result is read from the DialogResult property after ShowDialog returns.
            if (browerdialog.DialogResult == DialogResult.OK)
            {
                // Two values are sent back: the ParsePath form of the selection and the same path
                // converted by Util.formatSpace.
                var out_path = KStringTools.ParsePath(browerdialog.SelectPath());
                var space_path = Util.formatSpace(out_path);
                KGlobal.mainWindow.invokeJS("CharpCallback_AfterSelectSpaceDir(\"" + out_path + "\",\"" + space_path + "\")", false);
            }
        }

        /// <summary>
        /// 删除同步文件
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public bool DeleteSyncConfig(string id)
        {
            // The stored config is deleted first and in every case; the in-memory cleanup below
            // runs only when a driver with the same non-empty id is found.
            ConfigManager.DeleteSyncConfig(id);
            var fileSyncs = FileSync.fileSyncDrivers;
            foreach (var fileSync in fileSyncs)
            {
                if ((fileSync.id != null) && (id.Length > 0) && (fileSync.id.Equals(id)))
                {
                    if (fileSync.fileWatcher != null)
                    {
                        // Watching stops before the driver leaves the list, so no further change
                        // events run for it.
                        fileSync.fileWatcher.stop();
                    }

                    // The loop breaks right after Remove, so the list is not enumerated again
                    // after it changes, and only the first matching driver is removed.
                    FileSync.fileSyncDrivers.Remove(fileSync);
                    // Execution logs and node info are keyed by the driver's local path, not by
                    // the config id.
                    FileExecLogs.deleteDirExecLog(fileSync.local);
                    FileSyncInfo.removeDirInfos(fileSync.local);
                    break;
                }
            }

            // Returns true whether or not a driver matched.
            return true;
        }
        /// <summary>
        /// 保存同步文件
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public string UpsetSyncConfig(string id, string localpath, string spacepath, int status, string ignoreType, string syncType)
        {
            // Both paths are required; if either is null or empty, the method returns "" without
            // calling ConfigManager.
            if ((localpath == null) || (localpath.Length == 0) || (spacepath == null) || (spacepath.Length == 0))
            {
                return "";
            }
            // ConfigManager's JSON string is what this method returns, on success and on failure
            // alike, so the caller can read its code field.
            var result = ConfigManager.UpsetSyncConfig(id, localpath, spacepath, status, ignoreType, syncType);
            var resultMap = ResponseJSON.Json2Map(result);
            // Only code 0 counts as success; any other code leaves drivers, logs and node info
            // untouched.
            if (int.Parse(resultMap["code"].ToString()) == 0)
            {
                Dictionary<string, object> dir = ResponseJSON.Json2Map(resultMap["data"].ToString());
                // The id and paths come from the saved record rather than the arguments, so a new
                // config uses the id ConfigManager assigned, and the cleanup below uses the stored
                // paths.
                id = dir["id"].ToString();
                localpath = dir["localPath"].ToString();
                spacepath = dir["spacePath"].ToString();
                //移除原有watcher
                var fileSyncs = FileSync.fileSyncDrivers;
                foreach (var fileSync in fileSyncs)
                {
                    // Same lookup as in DeleteSyncConfig: the old driver for this id is stopped
                    // and removed before any new one is created.
                    if ((fileSync.id != null) && (id.Length > 0) && (fileSync.id.Equals(id)))
                    {
                        if (fileSync.fileWatcher != null)
                        {
                            fileSync.fileWatcher.stop();
                        }
                        FileSync.fileSyncDrivers.Remove(fileSync);
                        break;
                    }
                }
                // Cleared before a new driver's compare starts, which writes them afresh.
                //删除本地执行日志
                FileExecLogs.deleteDirExecLog(localpath);
                //删除节点信息
                FileSyncInfo.removeDirInfos(localpath);
                // Status 1 means enabled. With any other status the old driver stays removed and
                // no new one is added, so saving a disabled config leaves no driver for it.
                if (status == 1)
                {
                    FileSyncObject localFileDriver = new FileSyncObject();
                    localFileDriver.id = id;
                    // The driver keeps paths normalized by KFileTools.parsePath, while the log and
                    // node cleanup above used them as ConfigManager returned them.
                    localFileDriver.local = KFileTools.parsePath(localpath);
                    localFileDriver.space = KFileTools.parsePath(spacepath);
                    localFileDriver.status = status == 1;
                    localFileDriver.ignoreType = ignoreType;

                    // syncType carries the enum's integer value as text; null or empty falls back
                    // to UploadAndDownload, while "2" becomes (FileSyncType)2.
                    if ((syncType == null) || (syncType.Length == 0))
                    {
                        localFileDriver.syncType = FileSyncType.UploadAndDownload;
                    }
                    else
                    {
                        try
                        {
                            // A non-numeric value such as "abc" makes int.Parse throw
                            // FormatException, which is logged and also falls back to
                            // UploadAndDownload.
                            localFileDriver.syncType = (FileSyncType)int.Parse(syncType);
                        }
                        catch (Exception ex)
                        {
                            KLogs.error(ex);
                            localFileDriver.syncType = FileSyncType.UploadAndDownload;
                        }
                    }
                    // needWatcher decides from the driver's settings whether a FileWatcher is
                    // built. Otherwise the field is set to null, which the null checks in both
                    // removal loops handle.
                    if (localFileDriver.needWatcher())
                    {
                        localFileDriver.fileWatcher = new FileWatcher(localFileDriver, new FileWatcherEventImpl());
                    }
                    else
                    {
                        localFileDriver.fileWatcher = null;
                    }

                    // The driver joins the shared list before its compare starts, so it is already
                    // visible there while the full compare runs.
                    FileSync.fileSyncDrivers.Add(localFileDriver);
                    //比对目录下的节点
                    new Thread(() =>
                    {
                        // The full compare runs on a new thread so the save returns at once. A
                        // plain Thread is foreground by default, so it can keep the process alive
                        // until the compare ends.
                        FileSyncCompareTask.compareNodesWithFull(localFileDriver);
                    }
                    ).Start();
                }
            }
            return result;
        }
        /// <summary>
        /// 删除已经同步日志
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public bool DeleteFileSyncedLog(string id)
        {
            // Deleting one entry by id or all entries below both report true in every case.
            FileExecLogs.deleteLogById(id);
            return true;
        }
        /// <summary>
        /// 删除同步日志
        /// </summary>
        /// <returns></returns>
        public bool DeleteAllFileSyncedLogs()
        {
            FileExecLogs.deleteAllLog();
            return true;
        }

        /// <summary>
        /// 查询同步日志
        /// </summary>
        /// <param name="searchword"></param>
        /// <param name="start"></param>
        /// <param name="pagesize"></param>
        /// <returns></returns>
        public string QueryPageFileSyncedLogs(string searchword, int start, int pagesize)
        {
            // The list starts empty, so a failure while reading rows still yields a response with
            // an empty data list.
            var outlist = new List<Dictionary<string, object>>();
            try
            {
                // searchword filters the rows, and start and pagesize select the page; the total
                // for the same searchword is read separately at the end.
                var list = FileExecLogs.queryFileExecLogs(searchword, start, pagesize);
                if ((list != null) && (list.Count > 0))
                {
                    foreach (var fileExecLogMap in list)
                    {
                        var outmap = new Dictionary<string, object>();
                        outmap.Add("id", KJsonTools.getValue(fileExecLogMap, "pk_id"));
                        // l_time is stored as a number: KStringTools.toLong parses it,
                        // KTimeTools.javaLongTime2DateTime converts it, and the result is
                        // formatted as a date-time string.
                        outmap.Add("time", KTimeTools.formatDateTime(KTimeTools.javaLongTime2DateTime(KStringTools.toLong(KJsonTools.getValue(fileExecLogMap, "l_time")))));
                        // The same tx_synctype value feeds both the readable type and the isfile
                        // flag.
                        outmap.Add("type", KGlobal.parseConsumerType(KJsonTools.getValue(fileExecLogMap, "tx_synctype")));
                        outmap.Add("local", KJsonTools.getValue(fileExecLogMap, "tx_localpath"));
                        outmap.Add("param", KJsonTools.getValue(fileExecLogMap, "tx_param"));
                        outmap.Add("isfile", KGlobal.isFile(KJsonTools.getValue(fileExecLogMap, "tx_synctype")));
                        outlist.Add(outmap);
                    }
                }
            }
            catch (Exception e)
            {
                // Errors are logged and swallowed; rows converted before the failure stay in the
                // output.
                KLogs.error(e);
            }

            // The list is serialized by ObjectToJson first, and that result is what goes under
            // data.
            var outResult = KJsonTools.ObjectToJson(outlist);
            // count comes from a separate FileExecLogs.Count call, so start and pagesize do not
            // affect it.
            return KJsonTools.Map2Json(new Dictionary<string, object>() { { "count", FileExecLogs.Count(searchword) }, { "data", outResult } });
        }


        /// <summary>
        /// 删除错误同步日志
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public bool DeleteFileSyncErrorLog(string id)
        {
            FileErrorTask.removeErrorLogsById(id);
            KLogs.info("删除同步日志", id);
            return true;
        }
        /// <summary>
        /// 重新同步错误日志
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public bool RetryErrorFileSyncLog(string id)
        {
            KLogs.info("tryErrorLog=" + id);
            // The retry is handed to FileErrorTask, and true is returned whatever tryErrorLog
            // does; the retry-all and delete-all methods below behave the same way.
            FileErrorTask.tryErrorLog(id);
            return true;
        }
        /// <summary>
        /// 删除所有错误日志
        /// </summary>
        /// <returns></returns>
        public bool DeleteAllFileSyncErrorLogs()
        {
            KLogs.info("clearAllErrorLog");
            FileErrorTask.removeAllErrorLogs();
            return true;
        }
        /// <summary>
        /// 重新同步所有错误日志
        /// </summary>
        /// <returns></returns>
        public bool RetryAllErrorFileSyncLogs()
        {
            KLogs.info("tryAllErrorLog");
            FileErrorTask.tryAllErrorLog();
            return true;
        }
        /// <summary>
        /// 查询错误日志
        /// </summary>
        /// <param name="start"></param>
        /// <param name="pagesize"></param>
        /// <returns></returns>
        public string QueryPageFileSyncErrorLogs(int start, int pagesize)
        {
            var outlist = new List<Dictionary<string, object>>();
            try
            {
                // Unlike the executed-log query, this query takes no search word, only paging.
                var list = FileErrorTask.getErrorLogs(start, pagesize);
                if ((list != null) && (list.Count > 0))
                {
                    foreach (var fileErrorLogMap in list)
                    {
                        var outmap = new Dictionary<string, object>();
                        outmap.Add("id", KJsonTools.getValue(fileErrorLogMap, "pk_id"));
                        outmap.Add("time", KTimeTools.formatDateTime(KTimeTools.javaLongTime2DateTime(KStringTools.toLong(KJsonTools.getValue(fileErrorLogMap, "l_time")))));
                        outmap.Add("type", KGlobal.parseConsumerType(KJsonTools.getValue(fileErrorLogMap, "tx_synctype")));
                        // Here the local path is not a column: tx_param is parsed as JSON and its
                        // local field is used, while the raw tx_param is still passed on as param.
                        outmap.Add("local", KJsonTools.getValue(KJsonTools.Json2Map(KJsonTools.getValue(fileErrorLogMap, "tx_param")), "local"));
                        outmap.Add("param", KJsonTools.getValue(fileErrorLogMap, "tx_param"));
                        outmap.Add("error", KJsonTools.getValue(fileErrorLogMap, "tx_error"));
                        outmap.Add("synctype", KJsonTools.getValue(fileErrorLogMap, "tx_synctype"));
                        outmap.Add("isfile", KGlobal.isFile(KJsonTools.getValue(fileErrorLogMap, "tx_synctype")));
                        outlist.Add(outmap);
                    }
                }
            }
            catch (Exception e)
            {
                KLogs.error(e);
            }

            var outResult = KJsonTools.ObjectToJson(outlist);
            var map = new Dictionary<string, object>();
            // The total is read after the page. Any count above zero sets the tray flashing and
            // zero resets it, so each refresh of this list also updates the tray.
            var count = FileErrorTask.Count();
            if (count > 0)
            {
                Tray.startFlicker();
            }
            else
            {
                Tray.resetFlicker();
            }

            map.Add("count", count);
            map.Add("data", outResult);
            return KJsonTools.Map2Json(map);
        }


        /// <summary>
        /// 查询错误同步日志记录数
        /// </summary>
        /// <returns></returns>
        public string QueryCountFileSyncErrorLogs()
        {

            // Same tray rule as the paged error query, but only the count is returned.
            var count = FileErrorTask.Count();
            if (count > 0)
            {
                Tray.startFlicker();
            }
            else
            {
                Tray.resetFlicker();
            }

            return KJsonTools.Map2Json(new Dictionary<string, object>() { { "count", count } });
        }

        public void log(string info)
        {
            KLogs.info(info);
        }



        /// <summary>
        /// 查询同步任务数
        /// </summary>
        /// <returns></returns>
        public string QueryCountFileSyncTaskLogs()
        {
            return KJsonTools.Map2Json(new Dictionary<string, object>() { { "count", FileSyncTask.Count() } });
        }

        /// <summary>
        /// 查询同步任务列表
        /// </summary>
        /// <param name="start"></param>
        /// <param name="pagesize"></param>
        /// <returns></returns>
        public string QueryPageFileSyncTaskLogs(int start, int pagesize)
        {
            var outlist = new List<Dictionary<string, object>>();

            try
            {
                var list = FileSyncTask.getSyncTask(start, pagesize);
                if ((list != null) && (list.Count > 0))
                {
                    foreach (var taskMap in list)
                    {
                        var outmap = new Dictionary<string, object>();
                        outmap.Add("id", KJsonTools.getValue(taskMap, "pk_id"));
                        outmap.Add("time", KTimeTools.formatDateTime(KTimeTools.javaLongTime2DateTime(KStringTools.toLong(KJsonTools.getValue(taskMap, "l_time")))));
                        outmap.Add("type", KGlobal.parseConsumerType(KJsonTools.getValue(taskMap, "tx_synctype")));
                        var local = KJsonTools.getValue(KJsonTools.Json2Map(KJsonTools.getValue(taskMap, "tx_param")), "local");
                        outmap.Add("local", local);
                        outmap.Add("param", KJsonTools.getValue(taskMap, "tx_param"));
                        // Progress starts at zero and speed starts empty for every row.
                        outmap.Add("percent", 0);
                        var isfile = KGlobal.isFile(KJsonTools.getValue(taskMap, "tx_synctype"));
                        // isfile is compared with the string "true". A size text is built only for
                        // a file task whose local file exists: for a 1048576-byte file it is
                        // formatSize(0), a slash, then formatSize(1048576). Folders and missing
                        // files get "".
                        if (isfile.Equals("true") && KFileTools.isFile(local))
                        {
                            outmap.Add("showpercent", KStringTools.formatSize(0) + "/" + KStringTools.formatSize(KFileTools.getFileSize(local)));
                        }
                        else
                        {
                            outmap.Add("showpercent", "");
                        }

                        outmap.Add("speed", "");
                        outmap.Add("isfile", isfile);

                        outlist.Add(outmap);
                    }
                }
            }
            catch (Exception e)
            {
                KLogs.error(e);
            }

            // Only the first page goes through FileJob.refreshProgress, and its returned list
            // replaces the rows built above; later pages keep the zero placeholders.
            if (start == 0)
            {
                outlist = FileJob.refreshProgress(outlist);
            }

            var outResult = KJsonTools.ObjectToJson(outlist);
            return KJsonTools.Map2Json(new Dictionary<string, object>() { { "count", FileSyncTask.Count() }, { "data", outResult } });
        }

        /// <summary>
        /// 供另存为弹出窗口
        /// </summary>
        /// <param name="localfile"></param>
        public void SaveAsLocal(string localfile)
        {
            // The work runs on its own STA thread so the dialog can be shown, and the call returns
            // at once.
            var t = new Thread(
                () =>
                {
                    if (!KFileTools.isFile(localfile))
                    {
                        // A missing source file ends the thread after showing the localized
                        // "e.1042" message with the path.
                        KDialogTools.message(KLanguage.getValue("e.1042") + ":" + localfile);
                        return;
                    }
                    //创建一个隐藏的From
                    var hideform = new Form();
                    hideform.Width = 0;
                    hideform.Height = 0;
                    hideform.FormBorderStyle = FormBorderStyle.None;
                    // Zero-sized, far off-screen and fully transparent, so nothing of the form is
                    // seen.
                    hideform.Left = -1000000;
                    hideform.ShowInTaskbar = false;
                    hideform.TopLevel = true;
                    hideform.TopMost = true;
                    hideform.Opacity = 0;
                    hideform.BringToFront();
                    hideform.Show();
                    var browserdialog = new FolderBrowserDialog();
                    browserdialog.RootFolder = Environment.SpecialFolder.MyComputer;
                    if (browserdialog.ShowDialog(hideform) == DialogResult.OK)
                    {
                        browserdialog.Dispose();
                        hideform.Close();
                        hideform.Dispose();
                        var selectedPath = browserdialog.SelectedPath;
                        if ((selectedPath != null) && (selectedPath.Length > 0))
                        {
                            // The copy keeps the source's file name in the chosen folder: for
                            // D:\out and C:\data\a.txt, parsePath is given D:\out/a.txt.
                            var outpath = KFileTools.parsePath(selectedPath + "/" + KFileTools.getName(localfile));
                            // An existing file at the target is never overwritten; an error dialog
                            // is shown and nothing is copied.
                            if (KFileTools.isFile(outpath))
                            {
                                KDialogTools.Error(KLanguage.getValue("e.1041") + ": " + outpath + " , " + KLanguage.getValue("e.1050"), KLanguage.getValue("k.msgremind"));
                                return;
                            }
                            KFileTools.copyFile(localfile, outpath);
                            KDialogTools.Info(KLanguage.getValue("e.1051") + "  " + outpath, KLanguage.getValue("k.msgremind"));
                        }
                    }
                    else
                    {
                        // On cancel, the dialog and hidden form are disposed as well, so no form
                        // is left behind.
                        browserdialog.Dispose();
                        hideform.Close();
                        hideform.Dispose();
                    }
                }
            );
            t.SetApartmentState(ApartmentState.STA);
            t.IsBackground = true;
            t.Start();
        }
    }
}
