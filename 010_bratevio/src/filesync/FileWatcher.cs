using System.IO;

namespace bratevio.filesync
{
    /// <summary>
    /// Watches the local folder of a sync folder (FileSyncObject.fileWatcher), at every depth, and
    /// hands what is created, changed or renamed there to its event handler, which queues the jobs.
    /// UIControl starts and stops it with the folder.
    /// </summary>
    public class FileWatcher
    {
        private FileSystemWatcher watcher;

        public FileWatcher(FileSyncObject syncObject, FileWatcherEventImpl evet)
        {
            watcher = new FileSystemWatcher(syncObject.local);
            watcher.IncludeSubdirectories = true;
            watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite | NotifyFilters.Size;
            watcher.Created += (s, e) => evet.OnCreated(syncObject, e.FullPath);
            watcher.Changed += (s, e) => evet.OnChanged(syncObject, e.FullPath);
            watcher.Renamed += (s, e) => evet.OnRenamed(syncObject, e.OldFullPath, e.FullPath);
            watcher.EnableRaisingEvents = true;
            KGlobal.kinfo(KGlobal.watchlogs, "监听同步文件夹", syncObject.local, syncObject.space);
        }

        public void stop()
        {
            watcher.EnableRaisingEvents = false;
            watcher.Dispose();
        }
    }
}
