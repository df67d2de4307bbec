/*
 * Creates the four file-sync tables and stores sync configurations in k_driver_sync_config, each
 * keyed by pk_id with paths, status, ignore type and sync type. Every statement goes through
 * KDatabase with its table name as the first argument. Lookups return the first matching row as a
 * column-keyed dictionary, or null.
 */
using System;
using System.Collections.Generic;

using com.zalsalio.kabala.commons;

namespace bratevio.filesync
{
    /// <summary>
    /// 文件同步数据库
    /// </summary>
    class FileSyncDatabase
    {
        internal static void CreateTableOfNotExist()
        {
            string[] fileSyncTables = { "k_exec_logs", "k_sync_errors", "k_sync_task", "k_driver_sync_config" };
            // The four names are registered with initDb before any CREATE runs; each array index
            // pairs with that table's statement below.
            KDatabase.initDb(fileSyncTables);

            // IF NOT EXISTS makes the call repeatable: an existing table keeps its rows and is not
            // altered to match the column list here.
            string sql = "CREATE TABLE IF NOT EXISTS k_exec_logs (pk_id  TEXT NOT NULL,"
                    + "tx_synctype  TEXT,l_time  INTEGER,tx_param  TEXT,tx_localpath  TEXT,tx_md5  TEXT,"
                    + "PRIMARY KEY (pk_id));";

            string sql2 = "CREATE TABLE IF NOT EXISTS k_sync_errors  (pk_id  TEXT NOT NULL,"
                    + "tx_synctype  TEXT,tx_localpath  TEXT,tx_spacepath  TEXT,l_time INTEGER,tx_param  TEXT,tx_error  TEXT,"
                    + "PRIMARY KEY (pk_id));";
            string sql3 = "CREATE TABLE IF NOT EXISTS k_sync_task  (pk_id  TEXT NOT NULL,"
                    + "tx_synctype  TEXT,l_order INTEGER,l_time INTEGER,tx_param  TEXT,"
                    + "PRIMARY KEY (pk_id));";
            string sql4 = "CREATE TABLE IF NOT EXISTS k_driver_sync_config   (pk_id  TEXT NOT NULL,"
                    + "l_time  INTEGER,tx_localpath  TEXT,tx_spacepath  TEXT,i_status  TEXT,tx_ignoretype  TEXT,tx_syncType  TEXT,"
                    + "PRIMARY KEY (pk_id));";

            KDatabase.execute(fileSyncTables[0], sql);
            KDatabase.execute(fileSyncTables[1], sql2);
            KDatabase.execute(fileSyncTables[2], sql3);
            KDatabase.execute(fileSyncTables[3], sql4);
        }

        #region 同步配置

        /// <summary>
        /// 添加文件同步
        /// </summary>
        /// <param name="pk_id"></param>
        internal static string InsertFileSync(string pk_id, string localpath, string spacepath, int status, string ignoretype, string syncType)
        {
            // A null or empty id is replaced by a random one, and the stored id is returned so the
            // caller can address the row.
            if (pk_id == null || pk_id.Length == 0)
            {
                pk_id = KStringTools.randomId();
            }
            string sql = " insert into k_driver_sync_config (pk_id,l_time," +
                       "tx_localpath,tx_spacepath,i_status,tx_ignoretype,tx_syncType) " +
                       " values(@1,@2,@3,@4,@5,@6,@7) ";
            string[] fileSyncTables = { "k_exec_logs", "k_sync_errors", "k_sync_task", "k_driver_sync_config" };
            // l_time is DateTime.Now.ToFileTime(), a count of 100-nanosecond intervals since 1601
            // UTC, which ListFileSyncs sorts on.
            KDatabase.execute(fileSyncTables[3], sql, pk_id, DateTime.Now.ToFileTime(),
                    localpath, spacepath, status, ignoretype, syncType);

            return pk_id;
        }

        internal static void UpdateFileSync(string pk_id, string localpath, string spacepath, int status, string ignoretype, string syncType)
        {
            // pk_id binds last as @6; l_time is left unchanged, so an updated row keeps its place
            // in ListFileSyncs.
            string sql = " update k_driver_sync_config set tx_localpath = @1," +
                    "tx_spacepath = @2," +
                    "i_status = @3," +
                    "tx_ignoretype = @4," +
                    "tx_syncType=@5 where pk_id = @6 ";
            string[] fileSyncTables = { "k_exec_logs", "k_sync_errors", "k_sync_task", "k_driver_sync_config" };
            KDatabase.execute(fileSyncTables[3], sql, localpath,
                    spacepath, status, ignoretype, syncType, pk_id);
        }

        /// <summary>
        /// 获取同步列表
        /// </summary>
        /// <returns></returns>
        internal static List<Dictionary<string, Object>> ListFileSyncs()
        {
            string sql = " select * from k_driver_sync_config order by l_time desc ";
            string[] fileSyncTables = { "k_driver_sync_config" };
            return KDatabase.execuQueryJSON(fileSyncTables[0], sql);
        }

        internal static Dictionary<string, System.Object> QueryFileSyncFromId(string pk_id)
        {
            // The id is spliced into a single-quoted literal after EscapeSql doubles its quotes.
            string sql = " select * from k_driver_sync_config where pk_id='" + EscapeSql(pk_id) + "' ";
            string[] fileSyncTables = { "k_driver_sync_config" };
            List<Dictionary<string, Object>> results = KDatabase.execuQueryJSON(fileSyncTables[0], sql);
            if (results != null && results.Count > 0)
            {
                return results[0];
            }
            return null;
        }

        internal static Dictionary<string, System.Object> QueryFileSyncFromPath(string localpath)
        {
            //路径正则化
            localpath = KStringTools.ParsePath(localpath);

            // The match is exact against the ParsePath form of the argument, so a row is found
            // only if its tx_localpath was stored in that form.
            string sql = " select * from k_driver_sync_config where tx_localpath='" + EscapeSql(localpath) + "' ";
            string[] fileSyncTables = { "k_driver_sync_config" };
            List<Dictionary<string, Object>> results = KDatabase.execuQueryJSON(fileSyncTables[0], sql);
            if (results != null && results.Count > 0)
            {
                return results[0];
            }
            return null;
        }

        internal static void DeleteFileSyncById(string pk_id)
        {
            // Only the configuration row is removed; nothing here touches k_sync_task or
            // k_sync_errors.
            string sql = " delete from k_driver_sync_config where pk_id = '" + EscapeSql(pk_id) + "' ";
            string[] fileSyncTables = { "k_driver_sync_config" };
            KDatabase.execuQuery(fileSyncTables[0], sql);
        }

        #endregion

        private static string EscapeSql(string value)
        {
            // For example, a'b becomes a''b; null passes through unchanged.
            return value == null ? null : value.Replace("'", "''");
        }

    }
}
