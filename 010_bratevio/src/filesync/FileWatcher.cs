namespace bratevio.filesync
{
    /// <summary>
    /// Watches the local folder of a sync folder (FileSyncObject.fileWatcher). Its constructor and
    /// stop come with the sync engine (UIControl), which starts and stops it.
    /// </summary>
    public class FileWatcher
    {
    }
}
