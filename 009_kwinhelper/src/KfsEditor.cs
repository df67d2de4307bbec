/*
 * Lets a user edit a server-held file with a local program. Ready reads the file's metadata from
 * an edit URL and either reuses a cached copy whose recorded hash matches the server, or downloads
 * a fresh one. Open launches the copy with the shell's associated program and polls window titles
 * for the editing process. WaitForExit polls until the file is no longer in use, then calls Save.
 * Save uploads the file if its size or modification time changed, or cancels the edit if not, then
 * moves the copy to a dated recycle folder. Calls must follow the order Ready, Open, WaitForExit,
 * because Ready sets the editor id and cache path and Open stores the baseline that Save compares
 * against. Per-editor values (cachehash, opensize, opentime) live in a JSON store keyed by the
 * editor id.
 */
using com.zalsalio.kabala.commons;
using commons;
using kabala.sdk.components;
using PdfiumViewer;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Web;
using System.Windows.Forms;

namespace kwinhelper
{
    class KfsEditor
    {
        /// <summary>
        /// Name of the KJsonDb store that holds the per-editor keys.
        /// </summary>
        private static string _dbname = "kfseditor";



        /// <summary>
        /// Base edit URL; every server call appends an op parameter to it.
        /// </summary>
        private string _editurl;
        /// <summary>
        /// Local copy path. It is null until Ready has read the metadata.
        /// </summary>
        private string _cachefile;

        /// <summary>
        /// Taken from the metadata's filecnum. It names both the cache folder and the store entry.
        /// </summary>
        private string _editorid;
        /// <summary>
        /// Process id found by Open from window titles. It is used only in log output and stays 0
        /// if no window was found.
        /// </summary>
        private int _process;

        /// <summary>
        /// Callback type for EnumWindows; returning false from it ends the enumeration.
        /// </summary>
        private delegate bool WNDENUMPROC(IntPtr hWnd, int lParam);
        [DllImport("user32.dll")]
        private static extern bool EnumWindows(KfsEditor.WNDENUMPROC lpEnumFunc, int lParam);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetWindowTextW(IntPtr hWnd, [MarshalAs(UnmanagedType.LPWStr)] StringBuilder lpString, int nMaxCount);


        [DllImport("user32", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern int GetWindowThreadProcessId(IntPtr hwnd, out int pid);

        /// <summary>
        /// Searches top-level window titles for the file. Strict mode needs the title to equal
        /// filename via KStringTools.eq. Otherwise the title must begin with
        /// KFileTools.getPureName(filename). Titles are read into a 256-character buffer. Returns
        /// true with the owning process id on the first match, or false with -1.
        /// </summary>
        public static bool FindFileName(string filename, bool strict, out int processId)
        {
            bool find = false;
            int pid = -1;
            try {
            KfsEditor.EnumWindows((IntPtr hWnd, int lParam) =>
            {
                StringBuilder s = new StringBuilder(256);
                KfsEditor.GetWindowTextW(hWnd, s, s.Capacity);
                bool istarget = false;
                if (strict)
                {
                    istarget = KStringTools.eq(s.ToString(), filename);
                }
                else
                {
                    // Requiring index 0 makes this a prefix test; a title that contains the name
                    // only later does not count.
                    istarget = s.ToString().IndexOf(KFileTools.getPureName(filename)) == 0;
                }
                if (istarget)
                {
                    KfsEditor.GetWindowThreadProcessId(hWnd, out pid);
                    KLogs.info("WinForm:" + filename + ";WinTitle:" + s + ";PID:" + pid + ";Name:" + KCommonTools.getPidName(pid));
                    find = true;
                    // Stops the enumeration at the first matching window.
                    return false;
                }
                return true;
            }, 0);
            } catch (Exception e) { KLogs.error(e); } // no EnumWindows outside Windows: no window found
            processId = pid;
            return find;


        }



        public KfsEditor(string editrul)
        {
            this._editurl = editrul;
        }


        /// <summary>
        /// Adds the op with '&amp;' when the URL already has a query string. For example,
        /// "/edit?id=7" with "info" becomes "/edit?id=7&amp;op=info", and "/edit" becomes
        /// "/edit?op=info".
        /// </summary>
        private string GetEditor_API(string op)
        {
            if (_editurl.IndexOf("?") > 0)
            {
                return _editurl + "&op=" + op;
            }
            else
            {
                return _editurl + "?op=" + op;
            }
        }
        /// <summary>
        /// Any status other than 200 throws with the status and body, so callers see server
        /// failures as exceptions.
        /// </summary>
        private Dictionary<string, object> GetEditor_Metadata()
        {
            var response = KHttpClient.doGet(GetEditor_API("info"));
            if (response.getStatusCode() == 200)
            {
                return ResponseJSON.toData<Dictionary<string, object>>(response.getResponseString());
            }
            KLogs.info("KFS文件编辑客户端-查询失败", response.getStatusCode(), response.getResponseString());
            throw new Exception("HttpError [" + response.getStatusCode() + "] " + response.getResponseString());
        }


        public bool Ready()
        {
            try
            {
                var metadata = GetEditor_Metadata();
                KLogs.info("KFS文件编辑客户端-元数据查询结果", KJsonTools.ObjectToJson(metadata));
                // Each of these keys must be present; a missing key throws, and the catch below
                // turns that into a false return.
                string editorid = metadata["filecnum"].ToString();
                string edituid = metadata["edituid"].ToString();

                string filepath = metadata["filepath"].ToString();
                string serverfilemd5 = metadata["filemd5"].ToString();
                long serverfilesize = KStringTools.toLong(metadata["filesize"].ToString());

                // When savemd5 is empty, the code falls back to filemd5 as the reference hash,
                // both when reusing the cache and when recording a download.
                string cachemd5 = metadata["savemd5"].ToString();
                long cachesize = KStringTools.toLong(metadata["savesize"].ToString());

                string filename = KFileTools.getName(filepath);


                //检查本地文件
                this._editorid = editorid;

                // The cache folder is per editor id but keeps the file's own name, which lets
                // FindFileName match window titles against it.
                this._cachefile = KUserProfile.GetUserWorkSaved() + "/kfseditor/data/" + this._editorid + "/" + filename;
                KLogs.info("KFS文件编辑客户端-本地元数据", this._editorid, this._cachefile);
                if (KFileTools.isFile(_cachefile))
                {
                    // A locked cached copy cannot be replaced, so the user is asked to close it
                    // and Ready fails.
                    if (KFileTools.isLocked(_cachefile))
                    {
                        KLogs.info("KFS文件编辑客户端-文件被占用", this._cachefile);
                        Tray.ShowErrorInfoIgnoreTime(filename, "本地文件占用中,请关闭本地打开的文件后重试");
                        KDialogTools.message(string.Format(KLanguage.getValue("k.kfseditor.fileused"), KFileTools.getName(_cachefile)));
                        return false;
                    }
                    // The cached copy is reused only when the stored cachehash equals savemd5 (or
                    // filemd5 if savemd5 is empty). The local file's own MD5 is logged here but
                    // not compared.
                    var cacheSourceHash = KJsonDb.getKey(_dbname, this._editorid, "cachehash");
                    if (cacheSourceHash != null && cacheSourceHash.Length > 0)
                    {
                        if (cachemd5 != null && cachemd5.Length > 0)
                        {
                            if (KStringTools.eq(cacheSourceHash, cachemd5))
                            {
                                KLogs.info("KFS文件编辑客户端-本地是基于保存的缓存", cachemd5, KFileTools.getMD5(this._cachefile));
                                return true;
                            }
                        }
                        else
                        {
                            if (KStringTools.eq(cacheSourceHash, serverfilemd5))
                            {
                                KLogs.info("KFS文件编辑客户端-本地是基于启动编辑的缓存", serverfilemd5, KFileTools.getMD5(this._cachefile));
                                return true;
                            }
                        }
                    }
                }

                // Downloads the file from the "down" op into _cachefile, using the server-reported
                // size. A DialogResult of OK means the download finished.
                ProcessWindow loading = new ProcessWindow(this._cachefile, GetEditor_API("down"), serverfilesize, false);
                loading.Visible = false;
                loading.ShowDialog();
                if (loading.DialogResult == DialogResult.OK)
                {
                    // Records which server hash the new copy matches, using the same
                    // savemd5-then-filemd5 order as the reuse check above, so the next Ready can
                    // reuse it.
                    if (cachemd5 != null && cachemd5.Length > 0)
                    {
                        KJsonDb.upset(_dbname, this._editorid, "cachehash", cachemd5);
                    }
                    else
                    {
                        KJsonDb.upset(_dbname, this._editorid, "cachehash", serverfilemd5);
                    }
                    KLogs.info("KFS文件编辑客户端-文件下载完成", KFileTools.getMD5(this._cachefile), KJsonDb.getKey(_dbname, this._editorid, "cachehash"));
                    return true;
                }
                return false;
            }
            catch (Exception e)
            {
                string message = string.Format(KLanguage.getValue("k.kfseditor.loaderror"), KFileTools.getName(_cachefile), e.Message);
                Tray.ShowErrorInfoIgnoreTime("", message);

                KLogs.error(e, this._editorid, this._cachefile);
                return false;
            }
        }

        public bool Open()
        {
            // Stores the baseline size and modification time before launching; Save compares
            // against these to decide whether anything changed.
            long opensize = KFileTools.getFileSize(this._cachefile);
            long opentime = KFileTools.getModifyTime(this._cachefile);
            //开打文件编辑
            KJsonDb.upset(_dbname, this._editorid, "opensize", opensize + "");
            KJsonDb.upset(_dbname, this._editorid, "opentime", opentime + "");


            KLogs.info("KFS文件编辑客户端-准备打开文件", this._cachefile, opentime, opensize);

            ProcessStartInfo myProcessStartInfo = new ProcessStartInfo();
            myProcessStartInfo.FileName = this._cachefile;
            myProcessStartInfo.UseShellExecute = true;

            int pid = -1;
            using (Process xProcess = new Process())
            {
                xProcess.StartInfo = myProcessStartInfo;
                try { xProcess.Start(); } catch (Exception e) { KLogs.error(e); } // Mono cannot open a document in its program: the user opens it

                long time = KTimeTools.GetUnixTime();
                // Checks once a second for a window titled with the file's name, until GetUnixTime
                // has moved on by more than 60000. Open returns true whether or not a window was
                // found.
                while (KTimeTools.GetUnixTime() - time <= 60000)
                {
                    Thread.Sleep(1000);
                    if (KfsEditor.FindFileName(KFileTools.getName(_cachefile), false, out pid))
                    {
                        this._process = pid;

                        KLogs.info("KFS文件编辑客户端-文件打开检测信息", this._cachefile, this._process, KCommonTools.getPidName(_process));
                        KLogs.info("KFS文件编辑客户端-文件打开完毕", this._cachefile);

                        Tray.ShowSuccessInfo(string.Format(KLanguage.getValue("k.kfseditor.openfile"), KFileTools.getName(_cachefile)));

                        break;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// 等待退出，当前方法退出则任务已经结束
        /// </summary>
        public void WaitForExit()
        {

            KLogs.info("KFS文件编辑客户端-启动修改结束监听任务", this._cachefile, this._process, KCommonTools.getPidName(_process));
            // Polls every five seconds. The loop ends only after Save returns without throwing. A
            // failed Save shows the error and the loop tries again on a later round.
            while (true)
            {
                Thread.Sleep(5000);
                if (FileIsUsed() == false)
                {
                    //文件结束，检查文件是否存在更改，如果没有更改，则直接放弃更改
                    KLogs.info("KFS文件编辑客户端-准备递交客户端文件", this._cachefile);


                    try
                    {

                        // Traced with (1, 1, true): there is one upload attempt. On failure
                        // RetryIndex becomes 2, which is at least MaxRetry, so the error is shown
                        // and rethrown to the catch here.
                        Save(1, 1, true);
                        KLogs.info("KFS文件编辑客户端-文件递交结束", this._cachefile);
                    }
                    catch (Exception e)
                    {
                        KLogs.error(e);
                        KLogs.info("KFS文件编辑客户端-文件递交异常", this._cachefile, e.Message);
                        Tray.ShowErrorInfo(KFileTools.getName(_cachefile), e.Message);


                        continue;
                    }
                    break;

                }
            }
            KLogs.info("KFS文件编辑客户端-修改监听任务退出", this._cachefile);


        }


        private void Save(int RetryIndex, int MaxRetry, bool quit)
        {
            if (RetryIndex > MaxRetry)
            {
                return;
            }
            //检查文件是否原始文件，是则放弃本次上传，否则继续
            long opentime = KStringTools.toLong(KJsonDb.getKey(_dbname, this._editorid, "opentime"));
            long opensize = KStringTools.toLong(KJsonDb.getKey(_dbname, this._editorid, "opensize"));
            long cachesize = KFileTools.getFileSize(this._cachefile);
            long cachetime = KFileTools.getModifyTime(this._cachefile);


            // Change is detected by size or modification time alone, not by content.
            if (opentime != cachetime || opensize != cachesize)
            {
                try
                {
                    // Files over 10 MiB (10,485,760 bytes) trigger a notice before the upload
                    // starts.
                    if (KFileTools.getFileSize(this._cachefile) > 10 * 1024 * 1024)
                    {
                        string message = string.Format(KLanguage.getValue("k.1039"), KFileTools.getName(_cachefile));
                        Tray.ShowSuccessInfoIgnoreTime("", message);
                    }

                    string url = this.GetEditor_API("save");


                    using (Stream stream = KFileTools.getFileInputOnlyReadStream(_cachefile))
                    {
                        var response = KHttpClient.doUploadMutilform(url, "POST", null, null, stream, 60000, 600000);
                        if (response.getStatusCode() == 200)
                        {
                            // Re-reads metadata to store the server's new savemd5 as cachehash. If
                            // the cleanup below fails, Ready will still recognise the leftover
                            // copy as the saved version.
                            var cachemd5 = this.GetEditor_Metadata()["savemd5"].ToString();
                            KJsonDb.upset(_dbname, this._editorid, "cachehash", cachemd5);
                            KLogs.info("KFS文件编辑客户端-保存成功更新本地文件指纹", cachemd5);


                            if (quit)
                            {
                                // A failing Quit throws into the catch below and is handled like a
                                // failed upload attempt.
                                this.Quit();
                                Tray.ShowSuccessInfo(string.Format(KLanguage.getValue("k.kfseditor.submit"), KFileTools.getName(_cachefile)));
                            }

                        }
                        else
                        {
                            KLogs.info("KFS文件编辑客户端-上传失败", response.getStatusCode(), response.getResponseString());
                            throw new Exception("Save Error " + response.getStatusCode() + ";" + response.getResponseString());
                        }
                    }
                }
                catch (Exception e)
                {
                    // Retries recursively until RetryIndex reaches MaxRetry, then shows the error
                    // and rethrows. The recursive call does its own cleanup, so this frame returns
                    // without repeating it.
                    RetryIndex++;
                    if (RetryIndex >= MaxRetry)
                    {
                        string message = string.Format(KLanguage.getValue("k.kfseditor.submiterror"), KFileTools.getName(_cachefile), e.Message);
                        Tray.ShowErrorInfoIgnoreTime("", message);
                        throw;
                    }
                    else
                    {
                        this.Save(RetryIndex, MaxRetry, quit);
                        return;
                    }
                }


            }
            else
            {

                // An unchanged file with quit set cancels the edit on the server. If Cancel fails,
                // the method returns before cleanup, leaving the cached copy and store entry in
                // place.
                if (quit)
                {
                    try
                    {
                        //文件无内容变更直接送还
                        this.Cancel();
                        string message = string.Format(KLanguage.getValue("k.kfseditor.nothing"), KFileTools.getName(_cachefile));
                        Tray.ShowSuccessInfoIgnoreTime("", message);
                    }
                    catch (Exception e)
                    {
                        string message = string.Format(KLanguage.getValue("k.kfseditor.nothingerror"), KFileTools.getName(_cachefile), e.Message);
                        Tray.ShowErrorInfoIgnoreTime("", message);
                        return;
                    }
                }
            }



            //清理文件
            try
            {
                // Moves the copy into a per-date folder under the recycled area. If that name is
                // taken, the Unix time is prefixed. Then the editor's cache folder and store entry
                // are removed. Errors here are only logged.
                var tmpfile = KFileTools.parsePath(KUserProfile.GetDeletedRecycled() + "/" + KTimeTools.getDateString() + "/" + KFileTools.getName(_cachefile));
                if (KFileTools.isFile(tmpfile))
                {
                    tmpfile = KFileTools.parsePath(KUserProfile.GetDeletedRecycled() + "/" + KTimeTools.getDateString() + "/" + KTimeTools.GetUnixTime() + "_" + KFileTools.getName(_cachefile));
                }
                if (KFileTools.isDir(KFileTools.getParentPath(tmpfile)) == false)
                {
                    KFileTools.createDirs(KFileTools.getParentPath(tmpfile));
                }

                KFileTools.moveFile(_cachefile, tmpfile);
                KFileTools.deleteDir(KFileTools.getParentPath(_cachefile));
                KJsonDb.del(_dbname, _editorid);

                KLogs.info("KFS文件编辑客户端-清理文件", this._cachefile, tmpfile);
            }
            catch (Exception e)
            {
                KLogs.error(e);
            }
        }
        /// <summary>
        /// Quit and Cancel both throw on any status other than 200, so Save can react to a server
        /// refusal.
        /// </summary>
        private void Quit()
        {
            var response = KHttpClient.doGet(GetEditor_API("quit"));
            if (response.getStatusCode() != 200)
            {
                KLogs.info("KFS文件编辑客户端-退出失败", response.getStatusCode(), response.getResponseString());
                throw new Exception("Quit Error " + response.getStatusCode() + "，" + response.getResponseString());
            }

        }
        private void Cancel()
        {
            var response = KHttpClient.doGet(GetEditor_API("cancel"));
            if (response.getStatusCode() != 200)
            {
                KLogs.info("KFS文件编辑客户端-取消失败", response.getStatusCode(), response.getResponseString());
                throw new Exception("Quit Error " + response.getStatusCode() + "，" + response.getResponseString());
            }

        }

        /// <summary>
        /// Reports the file as in use if it is locked, or if a window title matches its name.
        /// Otherwise it tries to rename the cache folder to "&lt;dir&gt;.lock" and back. It returns
        /// false only when both renames succeed. If the second rename fails, the folder keeps its
        /// .lock name and true is returned.
        /// </summary>
        private bool FileIsUsed()
        {
            if (KFileTools.isLocked(this._cachefile, true)) return true;
            string fileext = KFileTools.getFileExt(this._cachefile);
            bool strict = false;
            // For these extensions the window title must equal the file name exactly instead of
            // merely starting with it.
            if (KStringTools.eq(fileext, "doc") || KStringTools.eq(fileext, "docx") || KStringTools.eq(fileext, "xls") || KStringTools.eq(fileext, "xlsx") || KStringTools.eq(fileext, "ppt") || KStringTools.eq(fileext, "pptx"))
            {
                strict = true;
            }
            int pid = -1;
            if (KfsEditor.FindFileName(KFileTools.getName(this._cachefile), strict, out pid))
            {
                return true;
            }

            //尝试锁定文件所在父目录，文件一致被占用
            var dir = KFileTools.getParentPath(_cachefile);
            var bakdir = dir + ".lock";
            if (KFileTools.renameDir(dir, KFileTools.getName(bakdir)))
            {
                if (KFileTools.renameDir(bakdir, KFileTools.getName(dir)) == false)
                {
                    KLogs.info("文件无法锁定还原 " + bakdir);
                }
                else
                {
                    return false;
                }
            }
            else
            {
                KLogs.info("文件无法锁定 " + bakdir);
            }



            return true;

        }
    }
}
