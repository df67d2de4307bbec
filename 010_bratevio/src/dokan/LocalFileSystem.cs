/*
 * Maps a virtual drive onto a real folder named temp at the root of the drive that holds the
 * executable. Every handler first turns the drive-relative path into a real path with ParsePath,
 * then does the work with the shared file tools or System.IO and reports success. Directory
 * listings call GetFileInformation once for each child, so listing and single-entry lookups report
 * entries the same way. Locking, unlocking and security changes return success without touching
 * disk, while volume label and disk space are fixed values.
 */
using DokanNet;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.AccessControl;
using FileAccess = System.IO.FileAccess;

namespace bratevio.dokan {
    class LocalFileSystem : KFileSystemInterface {
        
        

        /// <summary>
        /// Takes the drive letter and colon from the executable's parent path and puts the temp
        /// folder in front of the drive path, so with the executable under D:\app the path \a\b.txt
        /// becomes D:/temp\a\b.txt before normalisation.
        /// </summary>
        private string ParsePath(string path){
            return com.zalsalio.kabala.commons.KFileTools.parsePath(com.zalsalio.kabala.commons.KCommonTools.getExeParentPath().Substring(0, 2) + "/temp" + path);
        }

        public DokanNet.NtStatus CreateDirectory(KContext context, string driverPath)
        {
            com.zalsalio.kabala.commons.KFileTools.createDirs(ParsePath(driverPath));
            return DokanResult.Success;
        }

        /// <summary>
        /// Mode, access, share and options go straight to FileStream with a 4096-byte buffer; the
        /// stream that comes back belongs to the caller, who must dispose it to release the real
        /// file.
        /// </summary>
        public Stream OpenStream(KContext context, string driverPath, string dokancmd, FileMode mode, FileAccess access, FileShare share, FileOptions options, FileAttributes attributes)
        {
            return new FileStream(ParsePath(driverPath), mode, access,share,4096,options);
        }

        public NtStatus DeleteDirectory(KContext context, string driverPath)
        {
            com.zalsalio.kabala.commons.KFileTools.deleteDir(ParsePath(driverPath));
            return DokanResult.Success;
        }

        public NtStatus DeleteFile(KContext context, string driverPath)
        {
            com.zalsalio.kabala.commons.KFileTools.deleteFile(ParsePath(driverPath));
            return DokanResult.Success;
        }

        public IList<KFileInformation> FindFiles(KContext context, string driverPath)
        {
            IList<KFileInformation> files = new List<KFileInformation>();
            // Each row of the listing holds the child's name in its first column, and that name is
            // joined to the drive path, not the real path, because GetFileInformation does its own
            // translation.
            var list = com.zalsalio.kabala.commons.KFileTools.getDirList(ParsePath(driverPath),true,true);
            if (list != null && list.Length > 0){
                for(int i = 0; i < list.Length; i ++){
                    KFileInformation entry = GetFileInformation(driverPath+"\\"+list[i][0]);
                    if((entry.Attributes & FileAttributes.Hidden) != FileAttributes.Hidden){
                        files.Add(entry);
                    }
                }
            }
            return files;
        }

        /// <summary>
        /// Looks for a file first and then a directory; the path is drive-relative, and null comes
        /// back when neither exists. Attributes come out as only Normal or Directory, whatever the
        /// real entry carries.
        /// </summary>
        public KFileInformation GetFileInformation(string path)
        {
            FileInfo finfo = new FileInfo(ParsePath(path));
            if (finfo.Exists)
            {
                return new KFileInformation()
                {
                    Name = com.zalsalio.kabala.commons.KFileTools.getName(path),
                    Length = finfo.Length,
                    Attributes = FileAttributes.Normal,
                    LastAccessTime = finfo.LastAccessTime,
                    LastWriteTime = finfo.LastWriteTime,
                    CreationTime = finfo.CreationTime,
                    isfile = true,
                };
            }
            DirectoryInfo dinfo = new DirectoryInfo(ParsePath(path));
            if (dinfo.Exists)
            {
                return new KFileInformation()
                {
                    Name = com.zalsalio.kabala.commons.KFileTools.getName(path),
                    Length = 0,
                    Attributes = FileAttributes.Directory,
                    LastAccessTime = dinfo.LastAccessTime,
                    LastWriteTime = dinfo.LastWriteTime,
                    CreationTime = dinfo.CreationTime,
                    isfile = false,
                };
            }
            return null;            
        }

        public void GetVolumeLabel(out string volumeLabel)
        {
            volumeLabel = "开始云盘";
        }
        public void GetDiskFreeSpace(out long freeBytesAvailable, out long totalBytes, out long totalFreeBytes)
        {
            

            // The .0 makes the product a double, since 1024*1024*1024*1024 would overflow int;
            // this gives 768 GiB (824633720832 bytes).
            freeBytesAvailable = (long)(768 * 1024 * 1024 * 1024.0);
            // 1 TiB, that is 1099511627776 bytes.
            totalBytes = (long)(1024 * 1024 * 1024 * 1024.0);
            // A quarter of 1 TiB, that is 256 GiB (274877906944 bytes).
            totalFreeBytes = (long)(1024 * 1024 * 1024 * 1024.0/4);
        }
        public KFileInformation GetFileInformation(KContext context, string driverPath)
        {
            return GetFileInformation(driverPath);
        }

        public void info(string info)
        {
            // Writes the message to the logger named driver.
            commons.KLogger.getLogger("driver").kinfo(info);
        }

        public void init()
        {
            
        }

        public NtStatus LockFile(KContext context, string driverPath)
        {
            return DokanResult.Success;
        }

        public NtStatus MoveOrRename(KContext context, string driverPath, string newpath, bool movereplace)
        {
            string oldPPath = com.zalsalio.kabala.commons.KFileTools.getParentPath(ParsePath(driverPath)),
                newPPath = com.zalsalio.kabala.commons.KFileTools.getParentPath(ParsePath(newpath));
            // When the parents match, ignoring case under the current culture, only the last
            // segment changes, so a rename with just the new name is enough. Otherwise the entry
            // is moved to the fully translated new path.
            if (oldPPath.Equals(newPPath, StringComparison.CurrentCultureIgnoreCase))
            {
                // Anything that is not a file is handled as a directory here.
                if (com.zalsalio.kabala.commons.KFileTools.isFile(ParsePath(driverPath)))
                {
                    com.zalsalio.kabala.commons.KFileTools.renameFile(ParsePath(driverPath), com.zalsalio.kabala.commons.KFileTools.getName(newpath));
                    return DokanResult.Success;
                }
                else
                {
                    com.zalsalio.kabala.commons.KFileTools.renameDir(ParsePath(driverPath), com.zalsalio.kabala.commons.KFileTools.getName(newpath));
                    return DokanResult.Success;
                }
            }
            else
            {
                if (com.zalsalio.kabala.commons.KFileTools.isFile(ParsePath(driverPath)))
                {
                    com.zalsalio.kabala.commons.KFileTools.moveFile(ParsePath(driverPath), ParsePath(newpath));
                    return DokanResult.Success;
                }
                else
                {
                    com.zalsalio.kabala.commons.KFileTools.moveDir(ParsePath(driverPath), ParsePath(newpath));
                    return DokanResult.Success;
                }
            }
        }

        public NtStatus UnlockFile(KContext context, string driverPath)
        {
            return DokanResult.Success;
        }

        /// <summary>
        /// Returns the access control of the real directory or file, or null when the translated
        /// path is neither.
        /// </summary>
        public FileSystemSecurity GetAttributes(KContext context, string dokanpath)
        {
            string fpath = ParsePath(dokanpath);
            if(com.zalsalio.kabala.commons.KFileTools.isDir(fpath)){
                return Directory.GetAccessControl(fpath);
            }else if(com.zalsalio.kabala.commons.KFileTools.isFile(fpath)){
                return File.GetAccessControl(fpath);
            }
            return null;
        }

        public NtStatus SetFileSecurity(KContext context, string dokanpath, FileSystemSecurity security, AccessControlSections sections)
        {
            return DokanResult.Success;
        }

        public NtStatus SetFileAttributes(KContext context, string dokanpath, FileAttributes attr)
        {
            // Sets the attributes on the real file or directory exactly as the caller gave them.
            File.SetAttributes(ParsePath(dokanpath), attr);            
            return DokanResult.Success;
        }

        public NtStatus SetFileTime(KContext context, string dokanpath, DateTime? ctime, DateTime? atime, DateTime? mtime)
        {
            var path = ParsePath(dokanpath);
            // Only the times the caller supplied are changed; a null time leaves that stamp as it
            // is.
            if (ctime.HasValue){
                File.SetCreationTime(path, ctime.Value);
            }
            if (atime.HasValue){
                File.SetLastAccessTime(path, atime.Value);
            }
            if (mtime.HasValue){
                File.SetLastWriteTime(path, mtime.Value);
            }
            return DokanResult.Success;
        }
    }
}
