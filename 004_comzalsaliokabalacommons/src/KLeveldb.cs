/*
 * Keeps one open LevelDB handle per table name in a static cache and serves string key/value
 * reads, writes, deletes and scans through it. The cache-touching methods take one shared lock and
 * then call open, which returns the cached handle or creates the table's folder under the data
 * home and opens it there. If an open fails with a Corruption message, the folder is deleted and
 * an empty database is created in its place, so that table's data is lost. Most errors are logged
 * through KLogs and turned into empty, null or no-op results instead of being thrown. When
 * leveljson is set, the data methods go to KJsonDb instead.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Windows.Forms;
using LevelDB;
using commons;

namespace com.zalsalio.kabala.commons
{
    public class KLeveldb
    {
        /// <summary>
        /// Keyed by table name only, not by folder, so whichever of InitDb or open first opens a
        /// name decides the folder that every later call for that name uses. Entries stay until
        /// close or deleteDB closes and removes them.
        /// </summary>
        private static readonly Dictionary<string, DB> _tables = new Dictionary<string, DB>();//数据库表DB实例缓存

        /// <summary>
        /// Guards _tables and every DB call; open does not lock itself and relies on its callers
        /// already holding this lock.
        /// </summary>
        private static object lockObj = new object();

        /// <summary>
        /// FillCache false keeps reads made here from filling LevelDB's block cache, so one-off
        /// reads and full scans do not push other blocks out.
        /// </summary>
        private static readonly LevelDB.ReadOptions readOptions =
            new LevelDB.ReadOptions
            {
                FillCache = false
            };

        /// <summary>
        /// Sync true makes each Put wait until the write is flushed to disk, trading write speed
        /// for durability if the process or machine crashes.
        /// </summary>
        private static readonly LevelDB.WriteOptions writeOptions =
            new LevelDB.WriteOptions
            {
                Sync = true
            };

        /// <summary>
        /// Readonly and false, so the KJsonDb branches below are skipped and LevelDB serves every
        /// call.
        /// </summary>
        private static readonly bool leveljson = false;

        //初始化leveldb的数据库表实例--只创建或者连接一次
        [HandleProcessCorruptedStateExceptions]
        public static void InitDb(string database,string table)
        {
            // The same lock as get, set and the other accessors is taken here, so concurrent
            // callers do not race on _tables.
            lock (lockObj)
            try
            {
                // Unlike open, the root folder comes from the caller's database argument, not from
                // the data home; an entry already cached under this name is kept even if it lives
                // under another root.
                if (_tables.ContainsKey(table) && _tables[table] != null)
                {
                    return;
                }
                //只有首次加载，或者已经被回收了才会执行下面的逻辑
                var options = new LevelDB.Options
                {
                    //如果数据库不存在就创建
                    CreateIfMissing = true
                };

                //数据库绝对存放路径
                var full_dir = database + "/" + table;
                //检查程序数据库目录是否存在，不存在就自动创建
                if (!KFileTools.isDir(full_dir)) KFileTools.createDirs(full_dir);
                try
                {
                    _tables[table] = new DB(options, full_dir, Encoding.UTF8);
                }
                catch (Exception e)
                {
                    // Only a damaged database is rebuilt. Any other failure, such as the lock
                    // another process holds, goes to the outer catch and leaves the folder alone.
                    if (!e.Message.StartsWith("Corruption")) throw;
                    // Rebuild path: the damaged folder is removed and a fresh empty database is
                    // created, so every key in this table is lost. If the reopen below throws
                    // again, the outer catch logs it.
                    KLogs.error(e);

                    //数据损坏的处理
                    KLogs.info("LevelDB数据库损坏 " + table);
                    //try和catch的意义在于，try代码有过错误就交给catch处理，如果catch部分可能也会出错，所以套上try和catch
                    try
                    {
                        KFileTools.deleteDirs(full_dir);
                    }
                    catch (Exception e2)
                    {
                        KLogs.error(e2);
                    }
                    // Only the outcome is logged; the reopen runs whether or not the delete
                    // worked.
                    if (!KFileTools.isDir(full_dir))
                        KLogs.info("LevelDB数据库删除成功 " + full_dir);
                    else
                        KLogs.info("LevelDB数据库删除失败 " + full_dir);
                    _tables[table] = new DB(options, full_dir, Encoding.UTF8);
                    KLogs.info("重构LevelDB数据库成功 " + full_dir);
                }
            }
            catch (Exception e)
            {
                // Failures are logged and swallowed, and no cache entry is left, so the next open
                // for this table tries again.
                KLogs.error(e, table);
            }
        }

        //打开数据库，保证打开的数据库都是存在或者出错时返回NULL
        [HandleProcessCorruptedStateExceptions]
        private static DB open(string table)
        {
            // Callers must hold lockObj, because this method reads and writes _tables.
            try
            {
                if (_tables.ContainsKey(table) && _tables[table] != null)
                {
                    return _tables[table];
                }

                //只有首次加载，或者已经被回收了才会执行下面的逻辑，只有一个线程进入
                var options = new LevelDB.Options
                {
                    //如果数据库不存在就创建
                    CreateIfMissing = true
                };
                // Data home resolution, the same in alldatabase and deleteDB: with no variable
                // set, table "users" resolves to <current dir>/datas/leveldb/users.
                var dbHome = Environment.GetEnvironmentVariable("leveldb.data.home");
                if (dbHome == null || dbHome.Length == 0)
                    dbHome = Environment.CurrentDirectory + "/datas/leveldb";

                //数据库绝对存放路径
                var full_dir = dbHome + "/" + table;
                //检查程序数据库目录是否存在，不存在就自动创建
                if (!KFileTools.isDir(full_dir)) KFileTools.createDirs(full_dir);
                try
                {
                    _tables[table] = new DB(options, full_dir, Encoding.UTF8);
                }
                catch (Exception e)
                {
                    // Only a damaged database is rebuilt. Any other failure, such as the lock
                    // another process holds, goes to the outer catch and leaves the folder alone.
                    if (!e.Message.StartsWith("Corruption")) throw;
                    KLogs.error(e);

                    //数据损坏的处理
                    KLogs.info("LevelDB数据库损坏 " + table);
                    //try和catch的意义在于，try代码有过错误就交给catch处理，如果catch部分可能也会出错，所以套上try和catch
                    try
                    {
                        KFileTools.deleteDirs(full_dir);
                    }
                    catch (Exception e2)
                    {
                        KLogs.error(e2);
                    }
                    if (!KFileTools.isDir(full_dir))
                        KLogs.info("LevelDB数据库删除成功 " + full_dir);
                    else
                        KLogs.info("LevelDB数据库删除失败 " + full_dir);
                    _tables[table] = new DB(options, full_dir, Encoding.UTF8);
                    KLogs.info("重构LevelDB数据库成功 " + full_dir);
                }
                // On the rebuild path this is the freshly created empty database.
                return _tables[table];
            }
            catch (Exception e)
            {
                KLogs.error(e, table);
                // Any failure, including non-corruption open errors, becomes null, which callers
                // treat as a miss or a skipped write.
                return null;
            }
        }

        //关闭数据库并从缓存中移除
        [HandleProcessCorruptedStateExceptions]
        public static void close(string table)
        {
            // The lock is taken here, and the cached DB is closed before removal, so a later open
            // reopens it from disk.
            lock (lockObj)
            {
                // Closing a table that is not cached does nothing.
                if (!_tables.ContainsKey(table)) return;
                // Close is not wrapped in a catch here, so an exception from it leaves the entry
                // in the cache and reaches the caller.
                _tables[table].Close();
                _tables.Remove(table);
            }
        }

        //获取全部数据库名
        [HandleProcessCorruptedStateExceptions]
        public static List<String> alldatabase()
        {
            //调用json操作这个数据库
            if (leveljson)
            {
                return KJsonDb.alldatabae();
            }
            // Lists folders under the data home only; tables that InitDb opened under another root
            // do not appear.
            var dbHome = Environment.GetEnvironmentVariable("leveldb.data.home");
            if (dbHome == null || dbHome.Length == 0)
                dbHome = Environment.CurrentDirectory + "/datas/leveldb";

            //获取所有目录
            var tables = KFileTools.getDirList(dbHome, true, false);
            // No folders, or no listing at all, gives null rather than an empty list.
            if (tables == null || tables.Length == 0)
                return null;
            var datas = new List<string>();
            // Each entry's first element is taken as the table name.
            foreach (var table in tables)
                datas.Add(table[0]);
            return datas;
        }

        //获取表时获得并发锁
        [HandleProcessCorruptedStateExceptions]
        public static string get(string table, string name)
        {
            //调用json操作这个数据库
            if (leveljson)
            {
                return KJsonDb.readJson(table, name);
            }

            // A null or empty table or key returns "" without touching the database, the same
            // value as a failed open or a read error, so callers cannot tell these cases apart.
            if (table == null || table.Length == 0)
                return "";
            if (name == null || name.Length == 0)
                return "";
            lock (lockObj)
            {
                try
                {
                    var mydb = open(table);
                    if (mydb == null)
                        return "";
                    return mydb.Get(name, readOptions);
                }
                catch (Exception re)
                {
                    KLogs.error(re, table, name);
                    return "";
                }
            }
        }

        //获取表时获得并发锁,批量读取
        [HandleProcessCorruptedStateExceptions]
        public static Dictionary<string, string> gets(string table, List<string> names)
        {
            //调用json操作这个数据库
            if (leveljson)
            {
                // This branch adds every name, even ones whose stored value is empty.
                var datas = new Dictionary<string, string>();
                foreach (var id in names)
                {
                    datas.Add(id, KJsonDb.readJson(table, id));
                }
                return datas;
            }

            // Bad input here gives null, unlike get, which returns "".
            if (table == null || table.Length == 0)
                return null;

            if (names == null || names.Count == 0)
                return null;

            lock (lockObj)
            {
                try
                {
                    var mydb = open(table);
                    if (mydb == null)
                        return null;

                    var list = new Dictionary<string, string>();
                    foreach (var name in names)
                    {
                        string val = mydb.Get(name, readOptions);
                        // Missing or empty values are left out, so the result can be smaller than
                        // names: with ["a","b"] and only "a" stored, the result is {"a": value}. A
                        // repeated name makes Add throw, and the catch below turns that into null.
                        if (val != null && val.Length > 0)
                            list.Add(name, val);
                    }
                    return list;
                }
                catch (Exception re)
                {
                    KLogs.error(re, table);
                    return null;
                }
            }
        }

        //获取表时获得并发锁
        [HandleProcessCorruptedStateExceptions]
        public static void set(string table, string name, string val)
        {
            //调用json操作这个数据库
            if (leveljson)
            {
                KJsonDb.saveJson(table, name, val);
                return;
            }

            // Table and key are checked, but val goes to Put as given.
            if (table == null || table.Length == 0)
                return;
            if (name == null || name.Length == 0)
                return;
            lock (lockObj)
            {
                try
                {
                    var mydb = open(table);
                    if (mydb == null)
                        return;
                    // With writeOptions.Sync this call waits for the disk flush before returning.
                    mydb.Put(name, val, writeOptions);
                    return;
                }
                catch (Exception re)
                {
                    KLogs.error(re, table, name, val);
                    return;
                }
            }
        }

        //获取表时获得并发锁
        [HandleProcessCorruptedStateExceptions]
        public static void del(string table, string name)
        {
            //调用json操作这个数据库
            if (leveljson)
            {
                KJsonDb.del(table, name);
                return;
            }

            // Unlike set, table and name go straight to open and Delete without emptiness checks.
            lock (lockObj)
            {
                try
                {
                    var mydb = open(table);
                    if (mydb == null)
                        return;
                    mydb.Delete(name);
                    return;
                }
                catch (Exception re)
                {
                    KLogs.error(re, table, name);
                    return;
                }
            }
        }

        //删除整张表
        [HandleProcessCorruptedStateExceptions]
        public static void deleteDB(string table)
        {
            //调用json操作这个数据库
            if (leveljson)
            {
                KJsonDb.deleteTable(table);
                return;
            }

            lock (lockObj)
            {
                try
                {
                    // The handle is closed and evicted first so LevelDB releases its files before
                    // the folder is removed; a later open for this name creates an empty table.
                    if (_tables.ContainsKey(table))
                    {
                        _tables[table].Close();
                        _tables.Remove(table);
                    }
                    var dbHome = Environment.GetEnvironmentVariable("leveldb.data.home");
                    if (dbHome == null || dbHome.Length == 0)
                        dbHome = Environment.CurrentDirectory + "/datas/leveldb";

                    // Only the data-home path is removed; a database that InitDb opened under
                    // another root keeps its folder.
                    var full_dir = dbHome + "/" + table;
                    if (KFileTools.isDir(full_dir))
                        KFileTools.deleteDirs(full_dir);
                    return;
                }
                catch (Exception re)
                {
                    // Errors from closing or deleting are logged and swallowed, so the folder may
                    // remain.
                    KLogs.error(re);
                    return;
                }
            }
        }


        //获取完整数据库
        [HandleProcessCorruptedStateExceptions]
        public static IEnumerable<KeyValuePair<string, string>> alldatas(string table)
        {
            //调用json操作这个数据库
            if (leveljson)
            {
                // Null when KJsonDb has no data for the table.
                var datas = KJsonDb.listdatas(table);
                if (datas == null)
                    return null;
                return datas.AsEnumerable();
            }

            if (table == null || table.Length == 0)
                return null;

            lock (lockObj)
            {
                var mydb = open(table);
                if (mydb == null)
                    return null;
                // The query is lazy: no pairs are read from the database until the caller
                // enumerates the result.
                return from kv in mydb select kv;
            }
        }
    }
}
