/*
 * Each call opens a new connection to the table's file, runs its statement and closes the
 * connection before returning. All of this runs under one lock shared by every table, so a slow
 * query delays writes to other tables. Failures are logged and not passed on: execute gives no
 * sign of them, and a failing query gives the rows read before the error. Both query methods use
 * query, which reads every row into column-name dictionaries; execuQuery then turns each value
 * into text.
 */
using System;
using System.Collections.Generic;
using commons;

namespace com.zalsalio.kabala.commons
{
    /// <summary>
    /// SQLite tables, each in its own file &lt;env sqlite.data.home&gt;/&lt;table&gt;.db (unset: the
    /// account's sqlite folder). Values are bound to @1..@n, null as NULL. As KSQLiteTools:
    /// calls run one at a time, errors are logged, a query without rows gives null.
    /// </summary>
    public class KDatabase
    {
        private static readonly object dblock = new object();

        private static string home()
        {
            // The variable is read on every call, so changing it moves later calls to another
            // folder.
            string dir = Environment.GetEnvironmentVariable("sqlite.data.home");
            return dir == null || dir.Length == 0 ? KUserProfile.GetAccountSQLiteHome() : dir;
        }

        private static SQLiteConnection open(string table)
        {
            // Example: home "D:/db" and table "files" open D:/db/files.db.
            var con = new SQLiteConnection("Data Source=" + home() + "/" + table + ".db");
            con.Open();
            return con;
        }

        private static SQLiteCommand command(SQLiteConnection con, string sql, object[] args)
        {
            var cmd = new SQLiteCommand(sql, con);
            // Example: args {"a", 5} bind @1 to "a" and @2 to 5; a null array binds nothing.
            if (args != null)
                for (int i = 0; i < args.Length; i++)
                    cmd.Parameters.Add(new SQLiteParameter("@" + (i + 1), args[i]));
            return cmd;
        }

        /// <summary>Makes the folder of the tables' files.</summary>
        public static void initDb(params string[] tables)
        {
            // Only the folder from home() is made here.
            KFileTools.createDirs(home());
        }

        public static void execute(string table, string sql, params object[] args)
        {
            lock (dblock)
            {
                try
                {
                    using (var con = open(table))
                    using (var cmd = command(con, sql, args))
                        cmd.ExecuteNonQuery();
                }
                catch (Exception e)
                {
                    KLogs.error(e, table, sql);
                }
            }
        }

        /// <summary>Runs the statement once per row, all in one transaction.</summary>
        public static void execute(string table, string sql, object[][] rows)
        {
            lock (dblock)
            {
                try
                {
                    using (var con = open(table))
                    using (var tx = con.BeginTransaction())
                    {
                        // An exception on any row skips Commit, so the batch is not committed. A
                        // null rows array throws here and is logged too.
                        foreach (object[] row in rows)
                            using (var cmd = command(con, sql, row))
                                cmd.ExecuteNonQuery();
                        tx.Commit();
                    }
                }
                catch (Exception e)
                {
                    KLogs.error(e, table, sql);
                }
            }
        }

        /// <summary>The rows as text, null when there is none.</summary>
        public static string[][] execuQuery(string table, string sql, params object[] args)
        {
            var rows = new List<string[]>();
            foreach (var row in query(table, sql, args))
            {
                var texts = new string[row.Count];
                int i = 0;
                foreach (object value in row.Values)
                    texts[i++] = value.ToString();
                rows.Add(texts);
            }
            // Null here stands both for no rows and for a query that failed before its first row.
            return rows.Count == 0 ? null : rows.ToArray();
        }

        /// <summary>The rows as column name to value, null when there is none.</summary>
        public static List<Dictionary<string, object>> execuQueryJSON(string table, string sql, params object[] args)
        {
            var rows = query(table, sql, args);
            return rows.Count == 0 ? null : rows;
        }

        private static List<Dictionary<string, object>> query(string table, string sql, object[] args)
        {
            var rows = new List<Dictionary<string, object>>();
            lock (dblock)
            {
                try
                {
                    using (var con = open(table))
                    using (var cmd = command(con, sql, args))
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            var row = new Dictionary<string, object>();
                            for (int i = 0; i < reader.FieldCount; i++)
                                row[reader.GetName(i)] = reader.GetValue(i);
                            rows.Add(row);
                        }
                    }
                }
                catch (Exception e)
                {
                    KLogs.error(e, table, sql);
                }
            }
            // After an error, the rows read before it are still returned.
            return rows;
        }
    }
}
