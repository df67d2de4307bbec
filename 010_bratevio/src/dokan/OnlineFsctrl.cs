/*
 * Default IFsctrl for single-file writes on the virtual drive. It needs the streams it receives to
 * be DokanNetStream. After each write it reports the byte count to the stream, and it does nothing
 * after directory create, rename, move or delete.
 */
using System;
using com.zalsalio.kabala.commons;
using kabala.sdk.bean;
using Microsoft.Win32.SafeHandles;
using System.IO;

namespace bratevio.dokan
{


    /// <summary>
    /// 默认的单文件写入控制
    /// </summary>
    public class OnlineFsctrl : IFsctrl
    {
        /// <summary>
        /// The cast throws InvalidCastException for any other stream type, and that exception
        /// reaches the caller.
        /// </summary>
        public SafeFileHandle GetSafeFileHandle(System.IO.Stream stream)
        {
            return ((DokanNetStream)stream).GetSafeFileHandle();
        }
        public void AfterWriteFile(Stream stream, UInt32 bytesToCopy)
        {
            try
            {
                // Here a failed cast or a MakeWrite error is only logged, so the write itself is
                // not failed because of the bookkeeping.
                DokanNetStream dokanNetStream = (DokanNetStream)stream;
                dokanNetStream.MakeWrite("WriteFile", bytesToCopy);
            }catch(Exception ex)
            {
                KLogs.error(ex);
            }
        }


        public void AfterCreateDriectory(KContext context, String dokanpath)
        {

        }

        public void AfterRename(KContext context, String dokanpath, String dokannewpath, bool isfile)
        {
            
        }
        public void AfterMove(KContext context, String dokanpath, String dokannewpath, bool isfile)
        {
        }
        public void AfterDelete(KContext context, String dokanpath, bool isfile, Spacenode snode)
        {
            
        }
    }
}
