/*
 * Runs SQL against SQLite database files. Helpers create, drop and probe tables, run statements
 * with or without positional parameters, and read results as string grids or as lists of
 * column-name dictionaries. Every public database call takes one shared lock, opens a fresh
 * connection through getConnection and closes it in a finally block. Calls within the process
 * therefore run one at a time, and no connection outlives a call. Most failures are logged through
 * KLogs and turned into null, 0 or nothing, so callers must check return values rather than catch
 * exceptions.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using System.Management.Instrumentation;
using System.Text;
using System.Windows.Forms;

namespace com.zalsalio.kabala.commons {
    public class KSQLiteTools {
        /// <summary>
        /// Process-wide lock that serialises all database calls of this class, whichever file they
        /// target.
        /// </summary>
        private static readonly object objectlock = new object();

        /// <summary>
        /// A name that KFileTools.isFile does not accept is taken relative to the current working
        /// directory. The connection is returned already open, and the caller must close it.
        /// </summary>
        private static SQLiteConnection getConnection(string dbname) {
            string path = dbname;
            if(!KFileTools.isFile(dbname)) {
                path = Environment.CurrentDirectory + "/" + dbname;
            }

            SQLiteConnection con = new SQLiteConnection("Data Source=" + path);
            con.Open();

            return con;
        }

        /// <summary>
        /// 删除表
        /// </summary>
        /// <param name="dbname"></param>
        /// <param name="tablename"></param>
        public static void deleteTable(String dbname, String tablename) {
            // Errors, including dropping a table that does not exist, are logged by execute and
            // not thrown.
            string sql1 = "drop table " + tablename;
            execute(dbname,sql1);
        }

        /// <summary>
        /// 判断表是否存在
        /// </summary>
        /// <param name="dbname"></param>
        /// <param name="tablename"></param>
        /// <returns></returns>
        public static bool existTable(String dbname, String tablename) {
            // count(*) yields one row on an existing table, so a non-null result means the table
            // exists. A missing table makes execuQuery log the error and return null, which
            // becomes false here.
            String sql = "select count(*) from " + tablename;
            string[][] x = execuQuery(dbname,sql);
            if(x != null) {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the value ExecuteNonQuery reports for the statement, or 0 when it fails, so 0
        /// cannot tell an error apart from no affected rows.
        /// </summary>
        public static int countQuery(String dbname, String sql) {
            lock(objectlock) {
                SQLiteConnection con = null;
                SQLiteDataReader reader = null;
                try {
                    con = getConnection(dbname);
                    SQLiteCommand command = new SQLiteCommand(sql, con);
                    return command.ExecuteNonQuery();
                }
                catch(Exception e) {
                    KLogs.error(e, sql);
                }
                finally {
                    if(reader != null) {
                        reader.Close();
                    }
                    if(con != null) {
                        con.Close();
                    }
                }

                return 0;
            }
        }

        /// <summary>
        /// 创建表
        /// </summary>
        /// <param name="dbname"></param>
        /// <param name="tablename"></param>
        /// <param name="fields">字段[字段名][数据类型][长度]</param>
        public static void createTable(String dbname, String tablename, String[][] fields) {
            // getConnection runs outside the try, so a failure to open the database reaches the
            // caller; errors in building or running the statement are only logged.
            lock(objectlock) {
                SQLiteConnection con = getConnection(dbname);
                StringBuilder sb = new StringBuilder();
                try {
                    sb.Append("create table IF NOT EXISTS ").Append(tablename).Append(" (");

                    if(fields != null) {
                        // Each field is {name, type, length}. For {"id","integer",""} and
                        // {"name","varchar","20"} on table t the text becomes "create table IF NOT
                        // EXISTS t (id integer  , name varchar (20) )". Every inner array needs
                        // three elements; otherwise the index error is logged and no table is
                        // made.
                        for(int i = 0; i < fields.Length; i++) {
                            sb.Append(fields[i][0]).Append(" ").Append(fields[i][1]).Append(" ");
                            if(fields[i][2] != null && fields[i][2].Length > 0) {
                                sb.Append("(" + fields[i][2] + ")");
                            }
                            if(i < fields.Length - 1) {
                                sb.Append(" , ");
                            }
                        }
                    }

                    sb.Append(" )");

                    SQLiteCommand command = new SQLiteCommand(sb.ToString(), con);
                    command.ExecuteNonQuery();
                }
                catch(Exception e) {
                    KLogs.error(e, sb);
                }
                finally {
                    if(con != null) {
                        con.Close();
                    }
                }
            }

        }

        /**
         * 执行查询 返回 二维字符串数组
         */
        public static string[][] execuQuery(String dbname, String sql) {
            lock(objectlock) {
                SQLiteConnection con = null;
                SQLiteDataReader reader = null;

                try {
                    con = getConnection(dbname);
                    SQLiteCommand selectCommand = new SQLiteCommand(sql, con);
                    reader = selectCommand.ExecuteReader();
                    // No rows gives null, the same as an error, so callers cannot tell an empty
                    // result from a failed query.
                    if(!reader.HasRows) {
                        return null;
                    }
                    int fieldCount = reader.FieldCount;
                    ArrayList array = new ArrayList();
                    while(reader.Read()) {
                        // A cell whose conversion throws is logged and left null, and the row is
                        // still kept. A database NULL arrives as DBNull, whose ToString gives an
                        // empty string.
                        String[] data = new String[fieldCount];
                        for(int i = 0; i < fieldCount; i++) {
                            try {
                                data[i] = reader.GetValue(i).ToString();
                            }
                            catch(Exception ex) {
                                KLogs.error(ex, sql);
                            }
                        }

                        array.Add(data);
                    }
                    // Rows are gathered in an ArrayList because their number is unknown until the
                    // reader finishes. They are then copied into a jagged array in the order they
                    // were read.
                    string[][] xs = new string[array.Count][];
                    int number = 0;
                    foreach(string[] ss in array) {
                        xs[number] = ss;
                        number++;
                    }
                    return xs;
                }
                catch(Exception e) {
                    KLogs.error(e, sql);
                }
                finally {
                    if(reader != null) {
                        reader.Close();
                    }
                    if(con != null) {
                        con.Close();
                    }
                }

                return null;
            }
        }

        /**
         * 返回[数据]+[字段名][值]
         */
        public static List<Dictionary<String, Object>> execuQueryJSON(String dbname, String sql) {
            lock(objectlock) {
                SQLiteConnection con = null;
                SQLiteDataReader reader = null;

                // The list is created before the try, so an error returns the rows read so far,
                // often none. A query with no rows returns null instead.
                List<Dictionary<string, object>> list = new List<Dictionary<string, object>>();

                try {
                    con = getConnection(dbname);
                    SQLiteCommand selectCommand = new SQLiteCommand(sql, con);
                    reader = selectCommand.ExecuteReader();
                    if(!reader.HasRows) {
                        return null;
                    }

                    int fieldCount = reader.FieldCount;
                    while(reader.Read()) {
                        Dictionary<string, object> ss = new Dictionary<string, object>();
                        for(int i = 0; i < fieldCount; i++) {
                            // Values keep the types the provider returns. Add throws when two
                            // result columns share a name; that ends the read, and the exception
                            // is logged.
                            ss.Add(reader.GetName(i), reader.GetValue(i));
                        }
                        list.Add(ss);
                    }
                }
                catch(Exception e) {
                    KLogs.error(e, sql);
                }
                finally {
                    if(reader != null) {
                        reader.Close();
                    }
                    if(con != null) {
                        con.Close();
                    }
                }

                return list;
            }
        }

        public static void execute(String dbname, String sql) {
            lock(objectlock) {
                // As in createTable, opening the connection happens outside the try and can throw
                // to the caller, while statement errors are only logged.
                SQLiteConnection con = getConnection(dbname);
                try {
                    SQLiteCommand command = new SQLiteCommand(sql, con);
                    command.ExecuteNonQuery();
                }
                catch(Exception e) {
                    KLogs.error(e, sql);
                }
                finally {
                    con.Close();
                }
            }
        }

        /**
         * 执行数据库插入或更新操作
         * datas 中的元素可以为 null 表示 该参数为 NULL 类型，其他对象作为参数值参与数据库操作
         * 在 sql 中 使用 @1 @2 @3 标识参数
         */
        public static void execute(string dbname, String sql, Object[] datas) {
            lock(objectlock) {
                SQLiteConnection con = getConnection(dbname);

                try {
                    SQLiteCommand command = new SQLiteCommand(sql, con);
                    if(datas != null) {
                        SQLiteParameter[] parameters = new SQLiteParameter[datas.Length];
                        for(int i = 0; i < datas.Length; i++) {
                            // Element i binds to the name "@" + (i + 1), so datas[0] fills @1 and
                            // datas[2] fills @3, and the SQL must use exactly these names.
                            parameters[i] = new SQLiteParameter("@" + (i + 1), datas[i]);
                        }
                        command.Parameters.AddRange(parameters);
                    }
                    command.ExecuteNonQuery();
                }
                catch(Exception ex) {
                    KLogs.error(ex, sql);
                }
                finally {
                    con.Close();
                }
            }
        }
    }
}
