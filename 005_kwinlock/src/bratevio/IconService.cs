using System;
using com.zalsalio.kabala.commons;
using kabala.sdk.bean;
using bratevio.dokan;
using bratevio.filesync;

namespace bratevio
{
    /// <summary>
    /// Remoting contract for the background service; the add-in obtains a proxy to it by type, so
    /// the type and method signatures must stay aligned with the service.
    /// bratevio.exe serves it (iconServiceUploaded, ...Conflict, ...Lock, ...Waiting): uploaded,
    /// waiting and conflict come from the sync folders' status (FileSyncStatus), locked from the
    /// drive's lock state (DokanFile); other paths are never marked.
    /// </summary>
    public class IconService : System.MarshalByRefObject
    {
        public void kcloud(string path)
        {
        }

        public bool uploaded(string path)
        {
            return FileStatus.uploaded.ToString().Equals(syncStatus(path));
        }

        public bool conflict(string path)
        {
            return FileStatus.conflict.ToString().Equals(syncStatus(path));
        }

        public bool isLocked(string path)
        {
            if (!DokanPath.InDokanVirtual(path))
            {
                return false;
            }
            Spacenode node;
            return DokanFile.GetLockStatus(DokanPath.ParseSpaceFromVirtual(path), out node) != DokanFile.LockStatus.None;
        }

        public bool waitupload(string path)
        {
            return FileStatus.waitupload.ToString().Equals(syncStatus(path));
        }

        public bool uploading(string path)
        {
            return FileStatus.uploading.ToString().Equals(syncStatus(path));
        }

        /// <summary>
        /// The status of a file, or of the files under a folder, in a sync folder; null for a path
        /// outside the sync folders.
        /// </summary>
        private static string syncStatus(string path)
        {
            if (FileSync.GetSyncObjectIdFromLocalPath(path).Length == 0)
            {
                return null;
            }
            path = KStringTools.ParsePath(path);
            return KFileTools.isDir(path) ? FileSyncStatus.findDirStatus(path) : FileSyncStatus.getFileStatus(path);
        }
    }
}
