/*
 * Watches Office and WPS documents being edited on the virtual drive. It sets each one read-only
 * or writable to match its server lock, and uploads it once the editing application has released
 * it. TryAppendlog reacts to lock-file and temp-file events, finds the real document beside them
 * and records it in myWritelogs. When the document already exists it locks it at once through
 * refershLock. RedoByOnDefendlogs is called repeatedly: it finishes any deferred lock check, waits
 * while the document is in use, then sets the read-only attribute, uploads the file and forgets
 * it.
 */
using System;
using com.zalsalio.kabala.commons;
using System.Collections.Generic;
using kabala.sdk;
using kabala.sdk.bean;
using System.IO;

/// <summary>
/// Office文件编辑守卫
/// </summary>
namespace bratevio.dokan
{
    class DokanWritelogDefendOfOffice
    {

        // file , processInfo
        private static Dictionary<string, OfficeLog> myWritelogs = new Dictionary<string, OfficeLog>();
        /// <summary>
        /// Per document: true when it must stay read-only because another user holds the server
        /// lock, or because locking it failed. It is cleared together with myWritelogs.
        /// </summary>
        private static Dictionary<string, bool> myReadflgs = new Dictionary<string, bool>();

        /// <summary>
        /// One tracked document: the local lock or temp file that revealed it, the real document
        /// path, the editing process as "processid#processname", and whether the lock check has
        /// run.
        /// </summary>
        private class OfficeLog
        {
            public string locallock { get; set; }
            public string localoffice { get; set; }
            public string processInfo { get; set; }
            /// <summary>
            /// False while the document did not yet exist when it was first seen. The next pass
            /// that finds the file runs refershLock and then sets this flag.
            /// </summary>
            public bool inited { get; set; }

            
        }

        /// <summary>
        /// 默认office路径
        /// </summary>
        /// <param name="lockfile"></param>
        /// <returns></returns>
        private static string parseOfficeFilepath(string lockfile)
        {
            string file = KFileTools.getName(lockfile);
            string directory = KFileTools.getParentPath(lockfile);
            // Example: "~$A1.xlsx" gives "A1.xlsx". A name shorter than two characters makes
            // Substring throw.
            string inner_file = file.Substring(2);
            if (KFileTools.isFile(directory + "/" + inner_file))
            {
                return directory + "/" + inner_file;
            }
            // When no exact match exists, the fallback looks at every file in the folder whose
            // name ends with the remainder. The lock file itself is skipped.
            string[] files = Directory.GetFiles(directory, "*" + inner_file, SearchOption.TopDirectoryOnly);
            if ( files == null || files.Length == 0)
            {
                return "";
            }else
            {
                string shortest = "";
                for(int i =0; i < files.Length; i ++)
                {
                    if (KStringTools.eq(file, KFileTools.getName(files[i]))) continue;
                    if (shortest.Length == 0)
                    {
                        shortest = files[i];
                    } else
                    {
                        // The shortest full path wins, and with "<=" a later file of equal length
                        // replaces an earlier one. Example: "C:/d/Plan.docx" beats "C:/d/Old
                        // Plan.docx".
                        if (files[i].Length <= shortest.Length) {
                            shortest = files[i];
                        }
                    }
                }
                return shortest;
            }
        }
        /// <summary>
        /// 记录Office文件
        /// </summary>
        public static void TryAppendlog(int processid, DokanWritelog.WriteType writeType, string dokanpath, string dokannewpath)
        {
            string processname = DokanProcess.GetProcessName(processid);
            if (!DokanProcess.isOfficeApp(processname) && ! DokanProcess.isWpsOfficeApp(processname))
            {
                return;
            }
            DokanWritelog.kinfo("[OFFICE守卫] [" +processid +"] [" + writeType.ToString() +"] " + dokanpath,  dokannewpath);
            if (writeType.Equals(DokanWritelog.WriteType.Rename))
            {
                if (DokanProcess.isOfficeTemp(KFileTools.getName(dokanpath)))
                {
                    // 0916 WPS的临时文件重名时会保留原始文件名，如： A1.xlsx -> aaa.xlsx , A1A1234.xlsx -> A1.xlsx , WPS残留的原始文件也会上传并覆盖
                    DokanWritelog.kinfo("[OFFICE守卫] [" + processid + "] 原始文件重名到临时文件 " + dokanpath, dokannewpath);;
                }
                else
                {
                    return;
                }
            }
            else if (writeType.Equals(DokanWritelog.WriteType.CreateFile))
            {
                // A new file that is not a temp name is taken as a plain save target, not as a
                // sign of an editing session.
                if (!DokanProcess.isOfficeTemp(KFileTools.getName(dokanpath)))
                {
                    return;
                }
            } else if (!writeType.Equals(DokanWritelog.WriteType.WriteFile))
            {
                return;
            }
            string file = KFileTools.getName(dokanpath);
            string localpath = DokanPath.ParseLocalFromDokan(dokanpath);
            // The document is found from the local path of the file that raised the event. When no
            // document is found, or it is itself a temp name, nothing is tracked.
            string localOfficeFile = KFileTools.parsePath(parseOfficeFilepath(localpath));
            if (localOfficeFile == null || localOfficeFile.Length == 0)
            {
                return;
            }
            // A document already being tracked keeps its first entry and process id.
            if (myWritelogs.ContainsKey(localOfficeFile))
            {
                return;
            }
            if (DokanProcess.isOfficeTemp(localOfficeFile))
            {
                return;
            }
            OfficeLog formConfirmFile = new OfficeLog();
            formConfirmFile.locallock = localpath;
            formConfirmFile.localoffice = localOfficeFile;
            formConfirmFile.processInfo = (processid + "#" + DokanProcess.GetProcessName(processid));
            // 0916 fix bug : 先保留图纸再保存对比
            if ( KFileTools.isFile(localOfficeFile) )
            {
                bool onlyRead = false;
                refershLock(formConfirmFile, out onlyRead);
                formConfirmFile.inited = true;
                myWritelogs[localOfficeFile] = formConfirmFile;
                myReadflgs[localOfficeFile] = onlyRead;
                KFileTools.setFileOnlyRead(localOfficeFile, onlyRead);
            } else {
                formConfirmFile.inited = false;
                myWritelogs[localOfficeFile] = formConfirmFile;
            }
        }
        /// <summary>
        /// 刷新锁定情况
        /// </summary>
        /// <param name="officelog"></param>
        private static void refershLock(OfficeLog officelog, out bool readable)
        {
            DokanWritelog.kinfo("[OFFICE守卫] [" + officelog.processInfo + "] 刷新只读 " + officelog.localoffice);
            readable = false;
            int processid = KStringTools.toInt(officelog.processInfo.Split(new char[] { '#' })[0]);
            string spacepath = DokanPath.ParseSpaceFromLocal(officelog.localoffice);
            Spacenode outnode = null;
            var status = DokanFile.GetLockStatus(spacepath, out outnode);
            if (outnode != null)
            {
                if (status.Equals(DokanFile.LockStatus.Othrer))
                {
                    // 只读模式打开
                    readable = true;
                    // 弹窗
                    string user = KabalaApis.getUidName(outnode.lockuser);
                    string time = KabalaSession.formatShowTime(outnode.locktime);
                    Tray.ShowErrorInfo(KFileTools.getName(spacepath), user + "(" + time + ") 锁定中暂时无法编辑,待用户解锁后可保存.");
                    DokanWritelog.kinfo("[OFFICE守卫] [" + officelog.processInfo + "] 其他人锁定,设置为只读 " + officelog.localoffice);
                    return;
                }else
                {
                    // No one holds the lock, so it is taken on the node's own path. Any exception
                    // turns the document read-only and shows a tray message instead of failing.
                    if ( status.Equals(DokanFile.LockStatus.None))
                    {
                        try
                        {
                            // 可锁定 并保存， 锁定失败提示但也以可读模式保存
                            DokanFile.LockFile(outnode.path, true);
                            readable = false;
                        }catch(Exception)
                        {
                            Tray.ShowErrorInfo(KFileTools.getName(spacepath), "文档无法保存,仅以只读方式打开");
                            readable = true;
                        }
                        DokanWritelog.kinfo("[OFFICE守卫] [" + officelog.processInfo + "] 锁定文件 " + officelog.localoffice);
                        // SetWriteLogLocked is called both when the lock call succeeded and when
                        // it failed.
                        DokanWritelog.SetWriteLogLocked(processid, spacepath);
                        return;
                    } else
                    {
                        // 自己已经锁定
                        DokanWritelog.kinfo("[OFFICE守卫] [" + officelog.processInfo + "] 自己锁定,取消只读 " + officelog.localoffice);
                        readable = false;
                        DokanWritelog.SetWriteLogLocked(processid, spacepath);
                        return;
                    }
                }
            }
        }
        /// <summary>
        /// Office文件编辑保护
        /// </summary>
        public static void RedoByOnDefendlogs()
        {
            // 更新标记
            try
            {
                RedoByOnWritelogs();
            }
            catch (Exception ex)
            {
                KLogs.error(ex);
            }
        }
        /// <summary>
        /// Visits each tracked document in its own try, so one failure does not stop the others.
        /// Documents still in use are skipped and stay tracked.
        /// </summary>
        private static void RedoByOnWritelogs()
        {
            List<string> alldone = new List<string>();
            foreach (var v in myWritelogs)
            {
                string localOfficeFile = v.Key;
                try
                {
                    OfficeLog officelog = v.Value;
                    // Office 打开时写入为加密文件所以无法保存， 改为保留的时候判断
                    if (!officelog.inited && KFileTools.isFile(localOfficeFile))
                    {
                        bool onlyRead = false;
                        refershLock(officelog, out onlyRead);
                        officelog.inited = true;
                        KFileTools.setFileOnlyRead(localOfficeFile, onlyRead);
                        myReadflgs[localOfficeFile] = onlyRead;
                    }
                    // While the application still has the file open, the read-only attribute is
                    // put back for documents flagged read-only, and the document is left for a
                    // later pass.
                    if (DokanWritelog.FileIsUsed(localOfficeFile))
                    {
                        DokanWritelog.kinfo("[OFFICE守卫] Office文件使用中 " + localOfficeFile);
                        if (myReadflgs.ContainsKey(localOfficeFile) && myReadflgs[localOfficeFile])
                        {
                            KFileTools.setFileOnlyRead(localOfficeFile, true);
                        }
                        continue;
                    }else
                    {
                        //WPS0828 增加取消只读
                        if (myReadflgs.ContainsKey(localOfficeFile) && !myReadflgs[localOfficeFile])
                        {
                            KFileTools.setFileOnlyRead(localOfficeFile, false);
                            DokanWritelog.kinfo("[OFFICE守卫]  取消文件只读 " + localOfficeFile);
                        }
                    }
                    int processid = KStringTools.toInt(officelog.processInfo.Split(new char[] { '#' })[0]);
                    // The entry is marked done before the upload. An exception after this point is
                    // logged, and the document is still forgotten without being retried.
                    alldone.Add(localOfficeFile);

                    // The local variable is reused for the file-system name. The entry added to
                    // alldone is the map key from before this change, so removal still finds it.
                    localOfficeFile = DokanWritelog.parseFsName(localOfficeFile);
                    string spacepath = DokanPath.ParseSpaceFromLocal(localOfficeFile);
                    // Temp-named files are marked done but never uploaded.
                    if (!DokanProcess.isOfficeTemp(KFileTools.getName(localOfficeFile)))
                    {
                        string picture = DokanIO.GetConfirmFileAndClean(localOfficeFile, spacepath);
                        if (picture != null && picture.Length > 0)
                        {
                            localOfficeFile = picture;
                            spacepath = KFileTools.getParentPath(spacepath) + "/" + KFileTools.getName(picture);
                            DokanWritelog.kinfo("[OFFICE守卫]  处理文件冲突 " + localOfficeFile);
                        }
                        DokanWritelog.AsyncUploadFromCacheWithCheckLock(processid, localOfficeFile, spacepath, true, DokanProcess.GetProcessName(processid));
                        DokanWritelog.kinfo("[OFFICE守卫]  处理文件 " + localOfficeFile);
                    }
                }
                catch (Exception ex)
                {
                    KLogs.error(ex,localOfficeFile);
                }

            }
            // Both maps are cleared for each finished document, so the read-only flags do not
            // outlive their entries.
            foreach (var v in alldone)
            {
                myWritelogs.Remove(v);
                myReadflgs.Remove(v);
            }
        }
    }
}
