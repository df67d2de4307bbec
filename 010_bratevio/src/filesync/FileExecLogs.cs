/*
 * Keeps two records of local sync work: the last exchanged data hash of each path, held in the
 * "datahash" key-value store, and the k_exec_logs table of executed sync jobs. Every path is put
 * through KStringTools.ParsePath before it becomes a key or a query value. Log rows are written by
 * AddExecLogs, read by path or page by page, counted, and deleted by directory, by id, by age or
 * all at once. Most database methods catch and log exceptions and then return an empty list or 0.
 * AddExecLogs and queryFileExecLogs let exceptions reach the caller.
 */
using com.zalsalio.kabala.commons;
using System;
using System.Collections.Generic;
using System.Linq;


namespace bratevio.filesync
{
    class FileExecLogs
    {
        public static string GetLastSwapDatahash(string localpath) {
            // "" for a path never exchanged (the store gives null), as the callers read its Length.
            return KLeveldb.get("datahash", KStringTools.ParsePath(localpath)) ?? "";
        }
        /// <summary>
        /// A null or empty hash deletes the key instead of storing an empty value, so
        /// GetLastSwapDatahash reads "" for that path again afterwards.
        /// </summary>
        public static void SetLastSwapDatahash(string localpath,string datahash) {
            if (datahash == null || datahash.Length == 0) {
                KLeveldb.del("datahash", KStringTools.ParsePath(localpath));
                return;
            }
            KLeveldb.set("datahash", KStringTools.ParsePath(localpath), datahash);
        }
        /// <summary>
        /// Seeds a missing hash and never replaces one already stored: it writes only when
        /// GetLastSwapDatahash gives an empty string.
        /// </summary>
        public static void RenewSwapDatahash(string localpath)
        {
            string datahash = GetLastSwapDatahash(localpath);
            if (datahash == null || datahash.Length <= 0) {
                // The stored value comes from the cached or freshly computed MD5 in FileSyncInfo,
                // which is "" when the path is not an existing file.
                KLeveldb.set("datahash", KStringTools.ParsePath(localpath), FileSyncInfo.getMd5ForDatabaseOrFile(localpath));
            }
        }


        /// <summary>
        /// 添加同步日志
        /// </summary>
        public static void AddExecLogs(FileSyncDocument doc,string tx_md5)
        {
            //添加同步日志
            string sql = "insert into k_exec_logs (pk_id,tx_synctype,l_time,tx_localpath,tx_md5,tx_param) values(@1,@2,@3,@4,@5,@6)";
            // Each call inserts a new row under a fresh random id, so repeated runs for the same
            // document add rows instead of replacing one. tx_param holds the JSON from
            // doc.ToString(). The type enum is stored as its int value.
            KDatabase.execute("k_exec_logs", sql, new object[]{ KStringTools.randomId(), (int)doc.type, KTimeTools.getJavaLongTime(), doc.local, tx_md5, doc.ToString()});
        }
        /// <summary>
        /// 获取文件的历史记录
        /// </summary>
        /// <param name="localpath"></param>
        /// <returns></returns>
        internal static List<Dictionary<string,object>> getFileExecLogs(string localpath)
        {
            // Normalizes the path the same way as the other keys, so the equality in the query can
            // match the stored tx_localpath.
            localpath = KStringTools.ParsePath(localpath);
            try
            {
                string sql = "select * from k_exec_logs where tx_localpath = @1 order by l_time desc";
                return KDatabase.execuQueryJSON("k_exec_logs", sql, new object[] { localpath });
            }
            catch (Exception e) { KLogs.error(e); }
            // A failed query gives an empty list, never null.
            return new List<Dictionary<string, object>>();
        }
        /// <summary>
        /// 删除目录文件的历史
        /// </summary>
        /// <param name="localdir"></param>
        internal static void deleteDirExecLog(string localdir)
        {
            localdir = KStringTools.ParsePath(localdir);
            try
            {
                string sql = "delete from k_exec_logs where tx_localpath like @1 ";
                // The "/%" suffix matches only entries below the directory. For localdir "/a/b",
                // "/a/b/c.txt" is deleted, but "/a/b" itself and the sibling "/a/bc" are not.
                KDatabase.execute("k_exec_logs", sql, new object[] { localdir + "/%" });
            }
            catch (Exception e) { KLogs.error(e); }
        }
        /// <summary>
        /// 删除一条历史
        /// </summary>
        /// <param name="id"></param>
        internal static void deleteLogById(string id)
        {
            try
            {
                string sql = "delete from k_exec_logs where pk_id=@1";
                KDatabase.execute("k_exec_logs", sql, new object[] { id });
            }
            catch (Exception e) { KLogs.error(e); }
        }

        /// <summary>
        /// 删除所有的历史
        /// </summary>
        internal static void deleteAllLog()
        {
            try
            {
                string sql = "delete from k_exec_logs ";
                // There is no where clause, so every log row is removed.
                KDatabase.execute("k_exec_logs", sql);
            }
            catch (Exception e) { KLogs.error(e); }
        }
        /// <summary>
        /// 删除过期日志
        /// </summary>
        internal static void cleanExpireLogs()
        {
            try
            {
                // The cutoff is GetUnixTime minus 2592000000, in whatever unit GetUnixTime
                // returns. Rows with l_time at or below the cutoff are deleted.
                long cutoff = KTimeTools.GetUnixTime() - 2592000000;
                string sql = "delete from k_exec_logs where l_time <= @1";
                KDatabase.execute("k_exec_logs", sql, new object[] { cutoff });
            }
            catch (Exception e) { KLogs.error(e); }
        }
        /// <summary>
        /// 分页查询历史
        /// </summary>
        /// <param name="start"></param>
        /// <param name="limit"></param>
        /// <returns></returns>
        internal static List<Dictionary<string, object>> queryFileExecLogs(int start, int limit)
        {
            // The empty search word sends the call down the unfiltered branch of the overload.
            return queryFileExecLogs("", start, limit);
        }


        /// <summary>
        /// 模糊查询
        /// </summary>
        /// <param name="searchword"></param>
        /// <param name="start"></param>
        /// <param name="limit"></param>
        /// <returns></returns>
        internal static List<Dictionary<string, object>> queryFileExecLogs(string searchword, int start, int limit)
        {
            string sql;
            if (searchword == null || searchword.Length == 0)
            {
                // limit and start are ints concatenated into the SQL. For example, start 20 and
                // limit 10 returns the 21st to 30th rows, newest first.
                sql = " select * from k_exec_logs order by l_time desc limit " + limit + " OFFSET " + start;
                return KDatabase.execuQueryJSON("k_exec_logs", sql);
            }

            //模糊查询
            sql = "select * from k_exec_logs where tx_localpath like @1 order by l_time desc limit " + limit + " OFFSET " + start;
            // The word is wrapped in "%" so it matches anywhere in the path, not only at its
            // start.
            return KDatabase.execuQueryJSON("k_exec_logs", sql, new object[] { "%" + searchword + "%" });
        }
        /// <summary>
        /// 查询历史条数
        /// </summary>
        /// <param name="searchword"></param>
        /// <returns></returns>
        internal static int Count(string searchword)
        {
            try
            {
                string sql = "";
                string[][] data = null;
                // Uses the same empty-word test and LIKE pattern as queryFileExecLogs, so the
                // total agrees with the rows that paging returns.
                if (searchword == null || searchword.Length == 0)
                {
                    sql = " select count(*) from k_exec_logs";
                    data = KDatabase.execuQuery("k_exec_logs", sql);
                }
                else
                {
                    //模糊查询
                    sql = " select count(*) from k_exec_logs where  tx_localpath like @1";
                    data = KDatabase.execuQuery("k_exec_logs", sql, new object[] { "%" + searchword + "%" });
                }
                if (data != null && data.Length >= 1)
                {
                    // The count is the first cell of the first row. No row, or any exception,
                    // yields 0.
                    return KStringTools.toInt(data[0][0]);
                }
            }
            catch (Exception e) { KLogs.error(e); }
            return 0;
        }
    }
}
