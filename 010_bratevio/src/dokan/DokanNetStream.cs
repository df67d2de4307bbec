using System;
using System.IO;
using System.Threading;
using com.zalsalio.kabala.commons;
using DokanNet;
using Microsoft.Win32.SafeHandles;

namespace bratevio.dokan
{
    /// <summary>
    /// The stream the online store (RemoteFileSystem) hands to the drive: the file in the cache,
    /// opened for one process. Every write is checked by DokanpluginSaveDetection and goes to the
    /// write log (DokanWritelog) under the process, which later uploads the file.
    /// </summary>
    class DokanNetStream : FileStream
    {
        private static long sequence = 0;

        public int processid { get; private set; }

        /// <summary>The stream's id in the logs (stream logs, write log, DokanNetStreamHelper).</summary>
        public string streamid { get; private set; }

        public string dokanpath { get; private set; }

        public string spacepath { get; private set; }

        public string localpath { get; private set; }

        /// <summary>Starts the stream ids of this run from the time of the start, so ids in the logs of two runs differ.</summary>
        public static void Init()
        {
            Interlocked.Exchange(ref sequence, KTimeTools.GetUnixTime());
        }

        public static string NewStreamId()
        {
            return "S" + Interlocked.Increment(ref sequence);
        }

        public DokanNetStream(int processid, string streamid, string dokanpath, string spacepath, string localpath, FileMode mode, System.IO.FileAccess access, FileShare share, FileOptions options)
            : base(localpath, mode, access, share, 4096, options)
        {
            this.processid = processid;
            this.streamid = streamid;
            this.dokanpath = dokanpath;
            this.spacepath = spacepath;
            this.localpath = localpath;
        }

        public SafeFileHandle GetSafeFileHandle()
        {
            return this.SafeFileHandle;
        }

        /// <summary>Records a write of bytes (cmd names the call that wrote) in the process's write log.</summary>
        public void MakeWrite(string cmd, uint bytes)
        {
            KGlobal.kinfo(KGlobal.streamlogs, "[" + streamid + "] [" + processid + "] " + cmd + " " + bytes + " " + dokanpath);
            DokanWritelog.AppendWriteLog(processid, DokanWritelog.WriteType.WriteFile, dokanpath, null);
        }

        /// <summary>A write the save check refuses fails with AccessDenied and leaves the file as it was.</summary>
        public override void Write(byte[] buffer, int offset, int count)
        {
            if (!DokanpluginSaveDetection.WriteDetection(DokanProcess.GetProcessName(processid), localpath, buffer, (int)Math.Min(Position, int.MaxValue), count))
            {
                throw new DokanIOException(NtStatus.AccessDenied, "保存检测未通过 " + dokanpath);
            }
            base.Write(buffer, offset, count);
            MakeWrite("WriteFile", (uint)count);
        }

        public override void SetLength(long value)
        {
            base.SetLength(value);
            MakeWrite("SetLength", 0);
        }
    }
}
