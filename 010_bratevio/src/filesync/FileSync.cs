using System.Collections.Generic;

namespace bratevio.filesync
{
    /// <summary>
    /// The sync folders that run in this process.
    /// </summary>
    public class FileSync
    {
        public static List<FileSyncObject> fileSyncDrivers = new List<FileSyncObject>();
    }
}
