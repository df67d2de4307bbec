/*
 * Records sync failures in the k_sync_errors table and lets them be counted, listed, deleted,
 * expired or sent back to the sync queue. AddErrorTask keeps one row per sync type, local path and
 * space path. A retry reads a stored row and hands its tx_synctype and tx_param to
 * FileSyncTask.AddSyncTask with ConsumerOrder.TryErrorOrder. The row is deleted only after that
 * call returns. Several methods catch and log exceptions through KLogs instead of passing them on.
 */
using System;
using System.Collections.Generic;

using com.zalsalio.kabala.commons;

namespace bratevio.filesync
{
    /// <summary>
    /// 错误任务
    /// </summary>
    internal class FileErrorTask
    {

        /// <summary>
        /// 添加错误日志
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="error"></param>
        public static void AddErrorTask(FileSyncDocument doc, string error)
        {
            // A null document writes nothing and raises no error.
            if (doc == null)
            {
                return;
            }
            try
            {
                // The earlier row for the same type and path pair is removed first, so a repeated
                // failure replaces it instead of adding a second row.
                string sqldel = "delete from k_sync_errors where tx_synctype=@1 and tx_localpath=@2 and tx_spacepath=@3";
                KDatabase.execute("k_sync_errors", sqldel, (int)doc.type, doc.local, doc.space);


                string sql = "insert into k_sync_errors (pk_id,tx_synctype,l_time,tx_param,tx_error,tx_localpath,tx_spacepath) values(@1,@2,@3,@4,@5,@6,@7)";
                // tx_param stores doc.ToString(), which tryErrorLog later passes back to the task
                // queue; l_time drives the newest-first order of getErrorLogs.
                KDatabase.execute("k_sync_errors", sql, KStringTools.randomId(), (int)doc.type, KTimeTools.getJavaLongTime(), doc.ToString(), error, doc.local, doc.space);
            }
            catch (Exception e)
            {
                // A database failure is logged and swallowed, so the caller cannot tell whether
                // the row was written.
                KLogs.error(e);
            }
        }

        public static void removeDocumentError(FileSyncDocument doc)
        {
            // Matches on the same three columns AddErrorTask deletes by; failures here reach the
            // caller.
            KDatabase.execute("k_sync_errors", "delete from k_sync_errors where tx_synctype = @1 and tx_localpath=@2 and tx_spacepath=@3", (int)doc.type, doc.local, doc.space);
        }

        /// <summary>
        /// 根据Id移除错误日志
        /// </summary>
        /// <param name="pk_id"></param>
        internal static void removeErrorLogsById(string pk_id)
        {
            KDatabase.execute("k_sync_errors", "delete from k_sync_errors where pk_id = @1", pk_id);
        }

        /// <summary>
        /// 根据批量Id移除错误日志
        /// </summary>
        /// <param name="pk_ids"></param>
        internal static void removeErrorLogsByIds(List<string> pk_ids)
        {
            // Each id sits inside a double-quoted literal, so its double quotes are doubled; ids a
            // and b"c give in ("a","b""c").
            List<string> escapedIds = pk_ids == null ? null : pk_ids.ConvertAll(EscapeSql);
            KDatabase.execute("k_sync_errors", "delete from k_sync_errors where pk_id in (\"" + KStringTools.list2string(escapedIds, "\",\"") + "\")");
        }

        internal static int Count()
        {
            try
            {
                string sql = " select count(*) from k_sync_errors ";
                string[][] fields = KDatabase.execuQuery("k_sync_errors", sql);
                if (fields == null || fields.Length < 1)
                {
                    return 0;
                }
                // Only the first cell of the first row is read.
                return KStringTools.toInt(fields[0][0]);
            }
            catch (Exception e)
            {
                KLogs.error(e);
            }
            // Also reached when the query throws, so a failure reads as an empty table.
            return 0;
        }

        internal static List<Dictionary<string, object>> getErrorLogs(int start, int limit)
        {
            // Rows come newest first; start is how many are skipped and limit the page size, so
            // start 50 and limit 50 return rows 51 to 100.
            return KDatabase.execuQueryJSON("k_sync_errors", "select * from k_sync_errors order by l_time  desc limit " + limit + " offset " + start);
        }

        internal static string[] getErrorLogById(string id)
        {
            // The column order fixes the indexes callers use: 1 is tx_synctype and 3 is tx_param.
            string[][] fields = KDatabase.execuQuery("k_sync_errors", "select pk_id,tx_synctype,l_time,tx_param,tx_error from k_sync_errors where pk_id=\"" + EscapeSql(id) + "\"");
            if (fields != null && fields.Length > 0)
            {
                return fields[0];
            }
            return null;
        }

        internal static void tryErrorLog(string id)
        {
            try
            {
                string[] log = getErrorLogById(id);
                if (log != null)
                {
                    // The row is removed only after AddSyncTask returns, so an exception leaves it
                    // stored.
                    FileSyncTask.AddSyncTask(KStringTools.toInt(log[1]), (int)ConsumerOrder.TryErrorOrder, log[3]);
                    removeErrorLogsById(id);
                }
            }
            catch (Exception e)
            {
                KLogs.error(e);
            }
        }

        internal static void tryAllErrorLog()
        {
            try
            {
                int defaultPageSize = 50;
                List<Dictionary<string, object>> logs = null;

                int count = Count();
                List<object[]> insertItems = new List<object[]>();
                List<string> deleteIds = new List<string>();
                // Each pass takes the newest 50 rows at offset 0 and deletes them, so the next
                // pass finds the following rows at that same offset; the loop ends when Count()
                // gives 0, which it also does when the count query fails.
                while (Count() > 0)
                {
                    logs = getErrorLogs(0, defaultPageSize);
                    deleteIds.Clear();
                    insertItems.Clear();
                    if (logs != null && logs.Count > 0)
                    {
                        foreach (Dictionary<string, object> log in logs)
                        {
                            deleteIds.Add(KJsonTools.getValue(log, "pk_id"));
                            insertItems.Add(new object[]{
                                    KJsonTools.getValue(log, "tx_synctype"),
                                    ConsumerOrder.TryErrorOrder,
                                    KJsonTools.getValue(log, "tx_param")});




                        }

                        // The batch is queued before its rows are deleted, so an exception here
                        // ends the loop with those rows still stored.
                        FileSyncTask.AddSyncTask(insertItems);

                        removeErrorLogsByIds(deleteIds);

                    }




                }

            }
            catch (Exception e)
            {
                KLogs.error(e);
            }
        }

        internal static void removeAllErrorLogs()
        {
            try
            {
                string sql = " delete from k_sync_errors ";
                KDatabase.execute("k_sync_errors", sql);
            }
            catch (Exception e)
            {
                KLogs.error(e);
            }
        }

        internal static void cleanExpireLogs()
        {
            try
            {
                // Rows whose l_time is at or before the current GetUnixTime() value minus
                // 2592000000 are deleted.
                long cutoff = KTimeTools.GetUnixTime() - 2592000000L;
                string sql = "delete from k_sync_errors where l_time <= @1";
                KDatabase.execute("k_sync_errors", sql, cutoff);
            }
            catch (Exception e)
            {
                KLogs.error(e);
            }
        }

        private static string EscapeSql(string value)
        {
            return value == null ? null : value.Replace("\"", "\"\"");
        }
    }
}
