using com.zalsalio.kabala.commons;

namespace bratevio.filesync
{
    /// <summary>
    /// What a sync folder's FileWatcher sees, turned into jobs (FileJob.addJob, ahead of the
    /// compare's jobs): a new folder is made in the cloud, a new or changed file uploaded (two-way
    /// folders with the two-way checks, upload-only folders without), a rename done in the cloud.
    /// Ignored paths (FileSyncCompareTask.isIgnorePath) give no job.
    /// </summary>
    public class FileWatcherEventImpl
    {
        public FileWatcherEventImpl()
        {
        }

        public void OnCreated(FileSyncObject syncObject, string path)
        {
            path = KFileTools.parsePath(path);
            if (KFileTools.isDir(path))
            {
                addJob(syncObject, newDocument(syncObject, path, ConsumerType.CreateDir));
                return;
            }
            OnChanged(syncObject, path);
        }

        /// <summary>
        /// Only files: a folder's own changes (its children changing) need no job.
        /// </summary>
        public void OnChanged(FileSyncObject syncObject, string path)
        {
            path = KFileTools.parsePath(path);
            if (!KFileTools.isFile(path))
            {
                return;
            }
            addJob(syncObject, newDocument(syncObject, path, syncObject.syncType == FileSyncType.OnlyUpload ? ConsumerType.OnlyUploadFile : ConsumerType.UploadFile));
        }

        /// <summary>
        /// A name that comes from an ignored one (a download's or an editor's temporary file)
        /// counts as a new file under the new name.
        /// </summary>
        public void OnRenamed(FileSyncObject syncObject, string oldpath, string path)
        {
            oldpath = KFileTools.parsePath(oldpath);
            path = KFileTools.parsePath(path);
            if (FileSyncCompareTask.isIgnorePath(syncObject, oldpath))
            {
                OnCreated(syncObject, path);
                return;
            }
            if (FileSyncCompareTask.isIgnorePath(syncObject, path))
            {
                return;
            }
            FileSyncDocument document = newDocument(syncObject, oldpath, KFileTools.isDir(path) ? ConsumerType.RenameDir : ConsumerType.RenameFile);
            document.destspace = spacePath(syncObject, path);
            addJob(syncObject, document);
        }

        private static void addJob(FileSyncObject syncObject, FileSyncDocument document)
        {
            if (FileSyncCompareTask.isIgnorePath(syncObject, document.local))
            {
                return;
            }
            KGlobal.kinfo(KGlobal.watchlogs, "监听到变化 [" + document.type + "]", document.local, document.space, document.destspace);
            FileJob.addJob(document);
        }

        private static FileSyncDocument newDocument(FileSyncObject syncObject, string path, ConsumerType type)
        {
            return new FileSyncDocument(path, spacePath(syncObject, path), type) { order = ConsumerOrder.WatcherOrder };
        }

        private static string spacePath(FileSyncObject syncObject, string path)
        {
            return KFileTools.parsePath(syncObject.space + "/" + path.Substring(syncObject.local.Length));
        }
    }
}
