using System;
using System.Collections.Generic;
using com.zalsalio.kabala.commons;

namespace bratevio.filesync
{
    /// <summary>
    /// The sync folders that run in this process.
    /// </summary>
    public class FileSync
    {
        public static List<FileSyncObject> fileSyncDrivers = new List<FileSyncObject>();

        /// <summary>
        /// True while FileSyncCompareTask.startCompare walks the folders.
        /// </summary>
        public static bool syncTaskRunning = false;

        /// <summary>
        /// The id of the sync folder that holds the path (or is it), "" when none does.
        /// </summary>
        public static string GetSyncObjectIdFromLocalPath(string localpath)
        {
            localpath = KStringTools.ParsePath(localpath);
            foreach (FileSyncObject obj in fileSyncDrivers.ToArray())
            {
                if (localpath.Equals(obj.local, StringComparison.OrdinalIgnoreCase)
                    || localpath.StartsWith(obj.local + "/", StringComparison.OrdinalIgnoreCase))
                {
                    return obj.id;
                }
            }
            return "";
        }
    }
}
