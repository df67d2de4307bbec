using System;
using System.IO;
using kabala.sdk.bean;
using Microsoft.Win32.SafeHandles;

namespace bratevio.dokan
{
    /// <summary>
    /// A store's controller: it gives the native handle of a stream the store opened (the
    /// native-buffer mode, UnsafeDokanFileSystem) and hears of the changes made through the
    /// store, after each one is done.
    /// </summary>
    public interface IFsctrl
    {
        SafeFileHandle GetSafeFileHandle(Stream stream);

        void AfterWriteFile(Stream stream, UInt32 bytesToCopy);

        void AfterCreateDriectory(KContext context, String dokanpath);

        void AfterRename(KContext context, String dokanpath, String dokannewpath, bool isfile);

        void AfterMove(KContext context, String dokanpath, String dokannewpath, bool isfile);

        /// <summary>snode: the server node the deleted cache entry was last in step with, or null.</summary>
        void AfterDelete(KContext context, String dokanpath, bool isfile, Spacenode snode);
    }
}
