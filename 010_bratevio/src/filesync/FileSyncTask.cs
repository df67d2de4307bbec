/*
 * Manages a persistent queue of sync jobs in the k_sync_task table. Each row holds an id, sync
 * type, priority order, insert time and the job's JSON parameters. Jobs are added one at a time,
 * in batches of documents split into groups of 50, or from raw value arrays. They are removed by
 * one id or a list of ids. getSyncTask reads the next 50 jobs by highest order and then oldest
 * time and rebuilds FileSyncDocument objects, setting each one's id to the row's key so it can
 * later be removed by that id.
 */
using com.zalsalio.kabala.commons;
using System;
using System.Collections.Generic;
using System.Linq;


namespace bratevio.filesync
{
    /// <summary>
    /// 同步任务管理
    /// </summary>
    class FileSyncTask
    {


        #region 同步任务管理

        /// <summary>
        /// 添加同步任务
        /// </summary>
        /// <param name="doc"></param>
        public static void AddSyncTask(FileSyncDocument doc)
        {
            try
            {
                if (doc == null)
                {
                    return;
                }
                //添加任务
                string sql = "insert into k_sync_task (pk_id,tx_synctype,l_order,l_time,tx_param) values(@1,@2,@3,@4,@5)";
                // Using doc.id as pk_id lets a job read back by getSyncTask be deleted through
                // RemoveSyncTask with the same id.
                KDatabase.execute("k_sync_task", sql, new object[] { doc.id, (int)doc.type, doc.order, KTimeTools.getJavaLongTime(), doc.ToString() });
            }
            catch (Exception e) { KLogs.error(e); }
        }
        /// <summary>
        /// Takes the values directly and stores param as tx_param unchanged. The row gets a fresh
        /// random id.
        /// </summary>
        public static void AddSyncTask(int synctype, int order, string param)
        {
            try
            {
                //添加任务
                string sql = "insert into k_sync_task (pk_id,tx_synctype,l_order,l_time,tx_param) values(@1,@2,@3,@4,@5)";
                KDatabase.execute("k_sync_task", sql, new object[] { KStringTools.randomId(), synctype, order, KTimeTools.getJavaLongTime(), param });
            }
            catch (Exception e) { KLogs.error(e); }
        }
        /// <summary>
        /// 添加同步任务
        /// </summary>
        /// <param name="docs"></param>
        public static void AddSyncTask(List<FileSyncDocument> docs)
        {
            if (docs == null || docs.Count == 0) return;
            int i = 0;
            while (i < docs.Count)
            {
                // Splits the list into groups of 50. For example, 120 documents are inserted as
                // 50, 50 and 20.
                int limit = 50;
                if (i + limit < docs.Count)
                {
                    AddSyncTaskLimit(docs.GetRange(i, limit));
                }
                else
                {
                    AddSyncTaskLimit(docs.GetRange(i, docs.Count - i));
                }
                i = i + limit;
            }
        }
        public static void AddSyncTaskLimit(List<FileSyncDocument> docs)
        {
            try
            {
                //添加任务
                string sql = "insert into k_sync_task (pk_id,tx_synctype,l_order,l_time,tx_param) values(@1,@2,@3,@4,@5)";
                // One timestamp is shared by the whole group, so l_time gives no order among the
                // group's rows.
                long time = KTimeTools.getJavaLongTime();
                object[][] objs = new object[docs.Count][];
                for (int i = 0; i < docs.Count; i++)
                {
                    // Each document becomes one parameter set, in the column order of the insert
                    // statement.
                    objs[i] = new object[] { docs[i].id, (int)docs[i].type, docs[i].order, time, docs[i].ToString() };
                }
                KDatabase.execute("k_sync_task", sql, objs);
            }
            catch (Exception e) { KLogs.error(e); }
        }
        public static void AddSyncTask(List<object[]> list)
        {
            try
            {
                //添加任务
                string sql = "insert into k_sync_task (pk_id,tx_synctype,l_order,l_time,tx_param) values(@1,@2,@3,@4,@5)";
                long time = KTimeTools.getJavaLongTime();
                object[][] objs = new object[list.Count][];
                for (int i = 0; i < list.Count; i++)
                {
                    // Each element is read as [synctype, order, param], and each row gets a fresh
                    // random id.
                    objs[i] = new object[] { KStringTools.randomId(), list[i][0], list[i][1], time, list[i][2] };
                }
                KDatabase.execute("k_sync_task", sql, objs);
            }
            catch (Exception e) { KLogs.error(e); }
        }
        /// <summary>
        /// 移除同步任务
        /// </summary>
        /// <param name="id"></param>
        public static void RemoveSyncTask(string id)
        {
            // There is no try/catch here, so a database error reaches the caller.
            string sql = "delete from k_sync_task  where pk_id = @1 ";
            KDatabase.execute("k_sync_task", sql, new object[] { id });
        }
        /// <summary>
        /// 移除同步任务
        /// </summary>
        /// <param name="ids"></param>
        public static void RemoveSyncTask(List<string> ids)
        {
            if (ids == null || ids.Count == 0) return;
            try
            {
                string sql = "delete from k_sync_task  where pk_id in ( ";
                object[] args = new object[ids.Count];
                // Builds one numbered placeholder per id. For three ids the SQL becomes "... in (
                // @1,@2,@3)" once the trailing comma is cut.
                for (int i = 0; i < ids.Count; i++)
                {
                    sql += "@" + (i + 1) + ",";
                    args[i] = ids[i];
                }
                sql = sql.Substring(0, sql.Length - 1) + ")";
                KDatabase.execute("k_sync_task", sql, args);
            }
            catch (Exception e) { KLogs.error(e); }

        }
        /// <summary>
        /// 获取需要同步的任务
        /// 按优先级倒序、提交时间正序取50个任务
        /// </summary>
        /// <returns></returns>
        public static List<FileSyncDocument> getSyncTask()
        {
            //按优先级和时间取50条
            List<FileSyncDocument> syncDocs = new List<FileSyncDocument>();
            try
            {
                // Highest l_order first, and the oldest insert first among equal orders. At most
                // 50 rows are returned per call.
                string sql = "select pk_id,tx_synctype,l_order,l_time,tx_param from k_sync_task order by l_order desc,l_time asc limit 50 ";
                string[][] data = KDatabase.execuQuery("k_sync_task", sql);
                if (data != null && data.Length > 0)
                {
                    foreach (string[] result in data)
                    {
                        // Column 4 is the JSON from FileSyncDocument.ToString and column 3 is
                        // l_time, which becomes the document's time. id is then overwritten with
                        // the row key.
                        var obj = new FileSyncDocument(KJsonTools.Json2Map(result[4]), result[3]);
                        obj.id = result[0];
                        syncDocs.Add(obj);
                    }
                }
            }
            catch (Exception e) { KLogs.error(e, "getSyncTask....."); }
            // After an exception, the documents already rebuilt before it are still returned.
            return syncDocs;
        }
        /// <summary>
        /// 分页获取同步任务
        /// </summary>
        /// <returns></returns>
        public static List<Dictionary<string, object>> getSyncTask(int offset, int limit)
        {
            // offset and limit are concatenated into the SQL. There is no try/catch, so a database
            // error reaches the caller.
            string sql = "select * from k_sync_task order by l_order desc,l_time asc limit " + limit + " offset " + offset + "";
            return KDatabase.execuQueryJSON("k_sync_task", sql);
        }
        /// <summary>
        /// 查询任务总数
        /// </summary>
        /// <returns></returns>
        public static int Count()
        {
            try
            {
                string sql = "select count(pk_id) from k_sync_task ";
                string[][] data = KDatabase.execuQuery("k_sync_task", sql);
                if (data != null && data.Length > 0)
                {
                    // No row or any exception yields 0.
                    return KStringTools.toInt(data[0][0]);
                }
            }
            catch (Exception e) { KLogs.error(e); }
            return 0;
        }
        #endregion
    }
}
