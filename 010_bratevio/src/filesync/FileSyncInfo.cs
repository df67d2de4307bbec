/*
 * Caches the MD5, size, modify time and hash time of local files in one leveldb database per sync
 * object, so a file is not rehashed on every access. getMd5ForDatabaseOrFile is the entry point.
 * It returns the cached hash while size and modify time are unchanged and the entry is recent, and
 * otherwise rehashes and rewrites the entry. Other methods remove single entries, all entries
 * under a directory, or whole databases whose sync object is no longer listed in
 * FileSync.fileSyncDrivers.
 */
using com.zalsalio.kabala.commons;
using System;
using System.Collections.Generic;
using System.Linq;


namespace bratevio.filesync
{
    static class FileSyncInfo
    {
        #region 本地文件同步
        /// <summary>
        /// 获得文件集合的leveldb CACHE名称
        /// </summary>
        /// <returns></returns>
        private static String GetLeveldbCacheName(string localpath)
        {
            // Database names are "KSYNC_" plus the upper-cased id of the sync object that owns the
            // path. ClearFileSyncLeveldb recognizes cache databases by this same prefix.
            return "KSYNC_" + FileSync.GetSyncObjectIdFromLocalPath(localpath).ToUpper();
        }
        /// <summary>
        /// 清理痕迹资料
        /// </summary>
        public static void ClearFileSyncLeveldb()
        {
            try
            {
                List<string> cachenames = KLeveldb.alldatabase();
                if (cachenames != null && cachenames.Count > 0)
                {
                    foreach (string str in cachenames)
                    {
                        // Only databases with the cache prefix are candidates, so other leveldb
                        // databases are left alone.
                        if (str.StartsWith("KSYNC_"))
                        {
                            bool flag = false;
                            // When the driver list is null or empty, no name can match, so every
                            // KSYNC_ database is deleted.
                            if (FileSync.fileSyncDrivers != null && FileSync.fileSyncDrivers.Count > 0)
                            {
                                foreach (FileSyncObject fileSyncObject in FileSync.fileSyncDrivers)
                                {
                                    // The expected name is built the same way as in
                                    // GetLeveldbCacheName, and the comparison ignores case.
                                    if ((str).Equals("KSYNC_" + fileSyncObject.id.ToUpper(), StringComparison.CurrentCultureIgnoreCase))
                                    {
                                        flag = true;
                                        break;
                                    }
                                }
                            }
                            if (!flag)
                            {
                                KLogs.info("清理无效的同步索引表", str);
                                KLeveldb.deleteDB(str);
                            }
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                KLogs.error(exception);
            }
        }

        /// <summary>
        /// 更新本地HASH
        /// </summary>
        /// <param name="localpath"></param>
        private static String RefershFileInfoToLeveldb(string localpath)
        {
            try
            {
                // The whole file is hashed. size and mtime are stored for later change detection,
                // and rtime, in seconds, is stored for the age check. Any exception returns "" and
                // stores nothing.
                string md5 = KFileTools.getMD5(localpath);
                Dictionary<string, object> kv = new Dictionary<string, object>();
                kv.Add("md5", md5);
                kv.Add("size", KFileTools.getFileSize(localpath));
                kv.Add("mtime", KFileTools.getModifyTime(localpath));
                kv.Add("rtime", KTimeTools.GetUnixTimeSeconds());
                KLeveldb.set(GetLeveldbCacheName(localpath), KStringTools.ParsePath(localpath), KJsonTools.Map2Json(kv));
                return md5;
            }
            catch (Exception exception)
            {
                KLogs.error(exception, localpath);
                return "";
            }
        }

        /// <summary>
        /// DOKAN 比较高频率使用磁盘 所以需要缓存提升性能
        /// </summary>
        /// <param name="localpath"></param>
        private static Dictionary<string,object> GetFileInfoFromLeveldb(string localpath)
        {
            try
            {
                localpath = KStringTools.ParsePath(localpath);
                // Returns null when the entry is missing or empty or when reading or parsing
                // fails, and getMd5ForDatabaseOrFile then rehashes.
                string str = KLeveldb.get(GetLeveldbCacheName(localpath), localpath);
                if (str != null && str.Length > 0)
                {
                    return KJsonTools.Json2Map(str);
                }
            }
            catch (Exception exception)
            {
                KLogs.error(exception, localpath);
            }
            return null;
        }

        public static void DeleteFileInfoInLeveldb(string localpath)
        {
            try
            {
                // The key is used as given, not normalized, so callers must pass the ParsePath
                // form under which entries were stored.
                KLeveldb.del(GetLeveldbCacheName(localpath), localpath);
            }
            catch (Exception exception)
            {
                KLogs.error(exception, localpath);
            }
        }
        public static void removeDirInfos(string localpath)
        {
            try
            {
                localpath = KStringTools.ParsePath(localpath);
                // The entries are copied with ToList before any are deleted, so deleting does not
                // disturb the loop.
                foreach (KeyValuePair<string, string> item in KLeveldb.alldatas(GetLeveldbCacheName(localpath)).ToList())
                {
                    // The trailing "/" limits deletion to descendants. The directory's own key and
                    // sibling names sharing the prefix are kept.
                    if (item.Key.StartsWith(localpath + "/"))
                    {
                        FileSyncInfo.DeleteFileInfoInLeveldb(item.Key);
                    }
                }
            }
            catch (Exception e) { KLogs.error(e); }
        }

        internal static string getMd5ForDatabaseOrFile(string localpath)
        {
            string path = KFileTools.parsePath(localpath);
            // An empty path or one that is not an existing file returns "" without touching the
            // cache.
            if (path == null || path.Length == 0 || !KFileTools.isFile(path))
            {
                return "";
            }
            try
            {
                Dictionary<string, object> data = GetFileInfoFromLeveldb(path);
                if ((data == null || data.Count <= 0))
                {
                    return RefershFileInfoToLeveldb(path);
                }
                else
                {
                    //长度和修改时间如果不一致 则重新计算HASH
                    long size = KFileTools.getFileSize(path);
                    long utime = KFileTools.getModifyTime(path);
                    var ssize = KStringTools.toLong(data["size"].ToString());
                    var mtime = KStringTools.toLong(data["mtime"].ToString());
                    var hash = data["md5"].ToString();

                    // A changed size or modify time means the cached hash may be stale, so the
                    // file is rehashed.
                    if ((ssize != size || mtime != utime))
                    {
                        return RefershFileInfoToLeveldb(path);
                    }
                    else
                    {
                        if (hash == null || hash.Length == 0)
                        {
                            return RefershFileInfoToLeveldb(path);
                        }
                        var rtime = KStringTools.toLong(data["rtime"].ToString());
                        // A hash is reused only while less than 2592000/2 = 1296000 seconds old.
                        // With rtime 1000 it is reused until the clock reaches 1297000, and that
                        // reading and later ones rehash.
                        if (KTimeTools.GetUnixTimeSeconds() - rtime < 2592000L / 2)
                        {
                            return hash;
                        }
                        else
                        {
                            return RefershFileInfoToLeveldb(path);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure, including a cached map missing one of the keys read above, falls
                // back to hashing the file directly without updating the cache. A second failure
                // returns "".
                KLogs.error(e, localpath);
                try
                {
                    return KFileTools.getMD5(localpath);
                }
                catch (Exception e1) { KLogs.error(e1, localpath); return ""; }
            }
        }
        #endregion

    }
}
