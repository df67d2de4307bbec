/*
 * Tracks in memory which local files are uploading, waiting to upload or in conflict, using three
 * static dictionaries keyed by path. setFileStatus first removes a path from all three and then
 * adds it to at most one, so a path holds a single status. A path in none of them reads as
 * uploaded. A folder's status comes from a prefix scan of its descendants, checked in the order
 * uploading, waiting, conflict. The dictionaries are plain Dictionary instances with no locking in
 * this class.
 */
using com.zalsalio.kabala.commons;
using DokanNet;
using System;
using System.Collections.Generic;
using System.Linq;


namespace bratevio.filesync
{
    /// <summary>
    /// 文件同步状态
    /// </summary>
    class FileSyncStatus
    {
        /// <summary>
        /// The keys are paths and the value repeats the status string of the dictionary that holds
        /// them.
        /// </summary>
        public static Dictionary<string, string> CacheForUploading = new Dictionary<string, string>();
        public static Dictionary<string, string> CacheForWait = new Dictionary<string, string>();
        public static Dictionary<string, string> CacheForConflict = new Dictionary<string, string>();


        /// <summary>
        /// 添加同步状态
        /// </summary>
        /// <param name="localPath"></param>
        /// <param name="fileStatus"></param>
        internal static void AddOrUpdate(string localPath, FileStatus fileStatus)
        {
            // Normalizes the path before storing it, so lookups must use the same ParsePath form.
            localPath = KStringTools.ParsePath(localPath);
            setFileStatus(localPath, fileStatus.ToString());
        }


        /// <summary>
        /// 删除文件状态
        /// </summary>
        /// <param name="localPath"></param>
        internal static void RemoveStatus(string localPath)
        {
            try
            {
                localPath = KStringTools.ParsePath(localPath);
                CacheForConflict.Remove(localPath);
                CacheForWait.Remove(localPath);
                CacheForUploading.Remove(localPath);
            }
            catch (Exception e) { KLogs.error(e); }
        }


        /// <summary>
        /// 删除整个文件夹下的状态
        /// </summary>
        /// <param name="localpath"></param>
        internal static void RemoveAllDirStatus(string localpath)
        {
            try
            {
                // Appending "/" limits removal to paths under the folder and excludes siblings
                // that share the name as a prefix.
                localpath = KStringTools.ParsePath(localpath) + "/";
                // Each dictionary is copied with ToList before removing, because a Dictionary
                // cannot be changed while it is enumerated.
                foreach (KeyValuePair<string, string> kv in CacheForConflict.ToList())
                {
                    if (kv.Key.StartsWith(localpath))
                    {
                        CacheForConflict.Remove(kv.Key);
                    }
                }
                foreach (KeyValuePair<string, string> kv in CacheForWait.ToList())
                {
                    if (kv.Key.StartsWith(localpath))
                    {
                        CacheForWait.Remove(kv.Key);
                    }
                }
                foreach (KeyValuePair<string, string> kv in CacheForUploading.ToList())
                {
                    if (kv.Key.StartsWith(localpath))
                    {
                        CacheForUploading.Remove(kv.Key);
                    }
                }
            }
            catch (Exception e) { KLogs.error(e); }
        }

        /// <summary>
        /// 查询文件夹下的文件是否有传输中的
        /// </summary>
        /// <param name="path">文件夹的路径 无结尾/ </param>
        /// <returns></returns>
        internal static string findDirStatus(string path)
        {
            try
            {
                // Checks uploading first, then waiting, then conflict. A folder holding one
                // uploading file and one conflicted file reports uploading.
                path = KStringTools.ParsePath(path) + "/";
                foreach (KeyValuePair<string, string> kv in CacheForUploading.ToList())
                {
                    if (kv.Key.StartsWith(path))
                    {
                        return FileStatus.uploading.ToString();
                    }
                }
                foreach (KeyValuePair<string, string> kv in CacheForWait.ToList())
                {
                    if (kv.Key.StartsWith(path))
                    {
                        return FileStatus.waitupload.ToString();
                    }
                }
                foreach (KeyValuePair<string, string> kv in CacheForConflict.ToList())
                {
                    if (kv.Key.StartsWith(path))
                    {
                        return FileStatus.conflict.ToString();
                    }
                }
            }
            catch (Exception e) { KLogs.error(e); }
            // Returned when no descendant has a status and also after an exception.
            return FileStatus.uploaded.ToString();
        }

        /// <summary>
        /// 获取文件的状态信息
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        internal static String getFileStatus(string path)
        {
            try
            {
                // The path is not normalized here, so callers must pass the same ParsePath form
                // the keys were stored with.
                if (CacheForUploading.ContainsKey(path))
                {
                    return FileStatus.uploading.ToString();
                }
                if (CacheForWait.ContainsKey(path))
                {
                    return FileStatus.waitupload.ToString();
                }
                if (CacheForConflict.ContainsKey(path))
                {
                    return FileStatus.conflict.ToString();
                }
            }
            catch (Exception e) { KLogs.error(e); }
            return FileStatus.uploaded.ToString();
        }
        /// <summary>
        /// Maps a status string to its dictionary. Any other string, such as uploaded, gets null.
        /// </summary>
        private static Dictionary<string, string> GetCacheByFileStatus(string fileStatus) {
            if (FileStatus.conflict.ToString().Equals(fileStatus)) {
                return CacheForConflict;
            }else if (FileStatus.uploading.ToString().Equals(fileStatus))
            {
                return CacheForUploading;
            }
            else if (FileStatus.waitupload.ToString().Equals(fileStatus))
            {
                return CacheForWait;
            }
            return null;
        }
        /// <summary>
        /// 添加 或者 更新指定路径的文件状态
        /// </summary>
        /// <param name="localPath">本地完整路径</param>
        /// <param name="fileStatus">状态</param>
        internal static void setFileStatus(string localPath, string fileStatus)
        {
            try
            {
                // Removing the path from all three first keeps a path in one dictionary at most.
                // It also means the Add below cannot hit a duplicate key, and a status with no
                // dictionary, such as uploaded, just clears the path.
                CacheForConflict.Remove(localPath);
                CacheForWait.Remove(localPath);
                CacheForUploading.Remove(localPath);
                Dictionary<string,string> cache = GetCacheByFileStatus(fileStatus);
                if (cache != null)
                {
                    cache.Add(localPath, fileStatus);
                }
            }
            catch (Exception e) { KLogs.error(e); }
        }
    }
}
