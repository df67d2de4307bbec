/*
 * A FileStream over the local cache file that keeps the caller's process id and dokan path. After
 * each successful Write it reports the byte count to fsctrl.AfterWriteFile, so the write is
 * journaled.
 */
using System;
using System.IO;
using DokanNet;
using commons;
using Microsoft.Win32.SafeHandles;
using System.Security.AccessControl;
using FileAccess = System.IO.FileAccess;

namespace bratevio.dokan.offline
{
    class OfflineStream: FileStream
    {
        public int processid { set; get; }
        public string dokanpath { get; set; }
        /// <summary>The store's journal: writes through Write (the managed mode) reach it as the native mode's do.</summary>
        public IFsctrl fsctrl { get; set; }

        public OfflineStream(int processid, string dokanpath,string localpath,FileMode mode,FileAccess access,FileShare share, Int32 buffersize, FileOptions options)
            : base(localpath, mode, access, share, 4096, options)
        {
            this.processid = processid;
            this.dokanpath = dokanpath;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            // Journaling happens only after base.Write returns, so a write that throws is not
            // reported. fsctrl must be set, or the next line throws.
            base.Write(buffer, offset, count);
            fsctrl.AfterWriteFile(this, (uint)count);
        }

    }
}
