/*
 * Watches AutoCAD drawing saves on the virtual drive, holds the drawing's server lock while the
 * editor keeps its .dwl lock file, and uploads the drawing once the editor lets go. TryAppendlog
 * is fed file events and fills two static maps: drawings renamed into place by an editing process,
 * and .dwl lock files that were written. RedoByOnDefendlogs is then called repeatedly. On each
 * pass it uploads drawings whose local copy is no longer locked, then locks or unlocks the server
 * copy to follow the state of each .dwl. Entries stay in the maps until a pass finishes them, so
 * unfinished work is retried on the next call.
 */
using System;
using System.Collections.Generic;
using kabala.sdk;
using kabala.sdk.bean;
using com.zalsalio.kabala.commons;

/// <summary>
/// Dwg文件编辑守卫
/// </summary>
namespace bratevio.dokan
{
    class DokanWritelogDefendOfDwg
    {
        // file , processInfo
        private static Dictionary<string, string> myWritelogs = new Dictionary<string, string>();
        // dwl file, changed when write
        private static Dictionary<string, string> myWritelocks = new Dictionary<string, string>();
        /// <summary>
        ///  Dwl文件编辑保护
        /// </summary>
        public static void TryAppendlog(int processid, DokanWritelog.WriteType writeType, string dokanpath, string dokannewpath) 
        {
            // Shell copy, move and rename done through Explorer or a command prompt are not
            // treated as drawing edits.
            if (DokanProcess.IsWindowsExplorer(processid) || DokanProcess.IsWindowsCMD(processid))
            {
                return;
            }
            if (writeType.Equals(DokanWritelog.WriteType.Rename))
            {
                string dokanpath_tmp = KFileTools.parsePath(dokannewpath);
                // Only the first rename onto a given drawing is recorded. Later renames while it
                // is still pending keep the first process id, which is the one the upload is made
                // under.
                if (KStringTools.eq(KFileTools.getFileExt(dokannewpath),"dwg") && !myWritelogs.ContainsKey(dokanpath_tmp))
                {
                    // The lock file is looked for on the local disk beside the drawing, built from
                    // the drawing's folder, its getPureName and the .dwl extension.
                    string localpath = DokanPath.ParseLocalFromDokan(dokannewpath);
                    string processInfo = processid + "#" + DokanProcess.GetProcessName(processid);
                    string localpath_lockfile = KFileTools.getParentPath(localpath) + "/" + KFileTools.getPureName(localpath) + ".dwl";
                    // Both branches record the drawing in the same way; the lock check only
                    // decides which log line is written.
                    if (KFileTools.isLocked(localpath_lockfile, true))
                    {
                        myWritelogs[dokanpath_tmp] = processInfo;
                        DokanWritelog.kinfo("[DWG守卫] [" +DokanProcess.GetProcessName(processid) +"] 新增文件 " + dokannewpath + " " + writeType.ToString());
                    }  else
                    {
                        myWritelogs[dokanpath_tmp] = processInfo;
                        DokanWritelog.kinfo("[DWG守卫] [" +DokanProcess.GetProcessName(processid) +"] 锁文件无效 " + localpath_lockfile);
                    }
                }
            } else if (writeType.Equals(DokanWritelog.WriteType.WriteFile))
            {
                // A write to a .dwl is the sign that a drawing is open for editing. It is
                // registered once with an empty value so that the next lock pass will lock the
                // drawing on the server.
                if (KStringTools.eq(KFileTools.getFileExt(dokanpath), "dwl"))
                {
                    String dokanpath_tmp = KFileTools.parsePath(dokanpath);
                    if (!myWritelocks.ContainsKey(dokanpath_tmp) )
                    {
                        myWritelocks[dokanpath_tmp] = "";
                        DokanWritelog.kinfo("[DWG守卫] [" + DokanProcess.GetProcessName(processid) + "] 新增锁文件 " + dokanpath_tmp);
                    }
                }
            }
        }

        /// <summary>
        /// 守卫检测
        /// </summary>
        public static void RedoByOnDefendlogs()
        {
            // Each step has its own try so that an exception in the upload pass does not skip the
            // lock pass, and the reverse. Uploads run before the lock check.
            try
            {
                RedoByOnWritelogs();
            } catch (Exception ex)
            {
               KLogs.error(ex);
            }
            try
            {
                RedoByOnLocklogs();
            }
            catch (Exception ex)
            {
                KLogs.error(ex);
            }
        }

        /// <summary>
        /// Follows each .dwl file. Lock entries that are new (empty value) get the server drawing
        /// locked while the .dwl exists and is held open. Entries that are already locked get the
        /// drawing unlocked once the .dwl is gone or released. Finished entries are dropped.
        /// </summary>
        private static void RedoByOnLocklogs()
        {
            List<string> alldone = new List<string>();
            Dictionary<string, string> addlocks = new Dictionary<string, string>();
            // Changes are gathered in addlocks and alldone and applied after the loop, because
            // changing a Dictionary while a foreach walks it throws.
            foreach (var v in myWritelocks)
            {
                var dwlpath = v.Key;
                var dwgpath = v.Value;
                var localpath = DokanWritelog.parseFsName(DokanPath.ParseLocalFromDokan(dwlpath));
                if (dwgpath == null || dwgpath.Length == 0)
                {
                    // The .dwl still exists and is held open, so the drawing is taken to be in
                    // use. Its server path is built by swapping the .dwl for a .dwg with the same
                    // base name.
                    if (KFileTools.isFile(localpath) && KFileTools.isLocked(localpath, true))
                    {
                        string spacepath = DokanPath.ParseSpaceFromLocal(KFileTools.getParentPath(localpath) + "/" + KFileTools.getPureName(localpath) + ".dwg");
                        try
                        {
                            Spacenode outnode = null;
                            DokanFile.LockStatus lockstatus = DokanFile.GetLockStatus(spacepath, out outnode);
                            // If another user holds the lock, the tray message is shown and no
                            // lock is taken. The entry still moves to the locked state below, so
                            // the message is shown once.
                            if (lockstatus == DokanFile.LockStatus.Othrer)
                            {
                                string user = KabalaApis.getUidName(outnode.lockuser);
                                string time = KabalaSession.formatShowTime(outnode.locktime);
                                var format_error = commons.KLanguage.getValue("k.1032");
                                var info = string.Format(format_error, user, time);
                                Tray.ShowErrorInfo(KFileTools.getName(spacepath), user + "(" + time + ") 锁定中暂时无法编辑,待用户解锁后可保存.");
                            } else if (lockstatus != DokanFile.LockStatus.Self)
                            {
                                if (outnode != null)
                                {
                                    DokanFile.LockFile(spacepath, true);
                                }
                            }
                            // else 自己已经锁定
                        }
                        catch (Exception ex)
                        {
                            DokanWritelog.kerror(ex,"DWG守卫锁定失败", dwlpath);
                        }
                        DokanWritelog.kinfo("[DWG守卫] 锁定文件 " + dwlpath);
                        // The server path is recorded whether or not the lock call threw. The
                        // entry will then be unlocked through that path when the .dwl is released.
                        addlocks.Add(dwlpath, spacepath);
                    } else
                    {
                        // The .dwl was released or removed before any lock was taken, so there is
                        // nothing to undo.
                        alldone.Add(dwlpath);
                        DokanWritelog.kinfo("[DWG守卫] 图纸锁已释放 " + dwlpath);
                    }
                } else if (!KFileTools.isFile(localpath) || !KFileTools.isLocked(localpath, true))
                {
                    try
                    {
                        DokanFile.UnLockFile(dwgpath);
                        DokanWritelog.kinfo("[DWG守卫] 解锁文件 " + dwlpath);
                    }
                    catch (Exception ex)
                    {
                        DokanWritelog.kerror(ex, "DWG守卫解锁失败", dwlpath);
                    }
                    alldone.Add(dwlpath);
                }
            }
            //改变锁定路径
            foreach (var v in addlocks)
            {
                myWritelocks[v.Key] = v.Value;
            }
            addlocks.Clear();
            addlocks = null;
            foreach (var v in alldone)
            {
                myWritelocks.Remove(v);
            }
        }

        // 处理数据
        private static void RedoByOnWritelogs() 
        {
            List<string> alldone = new List<string>();
            try
            {
            foreach (var v in myWritelogs)
            {
                string dokannewpath = v.Key;
                string processInfo = v.Value;
                // The process id is the text before '#', e.g. "4321#acad" gives 4321.
                int processid = KStringTools.toInt(processInfo.Split(new char[] { '#' })[0]);
                string localpath = DokanPath.ParseLocalFromDokan(dokannewpath);
                string fileext = KFileTools.getFileExt(localpath);
                // While the editor still holds the file it may not be complete, so it is skipped
                // this pass.
                if (!KFileTools.isLocked(localpath, true))
                {
                    localpath = DokanWritelog.parseFsName( localpath);
                    string spacepath = DokanPath.ParseSpaceFromLocal(localpath);
                    // A non-empty result is a conflict copy. That file is uploaded instead, under
                    // its own name in the same server folder as the drawing.
                    string picture = DokanIO.GetConfirmFileAndClean(localpath, spacepath);
                    if (picture != null && picture.Length > 0)
                    {
                        localpath = picture;
                        spacepath = KFileTools.getParentPath(spacepath) + "/" + KFileTools.getName(picture);
                        DokanWritelog.kinfo("[DWG守卫]  处理文件冲突 "+ localpath);
                    }
                    DokanWritelog.AsyncUploadFromCacheWithCheckLock(processid, localpath, spacepath, true, DokanProcess.GetProcessName(processid));
                    alldone.Add(dokannewpath);
                    DokanWritelog.kinfo("[DWG守卫] [" + processInfo + "] 处理文件 " + dokannewpath);
                }
            }
            }
            finally
            {
            foreach (var v in alldone)
            {
                myWritelogs.Remove(v);
            }
            }
        }
    }
}
