/*
 * Turns each completed offline change into one journal line. The After* hooks pack the process id,
 * operation, paths, isfile and, for deletes, cnum into a dictionary and hand it to one lazily
 * built KAsyncMessage. Its consumer unpacks the dictionary and calls RecordLogger. RecordLogger
 * skips some entries, adds the process name, time, cnum and a path id, and appends JSON to
 * offline.log. Path ids live in the KLeveldb table offline, inside the same offline home as the
 * log, and TimestampId makes new ones. OfflineLogBack closes the log and the table and moves that
 * folder into a timed backup; both reopen on next use.
 */
using System;
using System.IO;
using commons;
using Microsoft.Win32.SafeHandles;
using System.Collections.Generic;
using Newtonsoft.Json;
using System.Text;
using kabala.sdk.bean;
using kabala;

namespace bratevio.dokan.offline
{
    public class OfflineFsctrl : IFsctrl
    {
        public OfflineFsctrl()
        {
        }

        public SafeFileHandle GetSafeFileHandle(Stream stream)
        {
            // Throws InvalidCastException for any stream that is not a FileStream; OfflineStream
            // qualifies because it derives from FileStream.
            FileStream s = (FileStream)stream;
            return s.SafeFileHandle;
        }
        public void AfterWriteFile(Stream stream, uint bytesToCopy)
        {
            // The stream must be an OfflineStream to supply processid and dokanpath; otherwise the
            // cast fails and is only logged. bytesToCopy is not put in the message, and every
            // write is recorded as WriteFile with isfile true.
            try { 
                OfflineStream s = (OfflineStream)stream;
                ProduceMessage(s.processid, DokanWritelog.WriteType.WriteFile, s.dokanpath, null, true, null);
            } catch (Exception e) {
                com.zalsalio.kabala.commons.KLogs.error(e);
            }
        }
        public void AfterCreateDriectory(KContext context, string dokanpath)
        {
            // Each hook catches and logs its own exceptions, so a journaling failure never turns a
            // local change that already succeeded into a failed call.
            try {
                ProduceMessage(context.processId, DokanWritelog.WriteType.CreateDirectory, dokanpath, null, false,null);
            }
            catch (Exception e)
            {
                com.zalsalio.kabala.commons.KLogs.error(e);
            }
        }

        public void AfterRename(KContext context, string dokanpath, string dokannewpath, bool isfile)
        {
            try
            {
                ProduceMessage(context.processId, DokanWritelog.WriteType.Rename, dokanpath,dokannewpath, isfile, null);
            }
            catch (Exception e)
            {
                com.zalsalio.kabala.commons.KLogs.error(e);
            }
        }

        public void AfterMove(KContext context, string dokanpath, string dokannewpath, bool isfile)
        {
            try
            {
                ProduceMessage(context.processId, DokanWritelog.WriteType.Move, dokanpath, dokannewpath, isfile, null);
            }
            catch (Exception e)
            {
                com.zalsalio.kabala.commons.KLogs.error(e);
            }
        }

        public void AfterDelete(KContext context, string dokanpath, bool isfile, Spacenode snode)
        {
            try
            {
                // snode may be null. In that case no cnum is sent, and RecordLogger looks it up
                // itself for some callers.
                ProduceMessage(context.processId, DokanWritelog.WriteType.DeleteFile, dokanpath, null, isfile, snode);
            }
            catch (Exception e)
            {
                com.zalsalio.kabala.commons.KLogs.error(e);
            }
        }

        static void ProduceMessage(int processid, DokanWritelog.WriteType wtype, string dokanpath, string dokannewpath, bool isfile, Spacenode snode)
        {
            // The consumer reads these values back with exact unboxing casts (int, WriteType, bool
            // and, for cnum, long). The types stored here and the casts there must therefore
            // match.
            Dictionary<string, object> dic = new Dictionary<string, object>();
            dic.Add("processid", processid);
            dic.Add("WriteType", wtype);
            dic.Add("dokanpath", dokanpath);
            // Optional keys are left out when unused: dokannewpath when it is null or empty, and
            // cnum when snode is null. The consumer checks ContainsKey for both.
            if (dokannewpath != null && dokannewpath.Length > 0)
            {
                dic.Add("dokannewpath", dokannewpath);
            }
            dic.Add("isfile", isfile);
            if (snode != null)
            {
                dic.Add("cnum", snode.cnum);
            }
            // The dictionary goes to the consumer attached in getLoggerMessage, which turns it
            // into a RecordLogger call.
            getLoggerMessage().Produce(dic);
            com.zalsalio.kabala.commons.KLogs.info("ProduceMessage",com.zalsalio.kabala.commons.KJsonTools.ObjectToJson(dic));
        }



        /// <summary>
        /// Guards only the creation of loggerMessage.
        /// </summary>
        private static readonly object _lockObject = new object();

        public static KAsyncMessage loggerMessage = null;
        private static KAsyncMessage getLoggerMessage()
        {
            // Double-checked creation: the fast path returns without locking, and the second null
            // check inside the lock keeps two threads from building two instances and attaching
            // the consumer twice.
            if (loggerMessage != null)
            {
                return loggerMessage;
            }
            lock (_lockObject)
            {
                if (loggerMessage == null)
                {
                    loggerMessage = new KAsyncMessage();
                    // This consumer is what links ProduceMessage to RecordLogger. A null or empty
                    // message is logged and ignored.
                    loggerMessage.consumer += (object obj) =>
                    {
                        com.zalsalio.kabala.commons.KLogs.info("ConsumerMessage", com.zalsalio.kabala.commons.KJsonTools.ObjectToJson(obj));
                        if (obj == null)
                        {
                            return;
                        }
                        
                        Dictionary<string, object> dic = (Dictionary < string, object >) obj;
                        if (dic == null || dic.Count <= 0) {
                            return;
                        }
                        // processid, WriteType, isfile and dokanpath are required keys. cnum
                        // defaults to -1, which RecordLogger treats as unknown, like any value of
                        // 0 or below.
                        int processid = (int)dic["processid"];
                        DokanWritelog.WriteType wtype = (DokanWritelog.WriteType)dic["WriteType"];
                        bool isfile = (bool)dic["isfile"];
                        string dokanpath = (string)dic["dokanpath"];
                        string dokannewpath = null;
                        long cnum = -1;
                        if (dic.ContainsKey("dokannewpath"))
                        {
                            dokannewpath = (string)dic["dokannewpath"];
                        }
                        if (dic.ContainsKey("cnum"))
                        {
                            cnum = (long)dic["cnum"];
                        }
                        // The operation is passed on as its name string, and RecordLogger compares
                        // that string against WriteType names.
                        RecordLogger(processid, wtype.ToString(), dokanpath, dokannewpath, isfile, cnum);

                    };
                }
            }
            return loggerMessage;
        }
        public static void ReleaseLogger()
        {
            // Closing and nulling the stream makes the next RecordLogger reopen offline.log in
            // append mode, so earlier lines are kept.
            if (stream != null)
            {
                stream.Close();
                stream = null;
            }
        }

        // 离线操作不在拦截路径, 在这个位置拦截
        private static FileStream stream = null;
        /// <summary>
        /// Key of the last line actually written. Only a consecutive repeat of it is suppressed.
        /// </summary>
        private static string lastrow = "";

        public static void RecordLogger(int processid, string wtype, string dokanpath, string dokannewpath, bool isfile, long cnum)
        {
            // Paths ending in .kdownload or .kabala are never journaled.
            if (dokanpath.EndsWith(".kdownload")|| dokanpath.EndsWith(".kabala")) {
                return;
            }
            string prcessName = DokanProcess.GetProcessName(processid);
            Dictionary<string, object> dic = new Dictionary<string, object>();
            dic.Add("processid", processid);
            dic.Add("processname", prcessName);
            dic.Add("op", wtype.ToString());
            dic.Add("path", dokanpath);
            dic.Add("isfile", isfile);
            dic.Add("time", com.zalsalio.kabala.commons.KTimeTools.GetUnixTime());
            if (dokannewpath != null && dokannewpath.Length > 0)
            {
                dic.Add("newpath", dokannewpath);
            }
            //排除重复的
            string key = processid + prcessName + wtype + dokanpath;
            // Only an exact repeat of the previously written key is dropped. Two WriteFile calls
            // in a row on one path by one process give one line, but a write to another path in
            // between lets the second through. The key includes neither the new path nor the time.
            if (com.zalsalio.kabala.commons.KStringTools.eq(key,lastrow)) {
                return;
            }

            // For other processes, a temp-path check can drop the entry. The check uses the new
            // path when there is one, else the old path, and a missing cnum is looked up from that
            // same path.
            if (!DokanProcess.IsWindowsExplorer(processid))
            {
                //这里把所有非资源管理器的所有操作都记录下来，因为系统有太多进程操作的话有些操作看起来并不是真正的操作行为

                //这里如果是从.tmp迁移过来的，那么就去掉，这些是编辑系统文档直接
                if (dokannewpath != null && dokannewpath.Length>0)
                {
                    string cacheNewPath = DokanOffline.ParseDokanCachePath(dokannewpath);
                    if (DokanWritelog.IsTempPath(cacheNewPath, prcessName))
                    {
                        return;
                    }
                    if (cnum <= 0)
                    {
                        Spacenode s = DokanIO.GetLocalSwapInfo(cacheNewPath);
                        if (s != null)
                        {
                            cnum = s.cnum;
                        }
                    }
                } else
                {
                    string cachePath = DokanOffline.ParseDokanCachePath(dokanpath);
                    if (DokanWritelog.IsTempPath(cachePath, prcessName))
                    {
                        return;
                    }
                    if (cnum <= 0)
                    {
                        Spacenode s = DokanIO.GetLocalSwapInfo(cachePath);
                        if (s != null)
                        {
                            cnum = s.cnum;
                        }
                    }
                }
            } else
            {
                //直接记录，这里的记录操作更准确些
                if (wtype.Equals(DokanWritelog.WriteType.Move.ToString()) || wtype.Equals(DokanWritelog.WriteType.Rename.ToString())) { 
                // For Explorer nothing is filtered. cnum is looked up only for Move and Rename, at
                // the new path where the file now is, and for DeleteFile, at the old path.
                if (cnum <= 0)
                    {
                        Spacenode s = DokanIO.GetLocalSwapInfo(DokanOffline.ParseDokanCachePath(dokannewpath));
                        if (s != null)
                        {
                            cnum = s.cnum;
                        }
                    }
                } else
                if (wtype.Equals(DokanWritelog.WriteType.DeleteFile.ToString()))
                {
                    if (cnum <= 0)
                    {
                        Spacenode s = DokanIO.GetLocalSwapInfo(DokanOffline.ParseDokanCachePath(dokanpath));
                        if (s != null)
                        {
                            cnum = s.cnum;
                        }
                    }
                }
            }

            // A -1 from the consumer, or a lookup that found nothing, leaves cnum out of the line.
            if (cnum > 0)
            {
                dic.Add("cnum", cnum);
            }

            string id = "";
            // The id follows the path. Creates and writes reuse or mint one, Move and Rename carry
            // it to the new path, and deletes only read it.
            if (wtype.Equals(DokanWritelog.WriteType.CreateDirectory.ToString()))
            {
                id = PathId.RenewPathId(dokanpath);
            } else
            if (wtype.Equals(DokanWritelog.WriteType.Move.ToString()))
            {
                id = PathId.ResetPathId(dokanpath, dokannewpath);
            } else
            if (wtype.Equals(DokanWritelog.WriteType.Rename.ToString()))
            {
                id = PathId.ResetPathId(dokanpath, dokannewpath);
            } else
            if (wtype.Equals(DokanWritelog.WriteType.DeleteDirectory.ToString()) || wtype.Equals(DokanWritelog.WriteType.DeleteFile.ToString()))
            {
                id = PathId.getPathId(dokanpath);
            } else {
                id = PathId.RenewPathId(dokanpath);
            }
            // A null or empty id leaves the id key out of the line.
            if (id != null && id.Length>0) {
                dic.Add("id", id);
            }

            string record = com.zalsalio.kabala.commons.KJsonTools.ObjectToJson(dic);
            if (record == null || record.Length == 0)
            {
                return;
            }
            // The log file is opened once, on first need, in append mode, after creating its
            // parent folder if missing. It stays open until ReleaseLogger.
            if (stream == null)
            {
                string logpath = GetOfflineLog();
                if (!com.zalsalio.kabala.commons.KFileTools.isDir(com.zalsalio.kabala.commons.KFileTools.getParentPath(logpath)))
                {
                    com.zalsalio.kabala.commons.KFileTools.createDirs(com.zalsalio.kabala.commons.KFileTools.getParentPath(logpath));
                }

                stream = new FileStream(logpath, FileMode.Append, FileAccess.Write);
            }
            // 离线记录信息比较少次
            DokanWritelog.kinfo("[离线写操作日志] ["+ prcessName  + "] [" + processid + "] " + record);
            // UTF8Encoding(true).GetBytes emits no byte order mark, since that comes only from
            // GetPreamble. Each line is therefore plain UTF-8 ending in CRLF.
            byte[] info = new UTF8Encoding(true).GetBytes(record+ "\r\n");

            stream.Write(info, 0, info.Length);
            // Flushing after every line pushes it to the file at once instead of leaving it in the
            // stream buffer.
            stream.Flush();

            // lastrow is updated only after the write, so a record that threw earlier is not
            // treated as a repeat next time.
            lastrow = key;
        }
        public static string GetOfflineLog()
        {
            return GetOfflineHome() + "/offline.log";
        }
        public static string GetOfflineHome()
        {
            // offline.log and the leveldb folder opened by PathId.InitPathDb both sit under this
            // folder, which is why OfflineLogBack moves them together.
            return commons.KUserProfile.GetUserWorkSaved() + "/offline";
        }

        /// <summary>
        /// Set by OfflineLogBack and cleared by InitPathDb. While it is true, the next path-id call
        /// reopens the table.
        /// </summary>
        private static bool pathDbClosed = false;

        public static void OfflineLogBack()
        {
            // The log stream and the table are closed before the move because the moved folder
            // holds both.
            ReleaseLogger();
            com.zalsalio.kabala.commons.KLeveldb.close("offline");
            pathDbClosed = true;
            string home = GetOfflineHome();
            // The backup folder sits under backup/offline and is named by the current time down to
            // seconds.
            string back = commons.KUserProfile.GetUserWorkSaved() + "/backup/offline/" + com.zalsalio.kabala.commons.KTimeTools.getTimeString("yyyy_MM_dd_HH_mm_ss");
            if (!com.zalsalio.kabala.commons.KFileTools.isDir(com.zalsalio.kabala.commons.KFileTools.getParentPath(back)))
            {
                com.zalsalio.kabala.commons.KFileTools.createDirs(com.zalsalio.kabala.commons.KFileTools.getParentPath(back));
            }
            // After the move the offline home is gone; RecordLogger recreates the folder when it
            // writes its next line.
            com.zalsalio.kabala.commons.KFileTools.moveDir(home, back);
        }

        /// <summary>
        /// Keys are lower-cased, parseDriverPath-normalized dokan paths, so paths that differ only
        /// in letter case share one id.
        /// </summary>
        public class PathId
        {
            private static string LevelTable = "offline";
            /// <summary>
            /// This flag is not guarded by a lock. InitDb runs once per process, and again after
            /// OfflineLogBack closes the database.
            /// </summary>
            private static bool inited = false;
            public static void InitPathDb()
            {
                if (inited && !pathDbClosed)
                {
                    return;
                }
                inited = true;
                pathDbClosed = false;
                // This path equals GetOfflineHome() + "/leveldb", so the table lives inside the
                // folder OfflineLogBack moves.
                com.zalsalio.kabala.commons.KLeveldb.InitDb(commons.KUserProfile.GetUserWorkSaved() + "/offline/leveldb", LevelTable);
            }
            public static string getPathId(string dokanpath)
            {
                InitPathDb();
                // getPathId only reads and never stores a new id.
                string pathname = com.zalsalio.kabala.commons.KFileTools.parseDriverPath(dokanpath.ToLower());
                return com.zalsalio.kabala.commons.KLeveldb.get(LevelTable, pathname);
            }
            public static string RenewPathId(string dokanpath)
            {
                InitPathDb();
                string pathname = com.zalsalio.kabala.commons.KFileTools.parseDriverPath(dokanpath.ToLower());
                string id = com.zalsalio.kabala.commons.KLeveldb.get(LevelTable, pathname);
                // An existing id is kept, so repeated writes to one path keep the same id. Only a
                // path with no stored id gets a new TimestampId.
                if (id == null || id.Length == 0) {
                    id = TimestampId.Generate().ToString();
                    com.zalsalio.kabala.commons.KLeveldb.set(LevelTable, pathname, id);
                }
                return id;
            }
            public static string ResetPathId(string dokanpath, string dokannewpath)
            {
                InitPathDb();
                string pathname = com.zalsalio.kabala.commons.KFileTools.parseDriverPath(dokanpath.ToLower());
                string pathnewname = com.zalsalio.kabala.commons.KFileTools.parseDriverPath(dokannewpath.ToLower());
                // The old path's id, or a fresh one if it had none, is stored under the new path
                // and the old key is removed, so the entry follows the file.
                string id = com.zalsalio.kabala.commons.KLeveldb.get(LevelTable, pathname);
                if (id == null || id.Length == 0)
                {
                    id = TimestampId.Generate().ToString();
                }
                com.zalsalio.kabala.commons.KLeveldb.set(LevelTable, pathnewname, id);
                com.zalsalio.kabala.commons.KLeveldb.del(LevelTable, pathname);
                return id;
            }

        }


        public class TimestampId
        {
            /// <summary>
            /// Ticks of the fixed epoch date; ids count milliseconds from there.
            /// </summary>
            private static readonly long Epoch = new DateTime(2020, 1, 1).Ticks;

            /// <summary>
            /// The 12 low bits hold the per-millisecond sequence, allowing up to 4096 ids per
            /// millisecond.
            /// </summary>
            private static readonly int SequenceBits = 12;

            private static readonly object lockObject = new object();

            /// <summary>
            /// Millisecond count of the last id issued. Like sequence, it is read and written only
            /// under lockObject.
            /// </summary>
            private static long lastTimestamp = -1L;

            private static int sequence = 0;


            /// <summary>
            /// The result is (milliseconds since the 2020 epoch &lt;&lt; 12) | sequence. For example, two
            /// calls within the same millisecond value t give (t&lt;&lt;12)|0 and then (t&lt;&lt;12)|1.
            /// </summary>
            public static long Generate()
            {
                lock (lockObject)
                {
                    // Using UtcNow keeps time-zone and daylight changes from moving the count.
                    var timestamp = (DateTime.UtcNow.Ticks - Epoch) / TimeSpan.TicksPerMillisecond;

                    // A clock that steps back would revisit millisecond values already used, so
                    // the call throws instead.
                    if (timestamp < lastTimestamp)
                    {
                        throw new Exception("Clock moved backwards. Refusing to generate ID.");
                    }

                    if (timestamp == lastTimestamp)
                    {
                        // The sequence wraps at 4096. When it returns to 0 within the same millisecond,
                        // the call spins until the millisecond count moves on, which keeps ids unique.
                        sequence = (sequence + 1) & ((1 << SequenceBits) - 1);
                        if (sequence == 0)
                        {
                            timestamp = WaitNextMillis(timestamp);
                        }
                    }
                    else
                    {
                        sequence = 0;
                    }

                    lastTimestamp = timestamp;
                    // Example: at t = 1000 ms with sequence 2, the id is 1000 × 4096 + 2 =
                    // 4,096,002.
                    return (timestamp << SequenceBits) | sequence;
                   
                }
            }

            private static long WaitNextMillis(long currentTimestamp)
            {
                // Busy-waits, without sleeping, until the millisecond count passes
                // currentTimestamp.
                long timestamp = (DateTime.UtcNow.Ticks - Epoch) / TimeSpan.TicksPerMillisecond;
                while (timestamp <= currentTimestamp)
                {
                    timestamp = (DateTime.UtcNow.Ticks - Epoch) / TimeSpan.TicksPerMillisecond;
                }
                return timestamp;
            }

           
        }

    }
}
