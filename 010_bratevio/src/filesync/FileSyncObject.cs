using com.zalsalio.kabala.commons;

namespace bratevio.filesync
{
    /// <summary>
    /// 文件同步对象
    /// </summary>
    public class FileSyncObject
    {
        public string id { get; set; }

        public string space{ get; set; }

        public string local{ get; set; }

        public bool status{ get; set; }

        public FileWatcher fileWatcher{ get; set; }

        /// <summary>
        /// Only Auto and OnlyUpload watch local changes; OnlyDraw does not need a FileWatcher.
        /// </summary>
        public bool needWatcher()
        {
            if (this.syncType == FileSyncType.Auto 
                || this.syncType == FileSyncType.OnlyUpload)
            {
                return true;
            }
            return false;
        }

        public string ignoreType{ get; set; }

        public FileSyncType syncType{ get; set; }

    }

    /// <summary>
    /// 文件同步类型
    /// </summary>
    public enum FileSyncType
    {
        /// <summary>
        /// The numeric value of each member is what gets written to tx_synctype, so reordering
        /// these changes how stored rows are read back.
        /// </summary>
        Auto,
        OnlyDraw ,
        OnlyUpload,
        /// <summary>
        /// Compared two-way, as Auto (FileSyncCompareTask.compareNodesWithFull).
        /// </summary>
        Cache,
        // The same values under the names the sync engine uses.
        UploadAndDownload = Auto,
        OnlyDownload = OnlyDraw
    }
}
