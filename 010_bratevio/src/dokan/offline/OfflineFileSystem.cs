/*
 * Serves the mounted drive's file operations from a local cache folder while offline. Each dokan
 * path is mapped through DokanOffline.ParseDokanCachePath, and the work is done with ordinary file
 * and directory calls on that local path. A create, delete, rename or move is checked locally
 * first; only when it succeeds is the matching fsctrl callback called so the change is journaled.
 * Writes are journaled by the OfflineStream that OpenStream hands out, which carries the same
 * fsctrl. Paths that IsDriverRoot flags are refused with AccessDenied, or with a null stream.
 * Volume label and free space do not come from the cache, and locking, unlocking and security
 * changes return NotImplemented.
 */
using commons;
using DokanNet;
using kabala;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.AccessControl;
using FileAccess = System.IO.FileAccess;

namespace bratevio.dokan.offline
{
    public class OfflineFileSystem : KFileSystemInterface
    {
        /// <summary>
        /// Journal sink, shared with every OfflineStream this class opens. Its After* methods are
        /// reached only after the local change has been checked.
        /// </summary>
        private IFsctrl fsctrl;

        /// <summary>
        /// Writes one trace line to the rfslogs log in the form [cmd] [process name] [pid] [status]
        /// path, passing info on as extra arguments. It never changes a result.
        /// </summary>
        static void Record(string cmd, KContext context, string dokanpath, NtStatus status, params object[] info)
        {
            KGlobal.kinfo(KGlobal.rfslogs, "[" + cmd + "] ["+ DokanProcess.GetProcessName(context.processId) + "] [" + context.processId + "] ["+status+"] "+dokanpath, info);
        }

        private string workdir = "";

        public OfflineFileSystem(string workdir, IFsctrl fsctrl)
        {
            this.workdir = workdir;
            this.fsctrl = fsctrl;
        }

        public IFsctrl GetFsctrlInstance()
        {
            return this.fsctrl;
        }
        public NtStatus CreateDirectory(KContext context, string dokanpath)
        {
            NtStatus ret = NtStatus.Success;

            if (IsDriverRoot(dokanpath))
            {
                return NtStatus.AccessDenied;
            }

            // A false result from createDirs becomes AccessDenied, and nothing is journaled.
            if (!com.zalsalio.kabala.commons.KFileTools.createDirs(DokanOffline.ParseDokanCachePath(dokanpath)))
            {
                ret = NtStatus.AccessDenied;
            } else {
                // A throwing journal callback is only logged. The directory still reports Success
                // even if the change never reached the journal.
                try{
                    fsctrl.AfterCreateDriectory(context, dokanpath);
                } catch (Exception e) {
                    com.zalsalio.kabala.commons.KLogs.error(e, dokanpath);
                }
            }


            Record("CreateDirectory", context, dokanpath, ret);
            return ret;
        }

        /// <summary>
        /// Builds a comma-terminated list of each FileMode name for which HasFlag is true on the
        /// argument. It only feeds the OpenStream log line.
        /// </summary>
        private string toFileModel(System.IO.FileMode fileMode)
        {
            System.Text.StringBuilder builder = new System.Text.StringBuilder();
            foreach (System.Enum value in Enum.GetValues(typeof(System.IO.FileMode)))
            {
                if (fileMode.HasFlag(value))
                {
                    builder.Append(value.ToString()).Append(",");
                }
            }
            return builder.ToString();
        }
        /// <summary>
        /// Example: FileShare.ReadWrite (3) gives "None,Read,Write,ReadWrite,". HasFlag is true for
        /// None (0) with any value, and 3 contains 1, 2 and 3.
        /// </summary>
        private string toFileShare(System.IO.FileShare fileShare)
        {
            System.Text.StringBuilder builder = new System.Text.StringBuilder();
            foreach (System.Enum value in Enum.GetValues(typeof(System.IO.FileShare)))
            {
                if (fileShare.HasFlag(value))
                {
                    builder.Append(value.ToString()).Append(",");
                }
            }
            return builder.ToString();
        }
        private string toFileAccess(System.IO.FileAccess access)
        {
            System.Text.StringBuilder builder = new System.Text.StringBuilder();
            foreach (System.Enum value in Enum.GetValues(typeof(System.IO.FileAccess)))
            {
                if (access.HasFlag(value))
                {
                    builder.Append(value.ToString()).Append(",");
                }
            }
            return builder.ToString();
        }

        public Stream OpenStream(KContext context, string dokanpath, string dokancmd, FileMode mode, FileAccess access, FileShare share,FileOptions options, FileAttributes attributes)
        {
            // Root paths get no stream and no log line.
            if (IsDriverRoot(dokanpath))
            {
                return null;
            }

            // The status written here is fixed at Success and is logged before the open is
            // attempted.
            Record("OpenStream", context, dokanpath, NtStatus.Success, toFileModel(mode), toFileShare(share));
            string local = DokanOffline.ParseDokanCachePath(dokanpath);
            // The object initializer runs after the constructor, so fsctrl is assigned before any
            // Write can call AfterWriteFile. Mode, access, share and options go to the FileStream
            // base, which opens or creates the cache file with a 4096-byte buffer.
            return new OfflineStream(context.processId, dokanpath, local,mode,access,share, 4096, options) { fsctrl = fsctrl };
        }
        public NtStatus DeleteDirectory(KContext context, string dokanpath)
        {
            if (IsDriverRoot(dokanpath))
            {
                return NtStatus.AccessDenied;
            }
            NtStatus ret = NtStatus.Success;
            string cachePath = DokanOffline.ParseDokanCachePath(dokanpath);
            // The swap info is read before the delete, while the cache path still exists, and is
            // handed to AfterDelete afterwards.
            kabala.sdk.bean.Spacenode snode = DokanIO.GetLocalSwapInfo(cachePath);
            // Success is judged by checking the path afterwards, not by a return value. If a
            // directory is still there, the call reports AccessDenied and nothing is journaled.
            DokanIO.DeleteFileToRecycled(context.processId, cachePath);
            if (com.zalsalio.kabala.commons.KFileTools.isDir(cachePath))
            {
                ret = NtStatus.AccessDenied;
            }
            Record("DeleteDirectory", context, dokanpath, ret);
            if (ret != NtStatus.Success)
            {
                return ret;
            }

            // The journal entry is written only when the local delete succeeded.
            fsctrl.AfterDelete(context, dokanpath, false,snode);

            return NtStatus.Success;
        }
        public NtStatus DeleteFile(KContext context, string dokanpath)
        {
            if (IsDriverRoot(dokanpath))
            {
                return NtStatus.AccessDenied;
            }
            NtStatus ret = NtStatus.Success;
            string cachePath = DokanOffline.ParseDokanCachePath(dokanpath);
            kabala.sdk.bean.Spacenode snode = DokanIO.GetLocalSwapInfo(cachePath);
            // Same check as DeleteDirectory, but using isFile; AfterDelete is then told isfile is
            // true.
            DokanIO.DeleteFileToRecycled(context.processId, cachePath);
            if (com.zalsalio.kabala.commons.KFileTools.isFile(cachePath))
            {
                ret = NtStatus.AccessDenied;
            }
            Record("DeleteFile", context, dokanpath, ret);
            if (ret != NtStatus.Success)
            {
                return ret;
            }

            fsctrl.AfterDelete(context, dokanpath, true, snode);

            return NtStatus.Success;
        }
        public IList<KFileInformation> FindFiles(KContext context, string dokanpath)
        {
            IList<KFileInformation> lstF = new List<KFileInformation>();

            // The first element of each row returned by getDirList is used as the entry name.
            string[][] cachelist = com.zalsalio.kabala.commons.KFileTools.getDirList(DokanOffline.ParseDokanCachePath(dokanpath), true, true);

            // The listing counts as the drive root when getParentPath gives an empty string. Only
            // at the root are the two internal entries below hidden.
            bool isrootDir = com.zalsalio.kabala.commons.KFileTools.getParentPath(dokanpath).Length == 0 ? true : false;

            // A null or empty listing yields an empty list, not null.
            if (cachelist != null && cachelist.Length > 0)
            {
                for (int i = 0; i < cachelist.Length; i++)
                {
                    //跳过内部文件夹
                    if (isrootDir && (com.zalsalio.kabala.commons.KStringTools.eq(cachelist[i][0],".recycled") || com.zalsalio.kabala.commons.KStringTools.eq(cachelist[i][0], "Short")))
                    {
                        continue;
                    }
                    // Each entry is re-read through GetFileInformation using the dokan path joined
                    // with a backslash, so its size, attributes and times come from the cache
                    // copy.
                    KFileInformation f = this.GetFileInformation(dokanpath + "\\" + cachelist[i][0]);
                    lstF.Add(f);
                }
            }
            return lstF;

        }
        public KFileInformation GetFileInformation(string dokanpath)
        {
            // Files are checked first. If no file exists at the cache path, the path is tried as a
            // directory. Name always comes from the dokan path, not the cache path.
            FileInfo file = new FileInfo(DokanOffline.ParseDokanCachePath(dokanpath));
            if (file.Exists)
            {
                return new KFileInformation()
                {
                    Name = com.zalsalio.kabala.commons.KFileTools.getName(dokanpath),
                    Length = file.Length,
                    Attributes = file.Attributes,
                    LastAccessTime = file.LastAccessTime,
                    LastWriteTime = file.LastWriteTime,
                    CreationTime = file.CreationTime,
                    isfile = true
                };
            }
            else
            {
                DirectoryInfo dir = new DirectoryInfo(DokanOffline.ParseDokanCachePath(dokanpath));
                if (dir.Exists)
                {
                    // Directories report Length 0 and isfile false.
                    return new KFileInformation()
                    {
                        Name = com.zalsalio.kabala.commons.KFileTools.getName(dokanpath),
                        Length = 0,
                        Attributes = dir.Attributes,
                        LastAccessTime = dir.LastAccessTime,
                        LastWriteTime = dir.LastWriteTime,
                        CreationTime = dir.CreationTime,
                        isfile = false
                    };
                }
                // A path that is neither a file nor a directory gives the caller null.
                return null;
            }
        }
        public void GetVolumeLabel(out string volumeLabel)
        {
            // The label is the localized drive name with a fixed suffix appended.
            volumeLabel = KLanguage.getValue("k.drivername") + "(离线)";
        }
        public void GetDiskFreeSpace(out long freeBytesAvailable, out long totalBytes, out long totalFreeBytes)
        {
            // These are fixed figures, not read from any disk: 768 GiB, 1024 GiB and 256 GiB. The
            // first three factors multiply in int (768*1024*1024 = 805,306,368, below
            // int.MaxValue). Only the final 1024L moves the product to long, so nothing overflows.
            freeBytesAvailable = 768 * 1024 * 1024 * 1024L;
            totalBytes = 1024 * 1024 * 1024 * 1024L;
            totalFreeBytes = 256 * 1024 * 1024 * 1024L;
        }
        /// <summary>
        /// The context is ignored; the result depends only on the path.
        /// </summary>
        public KFileInformation GetFileInformation(KContext context, string dokanpath)
        {
            return this.GetFileInformation(dokanpath);
        }
        public void info(string info)
        {
            // Goes to the logger named offline, which is separate from the rfslogs target that
            // Record uses.
            commons.KLogger.getLogger("offline").kinfo(info);
        }
        public NtStatus LockFile(KContext context, string dokanpath)
        {
            return DokanResult.NotImplemented;
        }
        public NtStatus MoveOrRename(KContext context, string dokanpath, string dokannewpath, bool movereplace)
        {
            if (IsDriverRoot(dokanpath))
            {
                return NtStatus.AccessDenied;
            }

            // Both paths are mapped to the cache up front. Later checks on file or directory look
            // only at the old path.
            string cachePath = DokanOffline.ParseDokanCachePath(dokanpath);
            string cacheNewPath = DokanOffline.ParseDokanCachePath(dokannewpath);

            string parent = com.zalsalio.kabala.commons.KFileTools.getParentPath(dokanpath);
            string parentnew = com.zalsalio.kabala.commons.KFileTools.getParentPath(dokannewpath);
            
            // Only Explorer's file operations go through DokanIO.MoveLocalFile. Other processes,
            // and every directory, use the KFileTools calls directly.
            bool isWinExplorerProcess = DokanProcess.IsWindowsExplorer(context.processId);

            // Equal parent paths mean a rename in place. Otherwise the call is a move, which
            // passes only when both paths share their first folder.
            if (com.zalsalio.kabala.commons.KStringTools.eq(parent, parentnew))
            {
                //修改名字
                if (com.zalsalio.kabala.commons.KFileTools.isFile(cachePath))
                {
                    // For Explorer the file goes through DokanIO.MoveLocalFile, and success is
                    // judged by checking the files afterwards: the old one must be gone (unless the
                    // name changes only in letter case, which a case-insensitive disk still finds)
                    // and the new one must exist. A failed check falls through to Error without a
                    // journal entry.
                    if (isWinExplorerProcess)
                    {
                        DokanIO.MoveLocalFile(context.processId, cachePath, cacheNewPath);
                        if ((!com.zalsalio.kabala.commons.KFileTools.isFile(cachePath) || string.Equals(cachePath, cacheNewPath, StringComparison.OrdinalIgnoreCase)) && com.zalsalio.kabala.commons.KFileTools.isFile(cacheNewPath))
                        {
                            fsctrl.AfterRename(context, dokanpath, dokannewpath, true);
                            return NtStatus.Success;
                        }

                    } else if (com.zalsalio.kabala.commons.KFileTools.renameFile(cachePath, com.zalsalio.kabala.commons.KFileTools.getName(cacheNewPath)))
                    {
                        fsctrl.AfterRename(context, dokanpath, dokannewpath, true);
                        return NtStatus.Success;
                    }

                }
                else
                if (com.zalsalio.kabala.commons.KFileTools.isDir(cachePath) && com.zalsalio.kabala.commons.KFileTools.renameDir(cachePath, com.zalsalio.kabala.commons.KFileTools.getName(cacheNewPath)))
                {
                    fsctrl.AfterRename(context, dokanpath, dokannewpath, false);
                    return NtStatus.Success;
                }
            }
            else
            {
                // GetFirstFolder compares the top-level segment. Example: /a/x to /a/y/x passes,
                // but /a/x to /b/x is refused with AccessDenied before anything is touched.
                if (!com.zalsalio.kabala.commons.KStringTools.eq(this.GetFirstFolder(dokanpath), this.GetFirstFolder(dokannewpath)))
                {
                    //不允许改变盘
                    return NtStatus.AccessDenied;
                }

                //移动
                if (com.zalsalio.kabala.commons.KFileTools.isFile(cachePath))
                {
                    if (isWinExplorerProcess)
                    {
                        DokanIO.MoveLocalFile(context.processId, cachePath, cacheNewPath);
                        // Unlike the rename case, a move needs the old file gone and the new one
                        // present, with no exception for a case-only change.
                        if (!com.zalsalio.kabala.commons.KFileTools.isFile(cachePath) && com.zalsalio.kabala.commons.KFileTools.isFile(cacheNewPath))
                        {
                            
                            fsctrl.AfterMove(context, dokanpath, dokannewpath, true);
                            return NtStatus.Success;
                        }

                    } else if (com.zalsalio.kabala.commons.KFileTools.moveFile(cachePath, cacheNewPath))
                    {
                        fsctrl.AfterMove(context, dokanpath, dokannewpath, true);
                        return NtStatus.Success;
                    }

                } else
                if (com.zalsalio.kabala.commons.KFileTools.isDir(cachePath) && com.zalsalio.kabala.commons.KFileTools.moveDir(cachePath, cacheNewPath))
                {
                    fsctrl.AfterMove(context, dokanpath, dokannewpath, false);
                    return NtStatus.Success;
                }
            }

            // Every failed branch ends here with no journal entry and no Record line. That
            // includes a source that is neither a file nor a directory.
            return NtStatus.Error;
        }
        public NtStatus UnlockFile(KContext context, string dokanpath)
        {
            return DokanResult.NotImplemented;
        }

        public FileSystemSecurity GetAttributes(KContext context, string dokanpath)
        {

            string cachePath = DokanOffline.ParseDokanCachePath(dokanpath);
            // Directories are checked before files. A path that is neither returns null instead of
            // a security object.
            if (com.zalsalio.kabala.commons.KFileTools.isDir(cachePath))
            {
                // The ACL is read from the cache entry itself, so the drive shows the local
                // folder's or file's permissions.
                return System.IO.Directory.GetAccessControl(cachePath);
            }
            else
            if (com.zalsalio.kabala.commons.KFileTools.isFile(cachePath))
            {
                return System.IO.File.GetAccessControl(cachePath);
            }

            return null;
        }
        public NtStatus SetFileSecurity(KContext context, string dokanpath, FileSystemSecurity security, AccessControlSections sections)
        {
            return DokanResult.NotImplemented;
        }
        public NtStatus SetFileAttributes(KContext context, string dokanpath, FileAttributes attr)
        {
            Record("SetFileAttributes", context, dokanpath, NtStatus.Success,attr.ToString());
            try {
                string cachePath = DokanOffline.ParseDokanCachePath(dokanpath);
                // Only existing files are changed. A directory, a missing path or any logged
                // exception falls through to NotImplemented.
                if (com.zalsalio.kabala.commons.KFileTools.isFile(cachePath))
                {
                    System.IO.File.SetAttributes(cachePath, attr);

                    return NtStatus.Success;
                }
            }
            catch (Exception e )
            {
                com.zalsalio.kabala.commons.KLogs.error(e);
            }

            return DokanResult.NotImplemented;
        }
        public NtStatus SetFileTime(KContext context, string dokanpath, DateTime? ctime, DateTime? atime, DateTime? mtime)
        {
            try {
                string cachePath = DokanOffline.ParseDokanCachePath(dokanpath);
                // Each time is applied only when it is supplied, in creation, access, write order.
                // An exception at any step skips the remaining ones, and those already set stay
                // applied.
                if (ctime != null)
                {
                    System.IO.File.SetCreationTime(cachePath, (DateTime)ctime);
                }
                if (atime != null)
                {
                    System.IO.File.SetLastAccessTime(cachePath, (DateTime)atime);
                }
                if (mtime != null)
                {
                    System.IO.File.SetLastWriteTime(cachePath, (DateTime)mtime);
                }
                Record("SetFileAttributes", context, dokanpath, NtStatus.Success);
                return NtStatus.Success;
            } catch (Exception e) {
                // The exception message is logged as extra info, and the caller sees
                // NotImplemented rather than an error status.
                Record("SetFileAttributes", context, dokanpath, DokanResult.NotImplemented,e.Message);
                com.zalsalio.kabala.commons.KLogs.error(e);
            }
            return DokanResult.NotImplemented;
        }




        private bool IsDriverRoot(string path)
        {
            // A path that is null or at most one character after parseDriverPath, or whose parent
            // path is, counts as root. CreateDirectory, OpenStream, both deletes and MoveOrRename
            // (which checks only its source) refuse such paths.
            path = com.zalsalio.kabala.commons.KFileTools.parseDriverPath(path);
            if (path == null || path.Length <= 1)
            {
                return true; 
            }
            path = com.zalsalio.kabala.commons.KFileTools.getParentPath(path);
            if (path == null || path.Length <= 1)
            {
                return true;
            }
            return false;
        }


        //获取截至第一个/的字段, 假设传入的正确格式/test1/.CBCache/test2  - > 只返回前面的部分test1
        public string GetFirstFolder(string path)
        {
            // parseDriverPath runs first, so the slash handling below applies to its output; one
            // leading slash is then removed.
            path = com.zalsalio.kabala.commons.KFileTools.parseDriverPath(path);
            if (path.StartsWith("/"))
            {
                path = path.Substring(1);
            }
            string f = path;
            // IndexOf > 0 keeps the text before the first remaining slash, for example /a/b gives
            // a. With no slash the whole string is kept, so /a gives a.
            if (path.IndexOf("/")>0)
            {
                f = path.Substring(0,path.IndexOf("/"));
            }
            return f;
        }

    }


}
