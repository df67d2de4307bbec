using System;
using System.Collections.Generic;
using System.IO;
using System.Security.AccessControl;
using com.zalsalio.kabala.commons;
using commons;
using DokanNet;
using kabala.sdk;
using kabala.sdk.bean;

namespace bratevio.dokan
{
    /// <summary>
    /// The online store behind the drive. A drive path (\space\dir\file) is a file of the local
    /// cache (DokanPath.ParseLocalFromDokan) and a node on the server (ParseSpaceFromDokan).
    /// Listings are the server's children merged with the cache (DokanFile); an open makes sure
    /// the cache holds the file (KabalaSystemUI.DoReadyFile, which downloads it) and opens the
    /// cache file (DokanNetStream); folders made, deletes, renames and moves are done on the cache
    /// and on the server by DokanCtrl's handlers. Every change goes to the process's write log
    /// (DokanWritelog), which uploads what the process wrote.
    /// </summary>
    public class RemoteFileSystem : KFileSystemInterface
    {
        private IFsctrl fsctrl;

        public RemoteFileSystem(IFsctrl fsctrl)
        {
            this.fsctrl = fsctrl;
        }

        static void Record(string cmd, KContext context, string dokanpath, NtStatus status, params object[] info)
        {
            KGlobal.kinfo(KGlobal.rfslogs, "[" + cmd + "] [" + DokanProcess.GetProcessName(context.processId) + "] [" + context.processId + "] [" + status + "] " + dokanpath, info);
        }

        private static bool IsRoot(string dokanpath)
        {
            return KFileTools.parseDriverPath(dokanpath).Length <= 1;
        }

        public NtStatus CreateDirectory(KContext context, string dokanpath)
        {
            NtStatus ret = DokanCtrl.DokanCreateDirectory(context.processId, dokanpath);
            if (ret == NtStatus.Success)
            {
                KFileTools.createDirs(DokanPath.ParseLocalFromDokan(dokanpath));
                fsctrl.AfterCreateDriectory(context, dokanpath);
                DokanWritelog.AppendWriteLog(context.processId, DokanWritelog.WriteType.CreateDirectory, dokanpath, null);
            }
            Record("CreateDirectory", context, dokanpath, ret);
            return ret;
        }

        /// <summary>
        /// An open of a server file from CreateFile goes through the open-time logic first
        /// (KabalaSystemUI.DoReadyFile: download, conflict and lock checks); the cache file is
        /// then made read-only when the user may not change the file. A write open is refused
        /// (DokanIOException) for a file locked by another user, and for a read-only one (made so
        /// here, by a guard, or by the user through SetFileAttributes). A file the cache did not have yet is a new file in the write log.
        /// </summary>
        public Stream OpenStream(KContext context, string dokanpath, string dokancmd, FileMode mode, System.IO.FileAccess access, FileShare share, FileOptions options, FileAttributes attributes)
        {
            int pid = context.processId;
            string localpath = DokanPath.ParseLocalFromDokan(dokanpath);
            string spacepath = DokanPath.ParseSpaceFromDokan(dokanpath);
            string streamid = DokanNetStream.NewStreamId();
            bool write = access != System.IO.FileAccess.Read;
            if (DokanProcess.IsForbidReadFile(pid))
            {
                throw new DokanIOException(NtStatus.AccessDenied, "禁止读取的进程 " + dokanpath);
            }
            DokanNetStreamHelper.BeforeReadStreamClean(pid, streamid, spacepath, localpath);
            if ("CreateFile".Equals(dokancmd) && DokanFile.GetSpaceNode(spacepath) != null)
            {
                Spacenode node;
                if (write && DokanFile.GetLockStatus(spacepath, true, out node) == DokanFile.LockStatus.Othrer)
                {
                    Record("OpenStream", context, dokanpath, NtStatus.SharingViolation, "locked by " + node.lockuser);
                    throw new DokanIOException(NtStatus.SharingViolation, "文件被其他用户锁定 " + dokanpath);
                }
                if (!KFileTools.isFile(localpath) && DokanProcess.IsForbidReadServerFile(pid))
                {
                    throw new DokanIOException(NtStatus.AccessDenied, "禁止读取云端文件的进程 " + dokanpath);
                }
                bool writeable, lockable;
                if (!KabalaSystemUI.DoReadyFile(streamid, spacepath, localpath, out writeable, out lockable))
                {
                    Record("OpenStream", context, dokanpath, NtStatus.AccessDenied, "DoReadyFile");
                    throw new DokanIOException(NtStatus.AccessDenied, "文件未就绪 " + dokanpath);
                }
                if (!writeable)
                {
                    KFileTools.setFileOnlyRead(localpath, true);
                }
                if (lockable)
                {
                    DokanWritelog.SetWriteLogLocked(pid, spacepath);
                }
            }
            if (write && KFileTools.isReadonly(localpath))
            {
                Record("OpenStream", context, dokanpath, NtStatus.AccessDenied, "readonly");
                throw new DokanIOException(NtStatus.AccessDenied, "只读文件 " + dokanpath);
            }
            bool isnew = !KFileTools.isFile(localpath);
            if (isnew)
            {
                KFileTools.createDirs(KFileTools.getParentPath(localpath));
            }
            DokanNetStream stream = new DokanNetStream(pid, streamid, dokanpath, spacepath, localpath, mode, access, share, options);
            if (isnew)
            {
                DokanWritelog.AppendWriteLog(pid, DokanWritelog.WriteType.CreateFile, dokanpath, null);
            }
            Record("OpenStream", context, dokanpath, NtStatus.Success, streamid, dokancmd, mode, access);
            return stream;
        }

        public NtStatus DeleteDirectory(KContext context, string dokanpath)
        {
            Spacenode snode = DokanIO.GetLocalSwapInfo(DokanPath.ParseLocalFromDokan(dokanpath));
            NtStatus ret = DokanCtrl.DokanDeleteDirectory(context.processId, dokanpath);
            if (ret == NtStatus.Success)
            {
                fsctrl.AfterDelete(context, dokanpath, false, snode);
                DokanWritelog.AppendWriteLog(context.processId, DokanWritelog.WriteType.DeleteDirectory, dokanpath, null);
            }
            Record("DeleteDirectory", context, dokanpath, ret);
            return ret;
        }

        public NtStatus DeleteFile(KContext context, string dokanpath)
        {
            Spacenode snode = DokanIO.GetLocalSwapInfo(DokanPath.ParseLocalFromDokan(dokanpath));
            NtStatus ret = DokanCtrl.DokanDeleteFile(context.processId, dokanpath);
            if (ret == NtStatus.Success)
            {
                fsctrl.AfterDelete(context, dokanpath, true, snode);
                DokanWritelog.AppendWriteLog(context.processId, DokanWritelog.WriteType.DeleteFile, dokanpath, null);
            }
            Record("DeleteFile", context, dokanpath, ret);
            return ret;
        }

        /// <summary>The root lists the spaces; a folder lists its server children with the cache's (DokanFile.ListChildren).</summary>
        public IList<KFileInformation> FindFiles(KContext context, string dokanpath)
        {
            if (IsRoot(dokanpath))
            {
                IList<KFileInformation> spaces = new List<KFileInformation>();
                foreach (SessionSpace space in KabalaSession.listspaces())
                {
                    KFileInformation f = GetFileInformation(context, "\\" + space.spacename);
                    if (f != null)
                    {
                        spaces.Add(f);
                    }
                }
                return spaces;
            }
            return DokanFile.ListChildren(context.processId, DokanPath.ParseSpaceFromDokan(dokanpath), dokanpath);
        }

        /// <summary>The cache's file or folder when it has one, else the server's node; null when neither is there.</summary>
        public KFileInformation GetFileInformation(KContext context, string dokanpath)
        {
            string localpath = DokanPath.ParseLocalFromDokan(dokanpath);
            KFileInformation f = DokanFile.GetFileInfoFromLocal(localpath);
            if (f == null)
            {
                Spacenode node = DokanFile.GetSpaceNode(DokanPath.ParseSpaceFromDokan(dokanpath));
                if (node != null)
                {
                    f = DokanFile.GetFileInfoFromNode(node);
                }
            }
            if (f != null)
            {
                f.Name = KFileTools.getName(dokanpath);
            }
            return f;
        }

        public void GetVolumeLabel(out string volumeLabel)
        {
            volumeLabel = KLanguage.getValue("k.drivername");
        }

        public void GetDiskFreeSpace(out long freeBytesAvailable, out long totalBytes, out long totalFreeBytes)
        {
            freeBytesAvailable = 768 * 1024 * 1024 * 1024L;
            totalBytes = 1024 * 1024 * 1024 * 1024L;
            totalFreeBytes = 256 * 1024 * 1024 * 1024L;
        }

        /// <summary>In the same folder a rename (DokanCtrl.DokanRename), else a move (DokanCtrl.DokanMove).</summary>
        public NtStatus MoveOrRename(KContext context, string dokanpath, string dokannewpath, bool replace)
        {
            bool rename = KStringTools.eq(KFileTools.getParentPath(KFileTools.parseDriverPath(dokanpath)), KFileTools.getParentPath(KFileTools.parseDriverPath(dokannewpath)));
            NtStatus ret = rename ? DokanCtrl.DokanRename(context.processId, dokanpath, dokannewpath) : DokanCtrl.DokanMove(context.processId, dokanpath, dokannewpath);
            if (ret == NtStatus.Success)
            {
                if (rename)
                {
                    fsctrl.AfterRename(context, dokanpath, dokannewpath, !context.IsDirectory);
                }
                else
                {
                    fsctrl.AfterMove(context, dokanpath, dokannewpath, !context.IsDirectory);
                }
                DokanWritelog.AppendWriteLog(context.processId, rename ? DokanWritelog.WriteType.Rename : DokanWritelog.WriteType.Move, dokanpath, dokannewpath);
            }
            Record(rename ? "Rename" : "Move", context, dokanpath, ret, dokannewpath, replace);
            return ret;
        }

        public NtStatus SetFileAttributes(KContext context, string dokanpath, FileAttributes attr)
        {
            string localpath = DokanPath.ParseLocalFromDokan(dokanpath);
            if (!KFileTools.isFile(localpath))
            {
                return DokanResult.Success;
            }
            File.SetAttributes(localpath, attr);
            Record("SetFileAttributes", context, dokanpath, NtStatus.Success, attr);
            return DokanResult.Success;
        }

        public NtStatus SetFileTime(KContext context, string dokanpath, DateTime? ctime, DateTime? atime, DateTime? mtime)
        {
            string localpath = DokanPath.ParseLocalFromDokan(dokanpath);
            if (!KFileTools.isFile(localpath))
            {
                return DokanResult.Success;
            }
            if (ctime.HasValue)
            {
                File.SetCreationTime(localpath, ctime.Value);
            }
            if (atime.HasValue)
            {
                File.SetLastAccessTime(localpath, atime.Value);
            }
            if (mtime.HasValue)
            {
                File.SetLastWriteTime(localpath, mtime.Value);
            }
            return DokanResult.Success;
        }

        /// <summary>The server keeps no security descriptors: not implemented, as on the other stores.</summary>
        public NtStatus SetFileSecurity(KContext context, string dokanpath, FileSystemSecurity security, AccessControlSections sections)
        {
            return DokanResult.NotImplemented;
        }
    }
}
