/*
 * Serves Dokan's raw-buffer read and write callbacks by copying directly between the unmanaged
 * pointer Dokan supplies and a native file handle, rather than through a managed byte array. Each
 * call takes one of two paths. When the Dokan context already holds an open Stream, that stream is
 * reused under a lock on it. Otherwise a short-lived stream is opened through the wrapped file
 * system and disposed in a finally block. In both paths the native handle comes from the injected
 * fsctrl, the I/O is a seek to the requested offset followed by a read or write, and failures are
 * logged and returned as InternalError with the byte count set to -1.
 */
using System;
using System.Runtime.CompilerServices;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using DokanNet;
using FILE_ACCESS = DokanNet.FileAccess;
using System.Threading;
using commons;

namespace bratevio.dokan {
    /// <summary>
    /// Builds on DokanFileSystem, whose fileSystem field and static helpers supply the stream
    /// opening, the context conversion and the write-length calculation used here.
    /// </summary>
    internal class UnsafeDokanFileSystem : DokanFileSystem, IDokanOperationsUnsafe {

        /// <summary>
        /// Turns a stream into its native handle and provides the post-write hook; it is assigned
        /// only in the constructor.
        /// </summary>
        private IFsctrl fsctrl;

        public UnsafeDokanFileSystem(KFileSystemInterface fileSystem, IFsctrl fsctrl) : base(fileSystem) {
            this.fsctrl = fsctrl;
        }

        /// <summary>
        /// Seeks to the absolute offset and then reads into the caller's buffer. The seek and the
        /// read are separate calls with no lock of their own, so callers sharing a handle must keep
        /// them together, as ReadFile does with its lock on the context stream.
        /// </summary>
        private static void DoRead(Microsoft.Win32.SafeHandles.SafeFileHandle handle, IntPtr buffer, uint bufferLength, out int bytesRead, long offset) {
            if (handle == null)
                throw new Exception("非法的文件读取");
            Extensions.SetFilePointer(handle, offset, System.IO.SeekOrigin.Begin);
            Extensions.ReadFile(handle, buffer, bufferLength, out bytesRead);
        }

        // Weakly keyed: an entry goes with its handle.
        private static readonly ConditionalWeakTable<Microsoft.Win32.SafeHandles.SafeFileHandle, object> _fileLocks = new ConditionalWeakTable<Microsoft.Win32.SafeHandles.SafeFileHandle, object>();

        /// <summary>
        /// 写入缓冲区
        /// </summary>
        private static void DoWrite(Microsoft.Win32.SafeHandles.SafeFileHandle handle, IntPtr buffer, uint bufferLength, out int bytesWritten, long offset) {
            // The seek and the write run under one lock per handle, taken from _fileLocks.
            // GetValue hands back the same object for every call with the same handle, so two
            // threads writing through one handle cannot interleave one thread's seek with the
            // other's write and put bytes at the wrong position.
            if (handle == null)
                throw new Exception("非法的文件写入");
            // 为不同文件创建独立的锁对象
            var lockObj = _fileLocks.GetValue(handle, key => new object());
            lock (lockObj) {
                // newpos is the file pointer after the seek and is used only in the log line.
                long newpos = Extensions.SetFilePointer(handle, offset, System.IO.SeekOrigin.Begin);
                KGlobal.kinfo(KGlobal.bufferlogs, "[Native][Thread_" + Thread.CurrentThread.ManagedThreadId + "][" + handle.GetHashCode() + "] 文件写入字节长度 newpos=" + newpos);
                Extensions.WriteFile(handle, buffer, bufferLength, out bytesWritten);
            }
        }

        /// <summary>
        /// Fills Dokan's unmanaged buffer of bufferLength bytes starting at offset; bytesRead is
        /// whatever DoRead reports from the native read.
        /// </summary>
        public NtStatus ReadFile(string filename, IntPtr buffer, uint bufferLength, out int bytesRead, long offset, IDokanFileInfo info) {
            // The process name is resolved before the try so the catch block can include it in its
            // log lines.
            string processName = DokanProcess.GetProcessName(info.ProcessId);
            try {
                KGlobal.kinfo(KGlobal.bufferlogs, "[Native][" + filename + "] [" + info.ProcessId + "] [" + processName + "] 文件读取参数 Buffer = " + bufferLength + "; Offset = " + offset + "; PagingIo=" + info.PagingIo + ";NoCache=" + info.NoCache + ";SynchronousIo=" + info.SynchronousIo + ";Context=" + DokanFileSystem.GetContextHandler(info));
                Stream stream = null;
                // A context that is null or not a Stream sends the read through a temporary stream
                // opened just for this call.
                if (info.Context == null || !(info.Context is Stream)) {
                    try {
                        // FileShare.ReadWrite lets this temporary open coexist with other opens of
                        // the file; an open failure still surfaces as the InternalError below.
                        stream = base.fileSystem.OpenStream(DokanFileSystem.DokanInfo2KContext(info), filename, "ReadFile", System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite, System.IO.FileOptions.None, System.IO.FileAttributes.Normal);
                        DoRead(this.fsctrl.GetSafeFileHandle(stream), buffer, bufferLength, out bytesRead, offset);
                    } finally {
                        // Disposing in finally releases the temporary handle even when DoRead
                        // throws.
                        if (stream != null) {
                            stream.Dispose();
                            stream = null;
                        }
                    }
                } else {
                    stream = (Stream)info.Context;
                    // The context stream is shared by every operation on this open file, so the
                    // lock keeps one thread's seek and read from being split by another thread's
                    // seek.
                    lock (stream) {
                        DoRead(this.fsctrl.GetSafeFileHandle(stream), buffer, bufferLength, out bytesRead, offset);
                    }
                }
                KGlobal.kinfo(KGlobal.bufferlogs, "[Native][" + filename + "] [" + info.ProcessId + "] [" + processName + "] 文件读取字节长度 BytesRead=" + bytesRead + ";Buffer = " + bufferLength + "; Offset = " + offset + "; PagingIo=" + info.PagingIo + ";NoCache=" + info.NoCache + ";SynchronousIo=" + info.SynchronousIo + ";Context=" + DokanFileSystem.GetContextHandler(info));
                return DokanResult.Success;
            } catch (Exception e) {
                // -1 marks the failure for the out parameter, and Dokan is told InternalError.
                bytesRead = -1;
                DokanCtrl.kerror(e, "[Native][" + filename + "] [" + info.ProcessId + "] [" + processName + "]");
                KGlobal.kinfo(KGlobal.bufferlogs, "[Native][" + filename + "] [" + info.ProcessId + "] [" + processName + "] 文件读取失败 Buffer = " + bufferLength + "; Offset = " + offset + "; PagingIo=" + info.PagingIo + ";NoCache=" + info.NoCache + ";SynchronousIo=" + info.SynchronousIo + ";Context=" + DokanFileSystem.GetContextHandler(info));
                return DokanResult.InternalError;
            }
        }

        /// <summary>
        /// Writes from Dokan's unmanaged buffer at offset, using either the context stream or a
        /// temporary one, and calls fsctrl's AfterWriteFile with the count actually written.
        /// </summary>
        public NtStatus WriteFile(string filename, IntPtr buffer, uint bufferLength, out int bytesWritten, long offset, IDokanFileInfo info) {
            string processName = DokanProcess.GetProcessName(info.ProcessId);
            try {
                KGlobal.kinfo(KGlobal.bufferlogs, "[Native][Thread_" + Thread.CurrentThread.ManagedThreadId + "][" + filename + "] [" + info.ProcessId + "] [" + processName + "] 文件写入参数 Offset = " + offset + "; Buffer = " + bufferLength + "; PagingIo=" + info.PagingIo + ";NoCache=" + info.NoCache + ";SynchronousIo=" + info.SynchronousIo + ";EoF=" + info.WriteToEndOfFile + "; Context=" + DokanFileSystem.GetContextHandler(info));
                Stream stream = null;
                if (info.Context == null || !(info.Context is Stream)) {
                    KGlobal.kinfo(KGlobal.bufferlogs, "[Native][Memory][Thread_" + Thread.CurrentThread.ManagedThreadId + "][" + filename + "] [" + info.ProcessId + "] [" + processName + "] 文件写入参数 Offset = " + offset + "; Buffer = " + bufferLength + "; PagingIo=" + info.PagingIo + ";NoCache=" + info.NoCache + ";SynchronousIo=" + info.SynchronousIo + ";EoF=" + info.WriteToEndOfFile + "; Context=" + DokanFileSystem.GetContextHandler(info));
                    try {
                        stream = base.fileSystem.OpenStream(DokanFileSystem.DokanInfo2KContext(info), filename, "WriteFile", System.IO.FileMode.Open, System.IO.FileAccess.Write, System.IO.FileShare.ReadWrite, System.IO.FileOptions.None, System.IO.FileAttributes.Normal);
                        // For an append request the passed offset is replaced by the current
                        // length. For a 1000-byte file the data lands at offset 1000 whatever
                        // offset Dokan supplied, and the reassigned value is also what the success
                        // log reports.
                        if (info.WriteToEndOfFile)
                            offset = stream.Length;
                        // This count, not bufferLength, is what DoWrite writes and what
                        // AfterWriteFile receives.
                        int numOfBytesToCopy = DokanFileSystem.GetNumOfBytesToCopy((int)bufferLength, offset, info, stream);
                        DoWrite(this.fsctrl.GetSafeFileHandle(stream), buffer, (uint)numOfBytesToCopy, out bytesWritten, offset);
                        // On the temporary path the post-write hook runs only for DokanNetStream
                        // instances.
                        if (stream is DokanNetStream)
                            this.fsctrl.AfterWriteFile(stream, (uint)numOfBytesToCopy);
                    } finally {
                        if (stream != null) {
                            stream.Dispose();
                            stream = null;
                        }
                    }
                } else {
                    stream = (Stream)info.Context;
                    KGlobal.kinfo(KGlobal.bufferlogs, "[Native][Context][Thread_" + Thread.CurrentThread.ManagedThreadId + "][" + filename + "] [" + info.ProcessId + "] [" + processName + "] 文件写入参数 Offset = " + offset + "; Buffer = " + bufferLength + "; PagingIo=" + info.PagingIo + ";NoCache=" + info.NoCache + ";SynchronousIo=" + info.SynchronousIo + ";EoF=" + info.WriteToEndOfFile + "; Context=" + DokanFileSystem.GetContextHandler(info));
                    // Reading Length, computing the count, writing and calling the hook all happen
                    // under the stream lock. Two appends on the same context stream therefore
                    // cannot both take the same end-of-file offset.
                    lock (stream) {
                        if (info.WriteToEndOfFile)
                            offset = stream.Length;
                        int numOfBytesToCopy = DokanFileSystem.GetNumOfBytesToCopy((int)bufferLength, offset, info, stream);
                        DoWrite(this.fsctrl.GetSafeFileHandle(stream), buffer, (uint)numOfBytesToCopy, out bytesWritten, offset);
                        // Unlike the temporary path, the hook here is not limited to
                        // DokanNetStream.
                        if (this.fsctrl != null)
                            this.fsctrl.AfterWriteFile(stream, (uint)numOfBytesToCopy);
                    }
                }
                KGlobal.kinfo(KGlobal.bufferlogs, "[Native][Thread_" + Thread.CurrentThread.ManagedThreadId + "][" + filename + "] [" + info.ProcessId + "] [" + processName + "] 文件写入字节长度 BytesWrite=" + bytesWritten + ";Buffer = " + bufferLength + "; Offset = " + offset + "; PagingIo=" + info.PagingIo + ";NoCache=" + info.NoCache + ";SynchronousIo=" + info.SynchronousIo + ";EoF=" + info.WriteToEndOfFile + ";Context=" + DokanFileSystem.GetContextHandler(info));
                return DokanResult.Success;
            } catch (Exception e) {
                // As in ReadFile, -1 marks the failure and Dokan receives InternalError. The log
                // uses the possibly reassigned offset.
                bytesWritten = -1;
                DokanCtrl.kerror(e, "[Native][Thread_" + Thread.CurrentThread.Name + "][" + filename + "] [" + info.ProcessId + "] [" + processName + "]");
                KGlobal.kinfo(KGlobal.bufferlogs, "[Native][" + filename + "][Thread_" + Thread.CurrentThread.Name + "] [" + info.ProcessId + "] [" + processName + "] 文件写入字节失败 Buffer = " + bufferLength + "; Offset = " + offset + "; PagingIo=" + info.PagingIo + ";NoCache=" + info.NoCache + ";SynchronousIo=" + info.SynchronousIo + ";Context=" + DokanFileSystem.GetContextHandler(info));
                return DokanResult.InternalError;
            }
        }
    }
}
